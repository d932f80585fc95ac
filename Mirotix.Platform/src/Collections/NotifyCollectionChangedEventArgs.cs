/*
 * Carries the details of one collection change to event handlers: the kind of action, the items
 * added and the items removed, and the index where each group starts. The single constructor sets
 * all five values and the properties only read them, so handlers cannot replace what the event
 * reports, though the lists are passed through as given.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Mirotix.Platform.Collections
{
    public class NotifyCollectionChangedEventArgs : EventArgs
    {
        private NotifyCollectionChangedAction action;

        private IList newItems;

        private int newStartingIndex;

        private IList oldItems;

        private int oldStartingIndex;

        /// <summary>
        /// Stores its arguments without checking that the lists and indexes fit the action.
        /// </summary>
        public NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction action, IList newItems, int newStartingIndex, IList oldItems, int oldStartingIndex)
        {
            this.action = action;
            this.newItems = newItems;
            this.newStartingIndex = newStartingIndex;
            this.oldItems = oldItems;
            this.oldStartingIndex = oldStartingIndex;
        }

        public NotifyCollectionChangedAction Action
        {
            get
            {
                return action;
            }
        }

        public IList NewItems
        {
            get
            {
                return newItems;
            }
        }

        public int NewStartingIndex
        {
            get
            {
                return newStartingIndex;
            }
        }

        public IList OldItems
        {
            get
            {
                return oldItems;
            }
        }

        public int OldStartingIndex
        {
            get
            {
                return oldStartingIndex;
            }
        }
    }
}
