/*
 * Signature for handlers that receive a sender and collection-change details.
 */
namespace Mirotix.Platform.Collections
{
    public delegate void NotifyCollectionChangedEventHandler(object sender, NotifyCollectionChangedEventArgs e);
}
