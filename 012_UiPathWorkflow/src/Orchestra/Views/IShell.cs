/*
 * Minimal shell abstraction: anything that can be shown.
 */
namespace Orchestra.Views
{
    public interface IShell
    {
        void Show();
    }
}
