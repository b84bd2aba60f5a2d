using System;
using UiPath.Models;
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.Agent.Settings
{
    /// <summary>
    /// Wraps the Windows credential prompt and returns the entered user and password.
    /// </summary>
    internal static class CredentialsHelper
    {
        /// <summary>
        /// Shows the Windows Credentials prompt and returns the results
        /// </summary>
        /// <param name="title">Text for the title bar of the window</param>
        /// <param name="mainInstruction">The main instruction for the dialog</param>
        /// <param name="specificUser">The username to use if requiring specific credentials, or null for no username</param>
        /// <param name="owner">The parent window (optional)</param>
        public static UiPath.Service.Utils.CredentialWrapper RequestCredential(string title,
                                                                               string mainInstruction, string specificUser, System.Windows.Window owner = null)
        {
            if (specificUser != null && specificUser.StartsWith(Environment.MachineName))
            {
                specificUser = specificUser.Replace(Environment.MachineName + "\\", "");
            }

            var prompt = new CredentialManagement.VistaPrompt
            {
                GenericCredentials = true, //ensure that domain accounts are correctly saved.
                Username = specificUser,
                Message = mainInstruction,
                SaveChecked = true,
                Title = title
            };

            // A null owner makes the prompt unowned; otherwise it is modal to the given window.
            var result = prompt.ShowDialog(owner == null ? IntPtr.Zero : new System.Windows.Interop.WindowInteropHelper(owner).Handle);
            if (result != CredentialManagement.DialogResult.OK)
            {
                // Any result other than OK, not only cancel, yields null.
                return null; //user cancelled
            }
            else
            {
                return new UiPath.Service.Utils.CredentialWrapper
                {
                    Username = prompt.Username,
                    Password = prompt.Password
                };
            }
        }         
    }
}
