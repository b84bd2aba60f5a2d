namespace UiPath.Project.Templates
{
    /// <summary>
    /// Base for creatable items; subclasses add their own checks on top of the name and path checks
    /// here.
    /// </summary>
    public class ItemTemplate
    {
        /// <summary>
        /// The name of the item that will be created.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The folder where the item will be saved.
        /// </summary>
        public string RootPath { get; set; }

        /// <summary>
        /// The name of the item.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// A description of the item.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Verifies if all fields were correctly populated.
        /// </summary>
        /// <returns>Returns true if Name and RootPath are both set, false otherwise.</returns>
        public virtual bool VerifyNameAndPath()
        {
            // Whitespace-only values count as missing, so this returns false rather than throwing.
            return !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(RootPath);
        }
    }
}
