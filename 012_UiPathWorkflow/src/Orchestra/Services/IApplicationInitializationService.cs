/*
 * Declares five asynchronous startup hooks whose names place them before the splash screen, around
 * shell creation, and around showing the shell.
 */
using System.Threading.Tasks;

namespace Orchestra.Services
{
    public interface IApplicationInitializationService
    {
        Task InitializeBeforeShowingSplashScreenAsync();

        Task InitializeBeforeCreatingShellAsync();

        Task InitializeAfterCreatingShellAsync();

        Task InitializeBeforeShowingShellAsync();

        Task InitializeAfterShowingShellAsync();
    }
}
