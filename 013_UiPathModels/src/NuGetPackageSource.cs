/*
 * Data holder for a package source entry: key, value and enabled flag.
 */
namespace UiPath.Models
{
    public class NuGetPackageSource
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public bool IsEnabled { get; set; }
    }
}
