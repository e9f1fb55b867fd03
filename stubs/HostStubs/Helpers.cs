// Stand-in for the host CMS Elvavex (not available here): its site and label store and the helpers that
// the module calls. Labels live in memory for the running process, one set per site language.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elvavex.Sites
{
    public class Site
    {
        public string Language { get; set; }
    }

    public class Label
    {
        private static readonly ConcurrentDictionary<(string, string), Label> store = new();
        private readonly string language;
        private readonly string key;

        public Label(Site site, string key, string value)
        {
            language = site?.Language;
            this.key = key;
            Value = value;
        }

        public string Value { get; set; }

        public Label AsActualOrCreate() => store.GetOrAdd((language, key), this);
    }
}

namespace Elvavex.Helpers
{
    public static class LogHelper
    {
        public static void LogException<T>(Exception ex) => Console.Error.WriteLine($"{typeof(T).Name}: {ex}");
    }

    public static class JsonHelper
    {
        public static string ToJson(object value) => JsonSerializer.Serialize(value);
    }

    public static class StringExtensions
    {
        public static string FormatAsClassname(this string value) => Regex.Replace(value.ToLowerInvariant(), @"[^\p{L}\p{N}]+", "-");
    }

    public class CacheItem<T>
    {
        public T Value { get; private set; }
        public DateTime DateCached { get; set; }
        public double AgeMinutes => (DateTime.Now - DateCached).TotalMinutes;
        public SemaphoreSlim SemaphoreSlim { get; } = new(1, 1);

        public void SetCache(T value)
        {
            Value = value;
            DateCached = DateTime.Now;
        }
    }
}
