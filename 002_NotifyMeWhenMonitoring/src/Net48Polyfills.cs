#if NETFRAMEWORK
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace System.Text.RegularExpressions
{
    /// <summary>net48 has no regex source generator: the attribute keeps the pattern, and the
    /// partial method's body builds (once) the Regex that the attribute on its declaration names.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern) : this(pattern, RegexOptions.None) { }
        public GeneratedRegexAttribute(string pattern, RegexOptions options) : this(pattern, options, Timeout.Infinite) { }
        public GeneratedRegexAttribute(string pattern, RegexOptions options, int matchTimeoutMilliseconds)
        {
            Pattern = pattern;
            Options = options;
            MatchTimeoutMilliseconds = matchTimeoutMilliseconds;
        }

        public string Pattern { get; }
        public RegexOptions Options { get; }
        public int MatchTimeoutMilliseconds { get; }

        private static readonly ConcurrentDictionary<MethodInfo, Regex> Built = new();

        /// <summary>The Regex declared by the [GeneratedRegex] on <paramref name="method"/> of <paramref name="owner"/>.</summary>
        public static Regex For(Type owner, [CallerMemberName] string method = "")
        {
            var m = owner.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!;
            return Built.GetOrAdd(m, mi =>
            {
                var a = mi.GetCustomAttribute<GeneratedRegexAttribute>()!;
                var timeout = a.MatchTimeoutMilliseconds == Timeout.Infinite
                    ? Regex.InfiniteMatchTimeout
                    : TimeSpan.FromMilliseconds(a.MatchTimeoutMilliseconds);
                return new Regex(a.Pattern, a.Options, timeout);
            });
        }
    }
}

namespace System.Net.Mail
{
    /// <summary>net48 members that the shared code calls, filled once here (public, so the app uses them too).</summary>
    public static class MailAddressPolyfill
    {
        extension(MailAddress)
        {
            public static bool TryCreate(string? address, out MailAddress? result)
            {
                result = null;
                if (string.IsNullOrEmpty(address)) return false;
                try { result = new MailAddress(address); return true; }
                catch (FormatException) { return false; }
            }
        }
    }
}

namespace NotifyMeWhen.Monitoring
{
    using System.Text.RegularExpressions;

    public static partial class PingMonitorValidator
    {
        private static partial Regex HostPattern() => GeneratedRegexAttribute.For(typeof(PingMonitorValidator));
    }

    public static partial class StartStopWatchValidator
    {
        private static partial Regex ProcessNamePattern() => GeneratedRegexAttribute.For(typeof(StartStopWatchValidator));
    }
}
#endif
