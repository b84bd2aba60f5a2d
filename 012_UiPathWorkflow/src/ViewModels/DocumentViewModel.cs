using Caliburn.Micro;
using UiPath.Core;

namespace UiPath.Workflow.ViewModels
{
    /// <summary>
    /// DocumentViewModel class.
    /// </summary>
    public class DocumentViewModel : Screen
    {
        #region Properties

        /// <summary>
        /// Derived documents may override the path; setting it is limited to this class and
        /// subclasses.
        /// </summary>
        public virtual string FilePath { get; protected set; }

        public string DocumentType { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DocumentViewModel"/> class.
        /// </summary>
        public DocumentViewModel()
        {
            
        }

        #endregion
    }
}
