namespace BrabeVik;

/// <summary>
/// Where zSiteContext's clients reach the outside services. Every address they name goes through <see cref="Url"/>.
/// With BRABEVIK_SITE_SERVICES set to a base address (such as the local services, http://127.0.0.1:port),
/// "https://host/path?query" is asked of "base/host/path?query"; with BRABEVIK_SITE_DATA set to a folder,
/// "s3://bucket/path" is read from "folder/bucket/path". Unset, the address stays as written.
/// </summary>
public static class ZSiteServices
{
    public static string Url(string address)
    {
        int i = address.IndexOf("://", StringComparison.Ordinal);
        string key = address.StartsWith("s3://", StringComparison.Ordinal) ? "BRABEVIK_SITE_DATA" : "BRABEVIK_SITE_SERVICES";
        string to = ZTestHooks.Get(key);
        return string.IsNullOrEmpty(to) || i < 0 ? address : to.TrimEnd('/', '\\') + "/" + address.Substring(i + 3);
    }
}
