// Stands in for Caliburn.Micro's platform part (Caliburn.Micro.Platform, not served; the served
// Caliburn.Micro.Core holds the rest): the assemblies searched for views.
using System.Reflection;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        public static readonly IObservableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }
}
