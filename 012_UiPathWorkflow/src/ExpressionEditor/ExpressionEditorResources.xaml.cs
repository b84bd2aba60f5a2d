/*
 * Builds the expression editor resource dictionary by loading its markup content.
 */
namespace UiPath.Workflow.ExpressionEditor
{
    public partial class ExpressionEditorResourcesDictionary
    {
        public ExpressionEditorResourcesDictionary()
        {
            InitializeComponent();
        }
    }
}
