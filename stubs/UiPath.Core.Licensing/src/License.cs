// Stands in for the local licence engine (UiPath.Core.Licensing.License): no licence engine is
// present here, so no licence is ever found and every permission is refused.
namespace UiPath.Core.Licensing
{
    public enum Permission
    {
        ReceivesBackground
    }

    public static partial class License
    {
        /// <summary>
        /// Reads the licence again; there is none to read.
        /// </summary>
        public static void Reload()
        {
        }

        public static bool HasPermission(Permission permission) => false;
    }
}
