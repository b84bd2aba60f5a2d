/*
 * Catel view model holding four log-level toggles (error, warning, info, debug) for an output log
 * view. Each toggle raises a property change every time it is set, even to the same value. The
 * constructor turns all four on.
 */
using Catel.Data;
using Catel.MVVM;
using System;
using System.CodeDom.Compiler;
using UiPath.Core;

namespace UiPath.Workflow.ViewModels
{
    public class OutputLogsViewModel : ViewModelBase
    {
        public OutputLogsViewModel()
        {
            // All four levels start checked, and setting each one raises its own change
            // notification.
            this.ErrorChecked = true;
            this.WarningChecked = true;
            this.InfoChecked = true;
            this.DebugChecked = true;

            // LogListenerType is an auto-property with no notification on set. The constructor
            // raises its change once, and later assignments raise nothing.
            RaisePropertyChanged(nameof(LogListenerType));
        }

        #region Properties

        public Type LogListenerType { get; set; }

        private bool _errorChecked;

        public bool ErrorChecked
        {
            get { return this._errorChecked; }
            set { this._errorChecked = value; RaisePropertyChanged(nameof(ErrorChecked)); }
        }
        private bool _warningChecked;

        public bool WarningChecked
        {
            get { return this._warningChecked; }
            set { this._warningChecked = value; RaisePropertyChanged(nameof(WarningChecked)); }
        }
        private bool _infoChecked;

        public bool InfoChecked
        {
            get { return this._infoChecked; }
            set { this._infoChecked = value; RaisePropertyChanged(nameof(InfoChecked)); }
        }
        private bool _debugChecked;

        public bool DebugChecked
        {
            get { return this._debugChecked; }
            set { this._debugChecked = value; RaisePropertyChanged(nameof(DebugChecked)); }
        }

        #endregion
    }
}
