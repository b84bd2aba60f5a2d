/*
 * Builds selectors from text and checks, without a live UI element, the tag hierarchy made from
 * them and the editor's rules for required and inactive tags. It also covers setting and removing
 * the index attribute, comparing selectors, and the errors for malformed text or an element that
 * cannot be found.
 */
using System;
using System.Linq;
using UiPath.Core;
using UiPath.SelectorEditor.Models;
using Xunit;

namespace UiPath.SelectorEditor.Tests
{
    /// <summary>
    /// Selector editing without a UI automation driver: the hierarchy built from the selector text
    /// and the tag rules the editor applies.
    /// </summary>
    public class SelectorEditorTests
    {
        /// <summary>
        /// A three-tag selector (two wnd tags and a ctrl tag) shared by the tests.
        /// </summary>
        private const string Text = "<wnd app='notepad.exe' cls='Notepad' /><wnd aaname='Text Editor' /><ctrl name='Edit' role='editable text' />";

        [Fact]
        public void TagHierarchy_WithNoLiveElement_ComesFromTheSelector_FirstAndLastRequired()
        {
            var tags = new TagHierarchyFactory().GetTagHierarchy(new Selector(Text)).ToList();

            Assert.Equal(new[] { "wnd", "wnd", "ctrl" }, tags.Select(t => t.SelectorTag.TagName));
            Assert.All(tags, t => Assert.True(t.IsActive));
            // With no live element every tag comes from the selector text and is active, and only
            // the first and last of the three are required.
            Assert.Equal(new[] { true, false, true }, tags.Select(t => t.IsRequired));
            // The cast picks the HierarchyElement[] overload. A null array gives an empty
            // hierarchy rather than an exception.
            Assert.Empty(new TagHierarchyFactory().GetTagHierarchy((HierarchyElement[])null));
        }

        [Fact]
        public void Tags_RequiredStayActive_AndOmittedTagsLeaveTheSelectorText()
        {
            var selector = new Selector(Text);
            var models = selector.GetTags().Select(t => new SelectorTagModel(t)).ToList();
            // IsRequired is set first, so the IsActive = false that follows is refused for this
            // tag.
            models[0].IsRequired = true;
            models[0].IsActive = false;
            models[1].IsActive = false;

            Assert.True(models[0].IsActive);
            // Only the deactivated middle tag is left out, which shows the models change the same
            // tag objects the selector serializes.
            Assert.Equal("<wnd app='notepad.exe' cls='Notepad' /><ctrl name='Edit' role='editable text' />", selector.ToString());
            Assert.True(selector.IsTopLevel());
            Assert.False(new Selector("<ctrl name='Edit' />").IsTopLevel());
            // The replacement drops the space before each "/>", so equality here does not depend
            // on that spacing.
            Assert.True(new Selector(Text).IsEqual(new Selector(Text.Replace("' /", "'/"))));
            // Text with no tag markup is rejected when parsed.
            Assert.Throws<ArgumentException>(() => new Selector("notepad"));
        }

        [Fact]
        public void IndexAttribute_IsSetAndRemoved_AndAttachingToAnAbsentElementFails()
        {
            var tag = new Selector("<ctrl name='OK' />").GetTags()[0];
            tag.SetIndexAttribute(2);
            // ToStringNoOmit with the CloudStudio format writes idx after the existing name
            // attribute.
            Assert.Equal("<ctrl name='OK' idx='2' />", tag.ToStringNoOmit(TagSerializationFormat.CloudStudio));
            tag.RemoveIndexAttribute();
            Assert.Equal("<ctrl name='OK' />", tag.ToString());
            // Constructing a UiElement looks for the element at once, and with nothing to match it
            // throws.
            Assert.Throws<ElementNotFoundException>(() => new UiElement(new Selector(Text)));
            Assert.False(new Selector(Text).IsValid(350));
        }
    }
}
