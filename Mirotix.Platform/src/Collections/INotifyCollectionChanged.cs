/*
 * Declares the event a collection raises to report its changes.
 */
namespace Mirotix.Platform.Collections
{
    public interface INotifyCollectionChanged
    {
        event NotifyCollectionChangedEventHandler CollectionChanged;
    }
}
