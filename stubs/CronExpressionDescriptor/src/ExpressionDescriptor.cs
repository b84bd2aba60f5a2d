// Stand-in for CronExpressionDescriptor (ExpressionDescriptor.GetDescription): the Quartz cron
// expression a schedule runs on ("sec min hour day-of-month month day-of-week [year]") in English.
using System;
using System.Globalization;
using System.Linq;

namespace CronExpressionDescriptor
{
    public static class ExpressionDescriptor
    {
        private static readonly string[] Days = CultureInfo.InvariantCulture.DateTimeFormat.DayNames;
        private static readonly string[] Months = CultureInfo.InvariantCulture.DateTimeFormat.MonthNames;

        public static string GetDescription(string expression)
        {
            var parts = (expression ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 6 || parts.Length > 7)
                throw new FormatException($"Error: Expression has {parts.Length} parts. Exactly 6 or 7 parts are required.");
            var (sec, min, hour, dom, month, dow) = (parts[0], parts[1], parts[2], parts[3], parts[4], parts[5]);

            string time;
            if (IsNumber(sec) && IsNumber(min) && IsNumber(hour))
                time = "At " + Time(hour, min, sec == "0" ? null : sec);
            else
                time = string.Join(", ", new[] { Segment(sec, "second", "seconds past the minute"), Segment(min, "minute", "minutes past the hour"), Hours(hour) }
                    .Where(s => s != null));
            if (time.Length == 0)
                time = "every hour";

            var text = time;
            if (dom != "*" && dom != "?")
                text += dom == "L" ? ", on the last day of the month" : $", on day {dom} of the month";
            if (dow != "*" && dow != "?")
                text += ", " + List(dow, DayName, " through ");
            if (month != "*" && month != "?")
                text += ", only in " + List(month, MonthName, " through ");
            if (parts.Length == 7 && parts[6] != "*" && parts[6] != "?")
                text += ", only in " + parts[6];
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static bool IsNumber(string s) => int.TryParse(s, out _);

        private static string Time(string hour, string min, string sec)
        {
            var t = new DateTime(2000, 1, 1, int.Parse(hour), int.Parse(min), sec == null ? 0 : int.Parse(sec));
            return t.ToString(sec == null ? "hh:mm tt" : "hh:mm:ss tt", CultureInfo.InvariantCulture);
        }

        /// <summary>Seconds or minutes: null when every value of a finer field covers it ("0" under a "*").</summary>
        private static string Segment(string field, string unit, string past)
        {
            if (field == "*") return $"every {unit}";
            var step = Step(field);
            if (step != null) return $"every {step} {unit}s";
            if (field == "0") return null;
            return $"at {field} {past}";
        }

        private static string Hours(string field)
        {
            if (field == "*") return null;
            var step = Step(field);
            if (step != null) return $"every {step} hours";
            if (field.Contains("-")) { var r = field.Split('-'); return $"between {Time(r[0], "0", null)} and {Time(r[1], "59", null)}"; }
            return "at " + string.Join(" and ", field.Split(',').Select(h => Time(h, "0", null)));
        }

        private static string Step(string field)
        {
            var i = field.IndexOf('/');
            return i < 0 ? null : field.Substring(i + 1);
        }

        private static string List(string field, Func<string, string> name, string through)
            => string.Join(" and ", field.Split(',').Select(p => string.Join(through, p.Split('-').Select(name))));

        private static string DayName(string d)
        {
            if (int.TryParse(d.TrimEnd('L'), out var n)) return Days[(n - 1 + 7) % 7];
            return Days.First(x => x.StartsWith(d.Substring(0, 3), StringComparison.OrdinalIgnoreCase));
        }

        private static string MonthName(string m)
            => int.TryParse(m, out var n) ? Months[n - 1] : Months.First(x => x.StartsWith(m.Substring(0, 3), StringComparison.OrdinalIgnoreCase));
    }
}
