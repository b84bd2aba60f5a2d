using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using UiPath.Workflow.Designer;

namespace UiPath.Workflow.ViewModels
{
    /// <summary>
    /// Adapter for the host side of the IHostObjectContract.
    /// </summary>
    public class DesignerHostAdapter : ContractBase, IHostObjectContract
    {
        /// <summary>
        /// The host view model that receives change notifications coming through the add-in
        /// contract.
        /// </summary>
        private readonly WorkflowViewModel _host;

        /// <summary>
        /// Creates a new adapter for the given host.
        /// </summary>
        public DesignerHostAdapter(WorkflowViewModel host)
        {
            _host = host;
        }

        /// <summary>
        /// Contract implementation. Forwards the notification to the host.
        /// </summary>
        public void NotifyModelChanged(object sender, EventArgs e)
        {
            // Calls arrive across the add-in boundary and are forwarded unchanged to the host view
            // model.
            _host.NotifyModelChanged(sender, e);
        }

        /// <summary>
        /// Marks the adapter to never expire. Otherwise its lease would expire and
        /// the calls through the IHostObjectContract would throw exceptions.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting object an unlimited lease, so it stays reachable
            // as long as the add-in holds it.
            return null;
        }
    }
}
