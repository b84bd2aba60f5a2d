/*
 * A Caliburn.Micro screen that creates one OutputLogsView in its constructor and forwards Clear to
 * it.
 */
using Caliburn.Micro;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.ViewModels
{
    public class OutputViewModel: Caliburn.Micro.Screen
    {
        public OutputLogsView LogViewer { get; set; }

        public OutputViewModel()
        {
            this.LogViewer = new OutputLogsView();
        }

        public void Clear()
        {
            this.LogViewer.Clear();
        }
    }
}
