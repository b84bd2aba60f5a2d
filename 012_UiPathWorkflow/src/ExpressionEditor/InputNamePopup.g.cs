#pragma warning disable 1591

namespace UiPath.Workflow.ExpressionEditor {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.TextFormatting;
    
    
    /// <summary>
    /// InputNamePopup
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
    public partial class InputNamePopup : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 24 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
        internal System.Windows.Controls.Primitives.Popup InputPopup;
        
        #line default
        #line hidden
        
        
        #line 53 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
        internal System.Windows.Controls.TextBox NameInput;
        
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
            System.Uri resourceLocater = new System.Uri("/UiStudio;component/expressioneditor/inputnamepopup.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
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
            this.InputPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            
            #line 11 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
            this.InputPopup.Closed += new System.EventHandler(this.InputPopup_Closed);
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 48 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
            ((System.Windows.Controls.Border)(target)).LostFocus += new System.Windows.RoutedEventHandler(this.Border_LostFocus);
            
            #line default
            #line hidden
            return;
            case 3:
            this.NameInput = ((System.Windows.Controls.TextBox)(target));
            
            #line 53 "..\..\..\ExpressionEditor\InputNamePopup.xaml"
            this.NameInput.KeyUp += new System.Windows.Input.KeyEventHandler(this.NameInput_KeyUp);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning restore 1591
