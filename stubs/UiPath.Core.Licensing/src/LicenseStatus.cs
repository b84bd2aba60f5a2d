// Stands in for the local licence engine's status, errors and activation calls
// (UiPath.Core.Licensing): no engine is present here, so nothing is ever activated or registered,
// every activation and certificate request fails and no licence server is reachable.
using System;

namespace UiPath.Core.Licensing
{
    public enum LicenseStatus
    {
        NotActivated,
        Activated,
        Expired
    }

    public enum LicenseError
    {
        None,
        EngineNotPresent
    }

    public static partial class License
    {
        public static event EventHandler LicenseUpdated;

        public static bool Activated => false;
        public static bool Registered => false;
        public static bool InMaintenance => false;
        public static bool LicenseExpired => true;
        public static bool TrialExpired => true;
        public static int DaysLeft => 0;
        public static string DeviceId => string.Empty;
        public static string Email => string.Empty;
        public static LicenseStatus LicenseStatus => LicenseStatus.NotActivated;
        public static LicenseError LastError => LicenseError.EngineNotPresent;

        public static string GetLastErrorDescription() => "No licence engine is present.";

        /// <summary>Reads the licence state again; it stays unlicensed.</summary>
        public static void Refresh() => LicenseUpdated?.Invoke(null, EventArgs.Empty);

        public static bool Activate(string email, string code, ref LicenseStatus status) => false;

        public static bool ActivateOffline(string email, string code, string serverResponse, ref LicenseStatus status) => false;

        public static bool GetOfflineActivationCertificate(string email, string code, ref string certificate) => false;

        public static bool TestConnection() => false;
    }
}

namespace UiPath.Core.Licensing.EnumExtensions
{
    public static class EnumExtensions
    {
        /// <summary>The member's name with spaces between its words ("NotActivated" -> "Not Activated").</summary>
        public static string FriendlyName(this Enum value) =>
            System.Text.RegularExpressions.Regex.Replace(value.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
    }
}
