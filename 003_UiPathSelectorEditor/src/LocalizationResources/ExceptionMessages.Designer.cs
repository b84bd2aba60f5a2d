namespace UiPath.SelectorEditor.LocalizationResources {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class ExceptionMessages {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("UiPath.SelectorEditor.LocalizationResources.ExceptionMessages", typeof(ExceptionMessages).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to The editor holds an expression, not a selector.
        /// </summary>
        internal static string EditorContainsExpressionForSelector {
            get { return ResourceManager.GetString("EditorContainsExpressionForSelector", Culture); }
        }
        /// <summary>
        ///   Looks up a localized string similar to The selector is not valid.
        /// </summary>
        internal static string InvalidSelector {
            get { return ResourceManager.GetString("InvalidSelector", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Could not attach to the live element.
        /// </summary>
        internal static string CouldNotAttachToLiveElement {
            get { return ResourceManager.GetString("CouldNotAttachToLiveElement", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to The selector's tag hierarchy is not valid.
        /// </summary>
        internal static string InvalidSelectorTagHierarchy {
            get { return ResourceManager.GetString("InvalidSelectorTagHierarchy", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Failed to compute the position index attribute.
        /// </summary>
        internal static string FailedToComputeThePositionIndexAttribute {
            get { return ResourceManager.GetString("FailedToComputeThePositionIndexAttribute", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Cannot find the anchor element.
        /// </summary>
        internal static string CannotFindAnchor {
            get { return ResourceManager.GetString("CannotFindAnchor", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to An error occurred while switching to the {0}.
        /// </summary>
        internal static string ErrorOcurredSwitchingEditor {
            get { return ResourceManager.GetString("ErrorOcurredSwitchingEditor", Culture); }
        }
    }
}
