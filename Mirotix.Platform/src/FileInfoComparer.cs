/*
 * Orders FileInfo objects by one chosen property, ascending unless the descending constructor is
 * used. Compare picks the property with a switch and negates the result to reverse the order, so
 * one comparer serves List.Sort or Array.Sort either way.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Mirotix.Platform
{
    public class FileInfoComparer : IComparer<FileInfo>
    {
        private CompareBy m_compareBy;
        /// <summary>
        /// Left false by the one-argument constructor, which gives ascending order.
        /// </summary>
        private bool m_descending;

        /// <summary>Default Compare Method sorts in Ascending order</summary>
        public FileInfoComparer(CompareBy compareBy)
        {
            m_compareBy = compareBy;
        }

        /// <summary>Sort Assending or Descending</summary>
        public FileInfoComparer(CompareBy compareBy, bool descending)
            : this(compareBy)
        {
            m_descending = descending;
        }

        /// <summary>Conforms to IComparer interface to sort FileInfo Objects</summary>
        public int Compare(FileInfo x, FileInfo y)
        {
            int compareResult;

            switch (m_compareBy)
            {
                case CompareBy.Name:
                    // String.Compare here is case-sensitive and culture-aware, so names order as
                    // the current culture sorts text rather than by character code.
                    compareResult = String.Compare(x.Name, y.Name);
                    break;

                case CompareBy.Length:
                    compareResult = x.Length.CompareTo(y.Length);
                    break;

                case CompareBy.CreationTime:
                    compareResult = DateTime.Compare(x.CreationTime, y.CreationTime);
                    break;

                case CompareBy.ModifiedTime:
                    compareResult = DateTime.Compare(x.LastWriteTime, y.LastWriteTime);
                    break;

                case CompareBy.AccessedTime:
                    compareResult = DateTime.Compare(x.LastAccessTime, y.LastAccessTime);
                    break;

                // A CompareBy value with no case treats every pair as equal, leaving their order
                // to the sort.
                default:
                    compareResult = 0;
                    break;
            }

            return m_descending ? -compareResult : compareResult;
        }
    }
}
