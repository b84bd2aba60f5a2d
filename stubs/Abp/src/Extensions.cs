// Stand-in for ASP.NET Boilerplate (Abp.dll): the extension methods of Abp.Extensions,
// Abp.Collections.Extensions, Abp.Linq.Extensions, Abp.IO.Extensions and Abp.Threading.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Abp.Extensions
{
    public static class ObjectExtensions
    {
        public static T As<T>(this object obj) where T : class => (T)obj;

        public static T To<T>(this object obj) where T : struct
        {
            if (typeof(T) == typeof(Guid)) return (T)(object)Guid.Parse(obj.ToString());
            return (T)Convert.ChangeType(obj, typeof(T), CultureInfo.InvariantCulture);
        }

        public static bool IsIn<T>(this T item, params T[] list) => list.Contains(item);
    }

    public static class StringExtensions
    {
        public static bool IsNullOrEmpty(this string str) => string.IsNullOrEmpty(str);
        public static bool IsNullOrWhiteSpace(this string str) => string.IsNullOrWhiteSpace(str);

        public static string Left(this string str, int len)
        {
            if (str == null) throw new ArgumentNullException(nameof(str));
            if (str.Length < len) throw new ArgumentException("len argument can not be bigger than given string's length!");
            return str.Substring(0, len);
        }

        public static string Truncate(this string str, int maxLength)
        {
            if (str == null) return null;
            return str.Length <= maxLength ? str : str.Left(maxLength);
        }

        public static string TruncateWithPostfix(this string str, int maxLength) => TruncateWithPostfix(str, maxLength, "...");

        public static string TruncateWithPostfix(this string str, int maxLength, string postfix)
        {
            if (str == null) return null;
            if (str == string.Empty || maxLength == 0) return string.Empty;
            if (str.Length <= maxLength) return str;
            if (maxLength <= postfix.Length) return postfix.Left(maxLength);
            return str.Left(maxLength - postfix.Length) + postfix;
        }

        public static string[] Split(this string str, string separator) => str.Split(new[] { separator }, StringSplitOptions.None);
        public static string[] Split(this string str, string separator, StringSplitOptions options) => str.Split(new[] { separator }, options);

        public static T ToEnum<T>(this string value, bool ignoreCase = false) where T : struct => (T)Enum.Parse(typeof(T), value, ignoreCase);
    }

    public static class DateTimeExtensions
    {
        public static bool IsBetween(this DateTime dateTime, DateTime start, DateTime end) => dateTime >= start && dateTime <= end;
    }
}

namespace Abp.Collections.Extensions
{
    public static class CollectionExtensions
    {
        public static bool IsNullOrEmpty<T>(this ICollection<T> source) => source == null || source.Count <= 0;

        public static bool AddIfNotContains<T>(this ICollection<T> source, T item)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (source.Contains(item)) return false;
            source.Add(item);
            return true;
        }
    }

    public static class EnumerableExtensions
    {
        public static string JoinAsString<T>(this IEnumerable<T> source, string separator) => string.Join(separator, source);
        public static IEnumerable<T> WhereIf<T>(this IEnumerable<T> source, bool condition, Func<T, bool> predicate) => condition ? source.Where(predicate) : source;
    }

    public static class DictionaryExtensions
    {
        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            => dictionary.TryGetValue(key, out var obj) ? obj : default(TValue);

        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> factory)
        {
            if (dictionary.TryGetValue(key, out var obj)) return obj;
            return dictionary[key] = factory(key);
        }
    }
}

namespace Abp.Linq.Extensions
{
    public static class QueryableExtensions
    {
        public static IQueryable<T> PageBy<T>(this IQueryable<T> query, int skipCount, int maxResultCount) => query.Skip(skipCount).Take(maxResultCount);
        public static IQueryable<T> WhereIf<T>(this IQueryable<T> query, bool condition, Expression<Func<T, bool>> predicate) => condition ? query.Where(predicate) : query;
    }
}

namespace Abp.IO.Extensions
{
    public static class StreamExtensions
    {
        public static byte[] GetAllBytes(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}

namespace Abp.Threading
{
    public static class AsyncHelper
    {
        public static bool IsAsyncMethod(System.Reflection.MethodInfo method)
            => method.ReturnType == typeof(Task) || (method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>));

        /// <summary>Runs an async method to its end on a pool thread, so no context can dead-lock it.</summary>
        public static TResult RunSync<TResult>(Func<Task<TResult>> func) => Task.Run(func).GetAwaiter().GetResult();

        /// <summary>
        /// Both RunSync overloads run the delegate on a thread-pool thread and block the caller
        /// until it ends. ABP, unlike this stub, runs it in its own single-threaded async context
        /// on the calling thread.
        /// </summary>
        public static void RunSync(Func<Task> action) => Task.Run(action).GetAwaiter().GetResult();
    }
}
