using System;

namespace UiPath.Application.Reports
{
    /// <summary>
    /// Marks a DTO property as a report column: its header (the property's name when none) and
    /// its place among the columns.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ReportableAttribute : Attribute
    {
        public string Name { get; set; }

        public int Index { get; set; }
    }
}
