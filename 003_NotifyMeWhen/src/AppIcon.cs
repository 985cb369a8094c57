/*
 * Loads the application icon from the assembly's embedded resource on first use and caches it;
 * callers get null, with a warning logged, when the resource is missing or cannot be read.
 */
using System.Drawing;
using System.Reflection;
using Serilog;

namespace NotifyMeWhen
{
    /// <summary>
    /// The application icon, loaded from the embedded resource baked into the exe.
    /// </summary>
    internal static class AppIcon
    {
        internal const string ResourceName = "NotifyMeWhen.notifymewhen.ico";
        /// <summary>
        /// Lazy runs Load only once, even across threads, and also caches a null result, so a
        /// failed load is not retried.
        /// </summary>
        private static readonly System.Lazy<Icon?> _icon = new(Load);

        public static Icon? Current => _icon.Value;

        private static Icon? Load()
        {
            try
            {
                using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream(ResourceName);
                if (stream == null)
                {
                    Log.Warning("App icon resource {ResourceName} not found", ResourceName);
                    return null;
                }
                return new Icon(stream);
            }
            catch (System.Exception ex)
            {
                Log.Warning(ex, "Could not load the app icon");
                return null;
            }
        }
    }
}
