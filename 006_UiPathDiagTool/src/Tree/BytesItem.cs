/*
 * Tree leaf that carries raw bytes unchanged as its value.
 */
namespace UiPath.DiagTool.Tree
{
    internal class BytesItem : ITreeItem
    {
        public byte[] Value { get; private set; }

        public BytesItem(byte[] value)
        {
            Value = value;
        }
    }
}
