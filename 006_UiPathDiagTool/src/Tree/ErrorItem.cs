using System;

namespace UiPath.DiagTool.Tree
{
    /// <summary>
    /// Tree leaf standing where a part of the report failed; holds the exception's full text.
    /// </summary>
    internal class ErrorItem : ITreeItem
    {
        public string Value { get; private set; }

        public ErrorItem(Exception exception)
        {
            Value = exception.ToString();
        }
    }
}
