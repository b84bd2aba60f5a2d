namespace UiPath.SourceControl.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("UiPath.SourceControl.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        /// <summary>
        ///   Looks up a localized string similar to The project is not connected to a source control workspace.
        /// </summary>
        internal static string WorkspaceConnectionError {
            get { return ResourceManager.GetString("WorkspaceConnectionError", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to Getting the latest changes from the server failed:.
        /// </summary>
        internal static string GetLatesChangesError {
            get { return ResourceManager.GetString("GetLatesChangesError", Culture); }
        }

        /// <summary>
        ///   Looks up a localized string similar to The folder {0} holds no files to check out.
        /// </summary>
        internal static string EditItemError {
            get { return ResourceManager.GetString("EditItemError", Culture); }
        }
    }
}
