/*
 * Carries the version control that was current before a change and the one current after it.
 */
using System;

namespace UiPath.Project.SourceControl
{
    public class CurrentVersionControlChangedEventArgs : EventArgs
    {
        public IVersionControl OldValue { get; private set; }
        public IVersionControl NewValue { get; private set; }

        public CurrentVersionControlChangedEventArgs(IVersionControl oldValue, IVersionControl newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }
}
