/*
 * Carries committed text with leading and trailing whitespace removed; text must not be null.
 */
using System;

namespace UiPath.Workflow.ExpressionEditor
{
    internal class TextCommitEventArgs : EventArgs
    {
        internal string Text { get; private set; }

        internal TextCommitEventArgs(string text)
        {
            Text = text.Trim();
        }
    }
}
