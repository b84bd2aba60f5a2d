using System;
using UiPath.DiagTool.Tree;
using UiPath.DiagTool.Writers;

namespace UiPath.DiagTool.DestinationRenderer
{
    internal static class Renderer
    {
        /// <summary>
        /// Writes the tree with the writer of the destination's format and sends it there.
        /// </summary>
        public static void Render(ITreeItem tree, IDestination destination)
        {
            destination.Send(WriterFor(destination.Format).WriteBytes(tree));
        }

        private static ITreeWriter WriterFor(DestinationFormat format)
        {
            switch (format)
            {
                case DestinationFormat.Github:
                    return new GithubTreeWriter();
                default:
                    throw new NotSupportedException($"DiagTool: no writer for {format}");
            }
        }
    }
}
