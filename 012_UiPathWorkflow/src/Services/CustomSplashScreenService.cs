/*
 * Supplies the application's own SplashScreen view as the window shown while the application
 * starts.
 */
using System.Windows;
using Orchestra.Services;
using UiPath.Workflow.Views;

namespace UiPath.Workflow.Services
{
    public class CustomSplashScreenService : ISplashScreenService
    {
        public Window CreateSplashScreen()
        {
            return new Views.SplashScreen();
        }
    }
}
