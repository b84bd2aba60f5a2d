/*
 * Sets up the editor's Catel environment: type scanning is limited to this assembly, Catel's own
 * logging is turned off, three services are registered as singletons in the default service
 * locator, and two views are mapped to their view models. It has to run before any of those
 * services is resolved, for example by the hierarchy view model's constructor.
 */
using Catel.IoC;
using Catel.Logging;
using Catel.MVVM;
using Catel.Reflection;
using System.Reflection;
namespace UiPath.SelectorEditor
{
    internal class ModuleInitializer
    {
        public static void Initialize()
        {
            // The evaluator answers true for every assembly except this one, so TypeCache ignores
            // all others.
            TypeCache.ShouldIgnoreAssemblyEvaluators.Add(asm => asm != typeof(ModuleInitializer).Assembly);

            LogManager.IgnoreCatelLogging = true;

            var serviceLocator = ServiceLocator.Default;

            serviceLocator.RegisterType<IUiElementSearchService, SearchService>(RegistrationType.Singleton, true);

            serviceLocator.RegisterType<ITagHierarchyNotificationService, TagHierarchyNotificationService>(RegistrationType.Singleton, true);

            serviceLocator.RegisterType<ITagHierarchyFactory, TagHierarchyFactory>(RegistrationType.Singleton, true);


            // The view model locator comes from the same service locator, so the mappings below
            // apply to views resolved through it.
            var viewModelLocator = serviceLocator.ResolveType<IViewModelLocator>();

            viewModelLocator.Register(typeof(TagHierarchyView), typeof(SelectorHierarchyViewModel));

            viewModelLocator.Register(typeof(SelectorEditor), typeof(SelectorEditorViewModel));
        }
    }
}
