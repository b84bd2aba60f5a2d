#pragma warning disable 1591

namespace UiPath.Workflow.ExpressionEditor {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// ExpressionEditorResourcesDictionary
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class ExpressionEditorResourcesDictionary : System.Windows.ResourceDictionary, System.Windows.Markup.IComponentConnector {
        
        private static System.Windows.ResourceDictionary s_resources;
        
        private bool _contentLoaded;
        
        /// <summary>
        /// GetResources
        /// </summary>
        internal static System.Windows.ResourceDictionary GetResources() {
            if ((s_resources == null)) {
                s_resources = new ExpressionEditorResourcesDictionary();
            }
            return s_resources;
        }
        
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
            System.Uri resourceLocater = new System.Uri("/UiStudio;component/expressioneditor/expressioneditorresources.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\ExpressionEditor\ExpressionEditorResources.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
