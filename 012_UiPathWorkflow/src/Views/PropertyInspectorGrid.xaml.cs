/*
 * Builds the property inspector grid control by loading its markup layout.
 */
namespace UiPath.Workflow.Views
{
    public partial class PropertyInspectorGrid
    {
        public PropertyInspectorGrid()
        {
            InitializeComponent();
        }
    }
}
