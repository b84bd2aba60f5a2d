/*
 * Creates the single application shell and calls the initialization service's hooks in a fixed
 * order. The hooks run before the splash screen, before creating the shell, after creating it,
 * before showing it and after showing it. CreateWithSplashAsync wraps this creation in a splash
 * screen, while CreateAsync skips both the splash and its hook.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Catel.IoC;
using Orchestra.Views;

namespace Orchestra.Services
{
    /// <summary>
    /// Creates the shell window, running the application initialization steps around its
    /// creation and showing, with the splash screen up until the shell is created.
    /// </summary>
    public class ShellService : IShellService
    {
        public IShell Shell { get; private set; }

        public async Task<TShell> CreateWithSplashAsync<TShell>() where TShell : IShell
        {
            var initialization = ServiceLocator.Default.ResolveType<IApplicationInitializationService>();
            await initialization.InitializeBeforeShowingSplashScreenAsync();
            var splashScreen = ServiceLocator.Default.ResolveType<ISplashScreenService>().CreateSplashScreen();
            splashScreen.Show();
            try
            {
                return await CreateShellAsync<TShell>(initialization);
            }
            finally
            {
                // The finally block closes the splash screen even when shell creation or an
                // initialization step throws.
                splashScreen.Close();
            }
        }

        public Task<TShell> CreateAsync<TShell>() where TShell : IShell =>
            CreateShellAsync<TShell>(ServiceLocator.Default.ResolveType<IApplicationInitializationService>());

        private async Task<TShell> CreateShellAsync<TShell>(IApplicationInitializationService initialization) where TShell : IShell
        {
            // Shell is set once and never reset, so a second create call on the same service
            // throws.
            if (Shell != null)
                throw new InvalidOperationException("The shell is already created.");
            await initialization.InitializeBeforeCreatingShellAsync();
            var shell = (TShell)TypeFactory.Default.CreateInstance(typeof(TShell));
            Shell = shell;
            // A shell that is a window becomes the application's main window before the later
            // hooks run and before it is shown.
            if (shell is Window window && Application.Current != null)
                Application.Current.MainWindow = window;
            await initialization.InitializeAfterCreatingShellAsync();
            await initialization.InitializeBeforeShowingShellAsync();
            shell.Show();
            await initialization.InitializeAfterShowingShellAsync();
            return shell;
        }
    }
}
