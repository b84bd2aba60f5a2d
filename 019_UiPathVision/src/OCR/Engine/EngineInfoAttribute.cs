/*
 * Attribute for fields that pairs a description, read through the DescriptionAttribute base, with
 * a ShowInWizard flag that defaults to false.
 */
using System;
using System.ComponentModel;

namespace UiPath.Vision.OCR.Engine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    sealed class EngineInfoAttribute : DescriptionAttribute
    {
        public EngineInfoAttribute(string description, bool showInWizard = false)
          : base(description)
        { ShowInWizard = showInWizard; }

        public bool ShowInWizard { get; set; }
    }
}
