/*
 * Copies rendered diagnostic output to the Windows clipboard, decoding the received bytes as UTF-8
 * text, and declares the destination format it expects.
 */
using System.Text;
using System.Windows.Forms;
using UiPath.DiagTool.DestinationRenderer;

namespace UiPath.DiagTool
{
    internal class ClipboardDestination : IDestination
    {
        public DestinationFormat Format { get; } = DestinationFormat.Github;

        public void Send(byte[] data)
        {
            Clipboard.SetText(Encoding.UTF8.GetString(data));
        }
    }
}
