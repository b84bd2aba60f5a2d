/*
 * Exposes one process-wide instance that forwards requests to show a root view model as a modal
 * dialog, with optional context and settings, to a single Caliburn.Micro window manager.
 */
using System.Reflection;
using Caliburn.Micro;

namespace UiPath.Workflow.Wizards
{
  public class WizardsWindowManager
  {
    // Singleton
    static WizardsWindowManager s_instance = new WizardsWindowManager();
    public static WizardsWindowManager Instance { get { return s_instance; } }

    #region Common Functions

    // IWindowManager
    Caliburn.Micro.WindowManager _windowManager = new Caliburn.Micro.WindowManager();

    #endregion

    /// <summary>
    /// The private constructor runs once, when the static field is initialised, so this assembly is
    /// added to the view lookup sources a single time.
    /// </summary>
    private WizardsWindowManager()
    {
      // Caliburn.Micro won't find type by short names if we don't do that.
      AssemblySource.Instance.Add(Assembly.GetExecutingAssembly());
    }

    public bool? ShowDialog(object rootModel)
    {
      return _windowManager.ShowDialog(rootModel, null, null);
    }

    public bool? ShowDialog(object rootModel, object context, System.Collections.Generic.IDictionary<string, object> settings)
    {
      return _windowManager.ShowDialog(rootModel, context, settings);
    }
  }
}
