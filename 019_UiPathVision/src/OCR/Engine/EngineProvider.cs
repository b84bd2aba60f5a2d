/*
 * Finds which OCR engines can be constructed and caches, for the process, the lists of them and
 * each engine's languages. Availability is probed by building the engine from its options and
 * disposing it; any exception counts as unavailable. The available and wizard lists are each
 * computed lazily once, and the wizard list reuses the available list when that list is already
 * built. Languages are fetched per engine on first request under a lock and kept, including an
 * empty array after a failure. The static constructor also registers the assembly resolver so
 * engine dependencies can be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using UiPath.Vision.OCR.Engine;

namespace UiPath.Vision.OCR.Engine
{
    public static class EngineProvider
    {
        private static readonly object s_mutex = new object();

        private static readonly Lazy<ICollection<Engines>> s_wizardEngines;
        private static readonly Lazy<ICollection<Engines>> s_availableEngines;
        private static         IDictionary<Engines, string[]> s_engineLanguages;

        static EngineProvider()
        {
            s_wizardEngines = new Lazy<ICollection<Engines>>(GetWizardEnginesInt);
            s_availableEngines = new Lazy<ICollection<Engines>>(GetAvailableEnginesInt);
            // Runs before any probing so Emgu and Azure assemblies resolve from the content
            // folder.
            AssemblyResolver.Init();
        }

        public static ICollection<Engines> GetWizardEngines()
        {
            // Returns a copy so callers cannot change the cached list.
            return s_wizardEngines.Value.ToList();
        }

        public static ICollection<Engines> GetAvailableEngines()
        {
            return s_availableEngines.Value.ToList();
        }

        public static bool IsAvailable(this Engines engine)
        {
            // Uses the cached list only once it exists; otherwise it probes just this engine
            // instead of all of them.
            if (s_availableEngines.IsValueCreated)
            {
                return s_availableEngines.Value.Contains(engine);
            }

            return IsAvailableInt(engine);
        }
        public static string[] GetLanguages(this Engines engine)
        {
            // Checked first without the lock so repeated calls for a cached engine skip locking;
            // inside the lock it is checked again because another thread may have added the entry.
            if (s_engineLanguages == null || !s_engineLanguages.ContainsKey(engine))
            {
                lock (s_mutex)
                {
                    if (s_engineLanguages == null)
                    {
                        s_engineLanguages = new Dictionary<Engines, string[]>();
                    }

                    if (!s_engineLanguages.ContainsKey(engine))
                    {
                        var requestedLanguages = GetLanguagesInt(engine);
                        s_engineLanguages.Add(engine, requestedLanguages);
                    }
                }
            }

            return s_engineLanguages[engine];
        }

        private static string[] GetLanguagesInt(Engines engine)
        {
            try
            {
                var options               = OCROptions.Create(engine);
                using var ocrEngine          = options.CreateEngine();
                return ocrEngine.GetLanguages();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning($"Error retrieving languages for {engine}: {e}");
                // This empty array is cached too, so a failing engine is not asked again.
                return new string[0];
            }
        }

        private static ICollection<Engines> GetWizardEnginesInt()
        {
            if (s_availableEngines.IsValueCreated)
            {
                // Filtering the already probed list avoids constructing each engine a second time.
                return s_availableEngines.Value.Where(e => e.ShowInWizard()).ToList();
            }

            var result = new List<Engines>();
            foreach (Engines engine in Enum.GetValues(typeof(Engines)))
            {
                if (engine.Equals(Engines.Default))
                {
                    continue;
                }

                if (engine.ShowInWizard() && IsAvailable(engine))
                {
                    result.Add(engine);
                }
            }

            return result;
        }

        private static ICollection<Engines> GetAvailableEnginesInt()
        {
            var result = new List<Engines>();
            foreach (Engines  engine in Enum.GetValues(typeof(Engines)))
            {
                if (engine.Equals(Engines.Default))
                {
                    continue;
                }

                if (IsAvailableInt(engine))
                {
                    result.Add(engine);
                }
            }

            return result;
        }

        private static bool IsAvailableInt(Engines engine)
        {
            try
            {
                var options = OCROptions.Create(engine);
                using var ocrEngine = options.CreateEngine();
                return ocrEngine != null;
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceWarning($"Error trying to check availability of engine {engine}: {e}");
                return false;
            }
        }
    }
}
