/*
 * Names the kinds of change a collection-changed event can report.
 */
namespace Mirotix.Platform.Collections
{
    public enum NotifyCollectionChangedAction
    {
        Add = 0,
        Remove = 1,
        Replace = 2,
        Move = 3,
        Reset = 4,
    }
}
