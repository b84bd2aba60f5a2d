/*
 * Base for writers that produce text: WriteBytes drops FileItem children from a top-level
 * collection, then encodes the string from WriteString as UTF-8 bytes with CRLF line endings.
 */
using System.Linq;
using System.Text;
using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool.Writers
{
    abstract class StringTreeWriter : ITreeWriter
    {
        public abstract string WriteString(ITreeItem item);

        public byte[] WriteBytes(ITreeItem item)
        {
            if (item is CollectionItem)
                item = new CollectionItem((item as CollectionItem).Where(i => !(i is FileItem)));
            return Encode(WriteString(item));
        }

        private static byte[] Encode(string str)
        {
            // Collapsing CRLF to LF first keeps existing CRLF pairs from becoming CR CR LF.
            str = str.Replace("\r\n", "\n").Replace("\n", "\r\n");
            return Encoding.UTF8.GetBytes(str);
        }
    }
}
