#pragma warning disable 1591

namespace UiPath.Workflow.Views {
    
    
    /// <summary>
    /// SetWorkspaceItemNameDialog
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class SetWorkspaceItemNameDialog : System.Activities.Presentation.WorkflowElementDialog, 
        System.Windows.Markup.IComponentConnector {
        
        
        #line 39 "..\..\Views\SetWorkspaceItemNameDialog.xaml"
        internal System.Windows.Controls.TextBox ItemNameTextBox;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/UiStudio;component/views/setworkspaceitemnamedialog.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\Views\SetWorkspaceItemNameDialog.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 10 "..\..\Views\SetWorkspaceItemNameDialog.xaml"
            ((UiPath.Workflow.Views.SetWorkspaceItemNameDialog)(target)).Loaded += new System.Windows.RoutedEventHandler(this.WorkflowElementDialog_Loaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this.ItemNameTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
