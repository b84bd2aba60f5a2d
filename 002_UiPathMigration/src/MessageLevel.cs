/*
 * Message severity levels; Verbose is declared last, so it has value 3.
 */
namespace UiPath.Migration
{
    public enum MessageLevel
    {
        Info,
        Warning,
        Error,
        Verbose
    }
}
