/*
 * Turns log entries into JSON text with Newtonsoft.Json, compact by default. Arbitrary objects go
 * through JsonConvert, while an already built JObject is written directly with the chosen
 * formatting.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UiPath.Models.Logging
{
    public class JsonLogFormatter : ILogFormatter
    {
        public JsonLogFormatter() : this(Formatting.None) { }

        public JsonLogFormatter(Newtonsoft.Json.Formatting formatting)
        {
            Formatting = formatting;
        }

        public Newtonsoft.Json.Formatting Formatting
        {
            get; set;
        }

        public string Format(object log)
        {
            return JsonConvert.SerializeObject(log, Formatting);
        }

        public string Format(JObject log)
        {
            return log.ToString(Formatting);
        }
    }
}
