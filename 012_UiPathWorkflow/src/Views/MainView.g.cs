#pragma warning disable 1591

namespace UiPath.Workflow.Views {
    using ActiproSoftware.Windows.Controls.Docking;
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
    /// MainView
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class MainView : System.Windows.Controls.UserControl, 
        System.Windows.Markup.IComponentConnector {
        
        
        #line 14 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.DockSite dockSite;
        
        #line default
        #line hidden
        
        
        #line 147 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow LibraryToolWindow;
        
        #line default
        #line hidden
        
        
        #line 186 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow WorkspaceToolWindow;
        
        #line default
        #line hidden
        
        
        #line 303 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindowContainer OutputContainer;
        
        #line default
        #line hidden
        
        
        #line 322 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow OutputToolWindow;
        
        #line default
        #line hidden
        
        
        #line 377 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow VariablesToolWindow;
        
        #line default
        #line hidden
        
        
        #line 422 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow ActivitiesToolWindow;
        
        #line default
        #line hidden
        
        
        #line 447 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow PropertiesToolWindow;
        
        #line default
        #line hidden
        
        
        #line 516 "..\..\Views\MainView.xaml"
        internal ActiproSoftware.Windows.Controls.Docking.ToolWindow OutlineToolWindow;
        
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
            System.Uri resourceLocater = new System.Uri("/UiStudio;component/views/mainview.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\Views\MainView.xaml"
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
            this.dockSite = ((ActiproSoftware.Windows.Controls.Docking.DockSite)(target));
            return;
            case 2:
            this.LibraryToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 3:
            this.WorkspaceToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 4:
            this.OutputContainer = ((ActiproSoftware.Windows.Controls.Docking.ToolWindowContainer)(target));
            return;
            case 5:
            this.OutputToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 6:
            this.VariablesToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 7:
            this.ActivitiesToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 8:
            this.PropertiesToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            case 9:
            this.OutlineToolWindow = ((ActiproSoftware.Windows.Controls.Docking.ToolWindow)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
