using System.Collections.Generic;

namespace Mirotix.Platform.Collections
{
    /// <summary>
    /// A list that tells its listeners of every change.
    /// </summary>
    public interface IObservableCollection<T> : IList<T>, INotifyCollectionChanged
    {
    }
}
