// Stand-in of the host's shared helpers (logging, threads, colours, collections, caches, IO, dates).
// The host writes its log to a file; this stand-in writes it to standard error. Not the host's code.
using System.Globalization;
using System.IO;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteInfo(string format, params object[] args) => Write("info", format, args);

        public static void WriteError(string format, params object[] args) => Write("error", format, args);

        public static void WriteError(string message, Exception exception) => Write("error", message + " " + Describe(exception), []);

        public static void WriteError(Exception exception) => Write("error", Describe(exception), []);

        private static string Describe(Exception e) =>
            $"{e.GetType().Name}: {e.Message}" + (e.InnerException == null ? "" : " ---> " + Describe(e.InnerException));

        private static void Write(string level, string format, object[] args) =>
            Console.Error.WriteLine($"[{level}] " + (args.Length == 0 ? format : string.Format(format, args)));
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class AppConstants
    {
        /// <summary>The folder under the data folder where earlier versions kept user files.</summary>
        public const string UserDataFolder = "UserData";
    }

    public static class ObservableExtensions
    {
        /// <summary>Subscribes an action whose failures are logged, so one bad notification does not end the subscription.</summary>
        public static IDisposable SafeSubscribe<T>(this IObservable<T> observable, Action<T> onNext) =>
            observable.Subscribe(new SafeObserver<T>(onNext));

        private class SafeObserver<T>(Action<T> onNext) : IObserver<T>
        {
            public void OnNext(T value)
            {
                try
                {
                    onNext(value);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }

            public void OnError(Exception error) => ApplicationLog.WriteError(error);

            public void OnCompleted()
            {
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    /// <summary>Colours as the host stores them: an int 0xRRGGBB, or 0xAARRGGBB for ARGB.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(byte r, byte g, byte b) => r << 16 | g << 8 | b;

        /// <summary>"#RRGGBB" or "#AARRGGBB" to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => ToArgb(color) & 0xFFFFFF;

        /// <summary>"#RRGGBB" (opaque) or "#AARRGGBB" to 0xAARRGGBB.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return hex.Length <= 6 ? unchecked((int)0xFF000000) | value : value;
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour taken from the text, the same for the same text in every run.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = 17;
            foreach (var c in text)
                hash = unchecked(hash * 31 + c);
            return hash & 0xFFFFFF;
        }
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static bool IsAnyOfIgnoringCase(this string value, IEnumerable<string> candidates) =>
            candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }

    public static class UriParserHelper
    {
        /// <summary>An absolute URI, or null when the text is not one.</summary>
        public static Uri TryParse(string text) => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class IOHelper
    {
        /// <summary>Runs the action again after a short wait while it fails with an IO error, at most five times in all.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset value) => value.ToString("o", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps values for a lifetime after they were set, and at most maxSize of them (the least
    /// recently used go first); a null maxSize sets no bound.
    /// </summary>
    public class LruCache<TKey, TValue>(int? maxSize, TimeSpan lifetime)
    {
        private readonly object sync = new();
        private readonly Dictionary<TKey, (TValue Value, DateTime SetAt)> entries = new();
        private readonly LinkedList<TKey> usage = new();

        public TValue this[TKey key]
        {
            set
            {
                lock (sync)
                {
                    entries[key] = (value, DateTime.UtcNow);
                    Touch(key);
                    if (maxSize is { } max && entries.Count > max)
                    {
                        entries.Remove(usage.Last!.Value);
                        usage.RemoveLast();
                    }
                }
            }
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (sync)
            {
                if (!entries.TryGetValue(key, out var entry))
                    return default;
                if (DateTime.UtcNow - entry.SetAt > lifetime)
                {
                    entries.Remove(key);
                    usage.Remove(key);
                    return default;
                }
                Touch(key);
                return entry.Value;
            }
        }

        private void Touch(TKey key)
        {
            usage.Remove(key);
            usage.AddFirst(key);
        }
    }
}
