/*
 * Holds the selected update channel, starts automatic updating, and reports whether it can update
 * and whether it did.
 */
namespace UiPath.Workflow
{
    public interface IUpdateService
    {
        UpdateChannel CurrentChannel { get; set; }

        bool CanAutoUpdate { get; }

        bool DidUpdate { get; }

        void AutoUpdateAsync();
    }
}
