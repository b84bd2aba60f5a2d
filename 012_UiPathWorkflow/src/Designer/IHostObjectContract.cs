/*
 * Add-in contract through which the designer tells its host that the model changed.
 */
using System;
using System.AddIn.Contract;

namespace UiPath.Workflow.Designer
{
    public interface IHostObjectContract : IContract
    {
        void NotifyModelChanged(object sender, EventArgs e);
    }
}
