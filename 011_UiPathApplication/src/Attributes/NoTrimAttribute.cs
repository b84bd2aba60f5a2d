using System;

namespace UiPath.Application.Attributes
{
    /// <summary>
    /// When applied on validation data classes, it will stop the string model binder from trimming the value.
    /// </summary>
    public class NoTrimAttribute : Attribute
    {
    }
}
