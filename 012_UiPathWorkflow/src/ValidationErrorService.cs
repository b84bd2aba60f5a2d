/*
 * Collects the workflow designer's validation errors for other code to read.
 */
using System.Activities.Presentation.Validation;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace UiPath.Workflow
{
    public class ValidationErrorService : IValidationErrorService
    {
        public IList<ValidationErrorInfo> ErrorList { get; private set; }
        public event System.EventHandler OnErrorsAppearedEvent;
        public ValidationErrorService()
        {
            ErrorList = new List<ValidationErrorInfo>();
        }

        /// <summary>
        /// Replaces the stored errors with the new set and raises OnErrorsAppearedEvent with null
        /// event args. It raises the event even when the new list is empty, so listeners also learn
        /// when errors have cleared.
        /// </summary>
        public void ShowValidationErrors(IList<ValidationErrorInfo> errors)
        {
            ErrorList.Clear();
            foreach (var error in errors)
            {
                ErrorList.Add(error);
            }

            if (OnErrorsAppearedEvent != null)
            {
                OnErrorsAppearedEvent(this, null);
            }
        }
    }

}
