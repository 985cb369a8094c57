using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NotifyMeWhen.Watches;

/// <summary>Shared formatting for the security watch types' preview lines.</summary>
internal static class SecurityLines
{
    /// <summary>List names individually (capped) or as a plain count, per the watch's option. Names are clipped.</summary>
    public static List<string> Names(IReadOnlyList<string> names, bool show, string countText)
    {
        if (!show) return new List<string> { countText };
        // At most ten names are listed, each clipped to 160 characters.
        return WatchText.Capped(names.Select(n => WatchText.Clip(n, 160)).ToList(), 10).ToList();
    }

    /// <summary>Stable short hash of a text: the first 32 hex digits of its SHA-256.</summary>
    public static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32];

    /// <summary>
    /// Only exactly 1 takes the singular; 0 and negatives take the plural.
    /// </summary>
    public static string Plural(int n, string singular, string plural) => n == 1 ? $"{n} {singular}" : $"{n} {plural}";
}
