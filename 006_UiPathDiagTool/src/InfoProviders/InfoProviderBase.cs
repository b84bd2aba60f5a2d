using System;
using UiPath.DiagTool.Tree;

namespace UiPath.DiagTool.InfoProviders
{
    /// <summary>
    /// One part of the report, chosen on the command line by <see cref="OptionsPrefix"/>.
    /// </summary>
    internal abstract class InfoProviderBase
    {
        public abstract string OptionsPrefix { get; }
        public abstract string Description { get; }
        public abstract string DisplayName { get; }

        protected abstract ITreeItem GenerateNamed();

        /// <summary>
        /// The provider's item under its display name; a provider that throws gives an error item
        /// there, so the rest of the report is still made.
        /// </summary>
        public NamedItem Generate()
        {
            try
            {
                return new NamedItem(DisplayName, GenerateNamed());
            }
            catch (Exception e)
            {
                return new NamedItem(DisplayName, new ErrorItem(e));
            }
        }
    }
}
