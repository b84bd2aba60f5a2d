using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// An ordered list of tree items, taken once by the constructor.
    /// </summary>
    internal class CollectionItem : ITreeItem, IEnumerable<ITreeItem>
    {
        private readonly ITreeItem[] _items;

        public CollectionItem(IEnumerable<ITreeItem> items)
        {
            _items = items.ToArray();
        }

        public IEnumerator<ITreeItem> GetEnumerator() => ((IEnumerable<ITreeItem>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
