/*
 * Wraps one selector tag for the editor with active, required and hidden flags. IsActive is
 * derived: a required tag always reads as active and cannot be switched off, and otherwise it
 * mirrors the tag's own flag. A model built from a UiElement takes the element's last tag and
 * starts inactive. The element is disposed when the model is finalized.
 */
using System;
using System.Linq;
using Catel.Data;
using UiPath.Core;

namespace UiPath.SelectorEditor.Models
{
    /// <summary>
    ///     A class representing a SelectorTag
    /// </summary>
    public class SelectorTagModel : ModelBase
    {
        #region Properties

        private bool _isRequired;

        public UiElement Element { get; set; }

        public SelectorTag SelectorTag { get; private set; }

        public bool IsActive
        {
            get => IsRequired || SelectorTag.IsActive;
            set
            {
                if (IsRequired && !value) return;

                SelectorTag.IsActive = value;
            }
        }

        public bool IsRequired
        {
            get => _isRequired;
            // Marking a tag required forces it active, while clearing the flag leaves the tag's
            // own flag as it was.
            set
            {
                _isRequired = value;

                if (_isRequired)
                    IsActive = true;
            }
        }

        public bool IsHidden { get; set; }

        #endregion

        #region Constructor

        public SelectorTagModel(SelectorTag tag)
        {
            SelectorTag = tag;
        }

        /// <summary>
        /// The tag is taken from the element and then deactivated. IsRequired is still false at
        /// that point, so the deactivation takes effect.
        /// </summary>
        public SelectorTagModel(UiElement element)
        {
            Element = element;
            SetTagFromElement();
            IsActive = false;
        }

        public SelectorTagModel(UiElement element, SelectorTag tag)
        {
            Element = element;
            SelectorTag = tag;
        }

        #endregion

        #region Methods

        private void SetTagFromElement()
        {
            // The selector is read while options are BOTTOM_PROPERTY_ONLY and its last tag is
            // kept. Options are reset to NORMAL afterwards, so the element is left in normal mode.
            Element.options = SelectorOptions.BOTTOM_PROPERTY_ONLY;
            SelectorTag = Element.Selector.GetTags().Last();
            Element.options = SelectorOptions.NORMAL;
        }

        #endregion

        ~SelectorTagModel()
        {
            Element?.Dispose();
        }

        /// <summary>
        /// IsActive depends on both SelectorTag and IsRequired, so bindings to it are refreshed
        /// whenever a change notification arrives for either one.
        /// </summary>
        protected override void OnPropertyChanged(AdvancedPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.PropertyName.Equals(nameof(SelectorTag)))
            {
                RaisePropertyChanged(nameof(IsActive));
            }

            if (e.PropertyName.Equals(nameof(IsRequired)))
            {
                RaisePropertyChanged(nameof(IsActive));
            }
        }
    }
}
