#pragma warning disable 1591

namespace UiPath.Workflow.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// ShellView
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class ShellView : System.Windows.Controls.UserControl, 
        System.Windows.Markup.IComponentConnector {
        
        
        #line 27 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Ribbon ribbon;
        
        #line default
        #line hidden
        
        
        #line 32 "..\..\Views\ShellView.xaml"
        internal UiPath.Workflow.Views.UniversalSearchControl UniversalSearchControl;
        
        #line default
        #line hidden
        
        
        #line 35 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.Backstage appMenu;
        
        #line default
        #line hidden
        
        
        #line 57 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.PopupButton NewWorkflowButton;
        
        #line default
        #line hidden
        
        
        #line 98 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.Button RunButton;
        
        #line default
        #line hidden
        
        
        #line 112 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab ExecuteTab;
        
        #line default
        #line hidden
        
        
        #line 113 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.Button StopButton;
        
        #line default
        #line hidden
        
        
        #line 184 "..\..\Views\ShellView.xaml"
        internal ActiproSoftware.Windows.Controls.Ribbon.Controls.Button OpenLogsFolder;
        
        #line default
        #line hidden
        
        
        #line 220 "..\..\Views\ShellView.xaml"
        internal System.Windows.Controls.ContentControl MainViewModel;
        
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
            System.Uri resourceLocater = new System.Uri("/UiStudio;component/views/shellview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\Views\ShellView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.ribbon = ((ActiproSoftware.Windows.Controls.Ribbon.Ribbon)(target));
            return;
            case 2:
            this.UniversalSearchControl = ((UiPath.Workflow.Views.UniversalSearchControl)(target));
            return;
            case 3:
            this.appMenu = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.Backstage)(target));
            return;
            case 4:
            this.NewWorkflowButton = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.PopupButton)(target));
            return;
            case 5:
            this.RunButton = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.Button)(target));
            return;
            case 6:
            this.ExecuteTab = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.Tab)(target));
            return;
            case 7:
            this.StopButton = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.Button)(target));
            return;
            case 8:
            this.OpenLogsFolder = ((ActiproSoftware.Windows.Controls.Ribbon.Controls.Button)(target));
            return;
            case 9:
            this.MainViewModel = ((System.Windows.Controls.ContentControl)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
