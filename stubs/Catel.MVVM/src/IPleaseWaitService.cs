// Stands in for Catel.MVVM's Catel.Services.IPleaseWaitService (Catel is not served for net48).
namespace Catel.Services
{
    /// <summary>
    /// The busy indicator: each Push shows it (with a status text), each Pop takes one away.
    /// </summary>
    public interface IPleaseWaitService
    {
        void Push(string status = "");
        void Pop();
    }
}
