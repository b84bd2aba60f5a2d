// Stand-in for CronExpressionDescriptor's ExpressionDescriptor: describes a Quartz cron expression
// (seconds minutes hours day-of-month month day-of-week [year]) in plain English.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CronExpressionDescriptor
{
    public static class ExpressionDescriptor
    {
        private static readonly string[] s_days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        private static readonly string[] s_months = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

        public static string GetDescription(string expression)
        {
            var parts = (expression ?? string.Empty).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 5)
            {
                parts = new[] { "0" }.Concat(parts).ToArray();
            }

            if (parts.Length < 6 || parts.Length > 7)
            {
                throw new FormatException($"Error: Expression has {parts.Length} parts. Exactly 5, 6, or 7 parts are allowed.");
            }

            string seconds = parts[0], minutes = parts[1], hours = parts[2], dayOfMonth = parts[3], month = parts[4], dayOfWeek = parts[5];
            var text = new List<string> { Time(seconds, minutes, hours) };
            if (dayOfMonth != "*" && dayOfMonth != "?")
            {
                text.Add(dayOfMonth.StartsWith("*/") ? $"every {dayOfMonth.Substring(2)} days" : dayOfMonth == "L" ? "on the last day of the month" : $"on day {dayOfMonth} of the month");
            }

            if (dayOfWeek != "*" && dayOfWeek != "?")
            {
                text.Add("only on " + List(dayOfWeek, s_days, 1));
            }

            if (month != "*" && month != "?")
            {
                text.Add("only in " + List(month, s_months, 1));
            }

            return string.Join(", ", text.Where(t => t.Length > 0));
        }

        private static string Time(string seconds, string minutes, string hours)
        {
            if (IsNumber(seconds) && IsNumber(minutes) && IsNumber(hours))
            {
                var time = new DateTime(2000, 1, 1, int.Parse(hours), int.Parse(minutes), int.Parse(seconds));
                return "At " + time.ToString(seconds == "0" ? "hh:mm tt" : "hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
            }

            var text = new List<string>();
            text.Add(Unit(seconds, "second"));
            text.Add(Unit(minutes, "minute"));
            text.Add(Unit(hours, "hour"));
            var described = text.Where(t => t.Length > 0).ToList();
            return described.Count == 0 ? "Every second" : string.Join(", ", described);
        }

        private static string Unit(string field, string unit)
        {
            if (field == "*")
            {
                return unit == "second" ? "Every second" : string.Empty;
            }

            if (field.StartsWith("*/") || field.StartsWith("0/"))
            {
                return $"Every {field.Substring(2)} {unit}s";
            }

            if (field.Contains("-"))
            {
                var range = field.Split('-');
                return $"{unit}s {range[0]} through {range[1]}";
            }

            return field == "0" && unit != "hour" ? string.Empty : $"at {unit} {field}";
        }

        private static string List(string field, string[] names, int first)
        {
            string Name(string value) => int.TryParse(value, out var n) && n - first >= 0 && n - first < names.Length ? names[n - first] : value;
            if (field.Contains("-"))
            {
                var range = field.Split('-');
                return $"{Name(range[0])} through {Name(range[1])}";
            }

            return string.Join(" and ", field.Split(',').Select(Name));
        }

        private static bool IsNumber(string field) => field.All(char.IsDigit) && field.Length > 0;
    }
}
