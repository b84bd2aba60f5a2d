/*
 * Contract for installing the project package an InstallProjectCommand describes, and for checking
 * whether it is already installed.
 */
using System.Threading.Tasks;
using UiPath.Service.Interfaces;

namespace UiPath.Service.Core
{
    public interface IProjectInstaller
    {
        Task<ProjectItems> Install(InstallProjectCommand installCommand);
        bool IsInstalled(InstallProjectCommand installCommand);
    }
}
