/*
 * Exposes the current shell and asynchronously creates a shell of a chosen IShell type, with or
 * without a splash screen.
 */
using System.Threading.Tasks;
using Orchestra.Views;

namespace Orchestra.Services
{
    public interface IShellService
    {
        IShell Shell { get; }

        Task<TShell> CreateWithSplashAsync<TShell>()
            where TShell : IShell;

        Task<TShell> CreateAsync<TShell>() where TShell : IShell;
    }
}
