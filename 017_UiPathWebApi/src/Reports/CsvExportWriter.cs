using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;

namespace UiPath.Application.Reports
{
    /// <summary>
    /// Writes DTOs as CSV (UTF-8): a header row of the public property names, then one row per DTO;
    /// a column mapped with For takes its value from the given function. Collections (an audit
    /// entry's entities) are no column.
    /// </summary>
    public class CsvExportWriter<TDto> : IExportWriter<TDto>
        where TDto : EntityDto<long>
    {
        private readonly PropertyInfo[] _properties = typeof(TDto).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0
                        && (p.PropertyType == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType))).ToArray();
        private readonly Dictionary<string, Func<TDto, object>> _mappings = new Dictionary<string, Func<TDto, object>>();
        private StreamWriter _writer;

        public Stream OutputStream { get; private set; }

        // Written before returning: the export builder calls these without awaiting them, and a
        // failed write then throws to it.
        public Task Initialize(Stream stream)
        {
            OutputStream = stream;
            _writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true);
            WriteRow(_properties.Select(p => p.Name));
            return Task.CompletedTask;
        }

        public Task Append(IEnumerable<TDto> data)
        {
            foreach (var dto in data)
                WriteRow(_properties.Select(p => Format(_mappings.TryGetValue(p.Name, out var map) ? map(dto) : p.GetValue(dto))));
            _writer.Flush();
            return Task.CompletedTask;
        }

        public IExportWriter<TDto> For(Expression<Func<TDto, object>> expression, Func<TDto, object> func)
        {
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            _mappings[((MemberExpression)body).Member.Name] = func;
            return this;
        }

        private void WriteRow(IEnumerable<string> values)
            => _writer.WriteLine(string.Join(",", values.Select(Escape)));

        private static string Format(object value)
            => value is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);

        private static string Escape(string value)
            => value == null ? string.Empty
                : value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }
}
