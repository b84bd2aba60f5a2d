/*
 * Supplies key/value pairs that JsonLogProcessor merges into every log object.
 */
using System.Collections.Generic;

namespace UiPath.Models.Logging
{
    public interface IExtraInformationProvider
    {
        IDictionary<string, object> GetExtraInformation();
    }
}
