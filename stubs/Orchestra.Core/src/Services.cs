// Stands in for Orchestra.Core (not served): the splash screen service contract and the
// keyboard mappings kept for the commands Catel's command manager holds.
using System.IO;
using System.Windows;

namespace Orchestra.Services
{
    public interface ISplashScreenService
    {
        Window CreateSplashScreen();
    }

    public interface ICommandInfoService
    {
    }

    public class CommandInfoService : ICommandInfoService
    {
    }

    public interface IKeyboardMappingsService
    {
        void Save();
    }

    /// <summary>Writes keyboardmappings.xml into the application data folder.</summary>
    public class KeyboardMappingsService : IKeyboardMappingsService
    {
        public void Save() =>
            File.WriteAllText(Catel.IO.Path.Combine(Catel.IO.Path.GetApplicationDataDirectory(), "keyboardmappings.xml"), "<KeyboardMappings />");
    }
}
