using System;

namespace UiPath.Application.Attributes
{
    /// <summary>
    /// Masking the marked value in log
    /// </summary>
    public class LogMaskAttribute : Attribute
    {
    }
}
