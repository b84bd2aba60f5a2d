/*
 * Internal publish-subscribe contract: three Notify methods sit beside three events for a tag
 * being added, removed, or having an attribute value changed.
 */
using System;

namespace UiPath.SelectorEditor
{
    internal interface ITagHierarchyNotificationService
    {
        event EventHandler<EventArgs> HierarchyTagAdded;
        event EventHandler<EventArgs> HierarchyTagRemoved;
        event EventHandler<EventArgs> TagAttributeValueChanged;

        void NotifyTagAddedOperation(SelectorTagViewModel tag);
        void NotifyTagRemovedOperation(SelectorTagViewModel tag);
        void NotifyAttributValueChangedOperation(SelectorTagViewModel parentTag);

    }
}
