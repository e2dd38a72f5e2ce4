/*
 * An observable collection that can also add several items in one call.
 */
using System.Collections.Generic;

namespace ElneRel.Common
{
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                Add(item);
            }
        }
    }
}
