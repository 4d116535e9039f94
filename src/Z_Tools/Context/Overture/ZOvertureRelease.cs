using System.Net.Http;
using System.Text.RegularExpressions;

namespace BrabeVik;

/// <summary>
/// Overture Maps publishes releases like 2026-07-22.0 (period 2026-07-22, release 0).
/// Embedding a hardcoded release makes this plugin go stale. This class
/// resolves the latest release from the public S3 bucket listing instead, caches it for
/// a few hours, and falls back to the embedded value if the listing can't be reached -
/// a stale-but-working query beats an up-to-date dialog error. Shared by the buildings
/// and land-use engines.
/// </summary>
public static class ZOvertureRelease
{
    /// <summary>
    /// With delimiter '/', the listing returns one common prefix per release folder.
    /// </summary>
    const string ListUrl = "https://overturemaps-us-west-2.s3.amazonaws.com/?list-type=2&prefix=release/&delimiter=/";

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Lets only one caller fetch the listing; the others wait and then read the cache.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    static string? _cached;
    static DateTime _cachedAt;

    public static async Task<string> LatestAsync(string fallback, CancellationToken ct = default)
    {
        // Lock-free fast path while the cached value is under six hours old.
        if (_cached != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromHours(6))
            return _cached;
        await Gate.WaitAsync(ct);
        try
        {
            // Checked again because another caller may have filled the cache while this one
            // waited.
            if (_cached != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromHours(6))
                return _cached;
            try
            {
                var xml = await Http.GetStringAsync(ZSiteServices.Url(ListUrl), ct);
                var latest = Pick(xml);
                // A listing with no matching prefix is not cached, so the next call tries again.
                if (latest != null)
                {
                    _cached = latest;
                    _cachedAt = DateTime.UtcNow;
                    return latest;
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* upstream unreachable -> fallback below */ }
            // The fallback is never cached, so every call made during an outage retries the
            // listing.
            return fallback;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// Parse a listing XML body and return the highest "YYYY-MM-DD.N" prefix, or null if
    /// none found. Public so the same logic is golden-testable.
    /// </summary>
    public static string? Pick(string listingXml)
    {
        // Ordinal order works because the periods are zero-padded yyyy-MM-dd. Num is compared as
        // an integer, so .10 sorts after .9.
        var candidates = Regex.Matches(listingXml, @"<Prefix>release/(\d{4}-\d{2}-\d{2})\.(\d+)/</Prefix>")
            .Select(m => (Period: m.Groups[1].Value, Num: int.Parse(m.Groups[2].Value)))
            .OrderBy(t => t.Period, StringComparer.Ordinal)
            .ThenBy(t => t.Num)
            .ToList();
        if (candidates.Count == 0)
            return null;
        var latest = candidates[^1];
        // Rebuilt from the parsed number, so a prefix ending ".01" comes back as ".1".
        return $"{latest.Period}.{latest.Num}";
    }
}
