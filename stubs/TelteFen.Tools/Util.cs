// Stand-in for the maker's TelteFen.Tools library (not served by any registry): Util, with only the
// members the project calls.
using System.Reflection;

namespace TelteFen.Tools
{
    public enum VersionType
    {
        MajorMinor,
        MajorMinorBuild,
        Full,
    }

    public static partial class Util
    {
        /// <summary>The running program's version ("1.2.3.4" in full, or its first parts).</summary>
        public static string GetAppVersionNumber(VersionType type = VersionType.Full)
        {
            var v = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version ?? new Version(0, 0, 0, 0);
            return type switch
            {
                VersionType.MajorMinor => v.ToString(2),
                VersionType.MajorMinorBuild => v.ToString(3),
                _ => v.ToString(4),
            };
        }
    }
}
