// Stands in for CredentialManagement.VistaPrompt (the Windows credential dialog, not served): there is
// no credential dialog here, so the prompt ends as cancelled.
using System;

namespace CredentialManagement
{
    public enum DialogResult { None, OK, Cancel, Abort, Retry, Ignore, Yes, No }

    public class VistaPrompt
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public bool SaveChecked { get; set; }
        public bool GenericCredentials { get; set; }

        public DialogResult ShowDialog() => ShowDialog(IntPtr.Zero);

        public DialogResult ShowDialog(IntPtr owner) => DialogResult.Cancel;
    }
}
