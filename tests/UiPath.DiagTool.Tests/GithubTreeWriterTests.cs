/*
 * Checks how GithubTreeWriter renders tree items as markdown: Write decodes its UTF-8 bytes so
 * whole outputs can be compared exactly. The tests cover file items, CRLF line endings, error
 * blocks from a failing provider inside nested details sections, and tables.
 */
using System;
using System.Data;
using System.Text;
using UiPath.DiagTool.InfoProviders;
using UiPath.DiagTool.Tree;
using UiPath.DiagTool.Writers;
using Xunit;

namespace UiPath.DiagTool.Tests
{
    public class GithubTreeWriterTests
    {
        private static string Write(ITreeItem item) => Encoding.UTF8.GetString(new GithubTreeWriter().WriteBytes(item));

        [Fact]
        public void FileItemsAreDroppedAtTheTopLevelOnly()
        {
            var file = new FileItem("log.txt", new BytesItem(new byte[] { 1 }));

            // At the top level the FileItem is skipped and the other items are written in order,
            // the key-value item as "b: c".
            Assert.Equal("a\r\nb: c\r\n", Write(new CollectionItem(new ITreeItem[] { new StringItem("a"), file, new KeyValueItem("b", new StringItem("c")) })));
            var nested = new CollectionItem(new ITreeItem[] { new CollectionItem(new ITreeItem[] { file }) });
            // The same FileItem inside a nested collection throws a plain Exception naming its
            // type.
            var e = Assert.Throws<Exception>(() => Write(nested));
            Assert.Contains("does not know how to write UiPath.DiagTool.Tree.FileItem", e.Message);
        }

        [Fact]
        public void OutputUsesCrlfWithoutDoublingExistingOnes()
        {
            // Text goes in a code fence with the leading space trimmed; each bare "\n" becomes
            // "\r\n" and the existing "\r\n" is not doubled.
            Assert.Equal("```\r\na\r\nb\r\nc\r\n```\r\n", Write(new TextItem(" a\r\nb\nc\n")));
        }

        [Fact]
        public void AFailingProviderGivesAnErrorBlockInNestedSections()
        {
            // Generate returns an item that holds the exception instead of throwing.
            var failed = new Failing().Generate();
            var text = Write(new NamedItem("Outer", failed));

            // The nested summary is indented with three &nbsp; for its level.
            Assert.StartsWith("<details>\r\n<summary>Outer</summary>\r\n\r\n<details>\r\n<summary>&nbsp;&nbsp;&nbsp;Failing</summary>\r\n\r\n" +
                              "```\r\n/* DiagTool: Exception thrown */\r\nSystem.InvalidOperationException: boom\r\n", text);
            Assert.EndsWith("```\r\n\r\n</details>\r\n</details>", text);
        }

        [Fact]
        public void TablesKeepOneLinePerRowAndSkipWhenEmpty()
        {
            var table = new DataTable();
            table.Columns.Add("A", typeof(string));
            table.Columns.Add("B", typeof(string));
            // A table with no rows writes nothing.
            Assert.Equal("", Write(new TableItem(table)));

            table.Rows.Add("x`y", "");
            table.Rows.Add("1\r\n2", null);
            // Backticks are escaped, line breaks become <br>, and empty or null cells become a
            // non-breaking space.
            Assert.Equal("A|B|\r\n-|-|\r\nx\\`y|\u00A0|\r\n1<br>2|\u00A0|\r\n", Write(new TableItem(table)));
        }

        private class Failing : InfoProviderBase
        {
            public override string OptionsPrefix => "failing";
            public override string Description => "";
            public override string DisplayName => "Failing";
            protected override ITreeItem GenerateNamed() => throw new InvalidOperationException("boom");
        }
    }
}
