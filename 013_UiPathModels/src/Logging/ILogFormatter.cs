/*
 * Turns a processed log object into its final string form.
 */
namespace UiPath.Models.Logging
{
    internal interface ILogFormatter
    {
        string Format(object log);
    }
}
