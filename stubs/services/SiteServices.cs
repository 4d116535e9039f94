// Local replacement for the web services of zSiteContext: one HttpListener on 127.0.0.1 answering, under
// /<the service's host>/<its path>, what each service answers, from the small data set in the data folder.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrabeVik.Services;

/// <summary>
/// Stands in for several web services on one loopback HttpListener: the first path segment names
/// the imitated host and picks its handler, the rest of the path is passed on, an unknown host
/// gives 404 and a handler's exception gives 500. Start must run before any request, because
/// BaseUrl, which the TNM route passes on, stays null until then.
/// </summary>
public sealed class SiteServices : IDisposable
{
    readonly HttpListener _listener = new HttpListener();
    readonly Dictionary<string, Action<HttpListenerContext, string>> _routes;

    /// <summary>http://127.0.0.1:port, the value for BRABEVIK_SITE_SERVICES.</summary>
    public string BaseUrl { get; private set; }
    /// <summary>The data set's folder, the value for BRABEVIK_SITE_DATA (the Overture bucket lies in it).</summary>
    public string DataDir { get; }

    public SiteServices(string dataDir = null)
    {
        DataDir = Path.GetFullPath(dataDir ?? Path.Combine(AppContext.BaseDirectory, "site-data"));
        var dem = Dem.Load(Path.Combine(DataDir, "dem.asc"));
        var tnm = new Tnm(dem);
        var overpass = new Overpass(Path.Combine(DataDir, "osm.json"));
        var nominatim = new Nominatim(Path.Combine(DataDir, "places.json"));
        _routes = new Dictionary<string, Action<HttpListenerContext, string>>
        {
            ["portal.opentopography.org"] = (ctx, path) => OpenTopography.Answer(ctx, path, dem),
            ["tnmaccess.nationalmap.gov"] = (ctx, path) => tnm.Products(ctx, path, BaseUrl),
            [Tnm.TileHost] = tnm.Tile,
            ["overpass-api.de"] = overpass.Answer,
            ["nominatim.openstreetmap.org"] = nominatim.Answer,
            ["overturemaps-us-west-2.s3.amazonaws.com"] = (ctx, path) => OvertureListing.Answer(ctx, path, DataDir),
        };
    }

    /// <summary>Listens on the port given, or on a free one when it is 0.</summary>
    public SiteServices Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Loop);
        return this;
    }

    async Task Loop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url.AbsolutePath;
        int cut = path.IndexOf('/', 1);
        string host = cut < 0 ? path.Substring(1) : path.Substring(1, cut - 1);
        try
        {
            if (_routes.TryGetValue(host, out var route)) route(ctx, cut < 0 ? "/" : path.Substring(cut));
            else Send(ctx, 404, "text/plain", "No local service for " + host);
        }
        catch (Exception ex)
        {
            try { Send(ctx, 500, "text/plain", ex.Message); } catch { }
        }
    }

    internal static void Send(HttpListenerContext ctx, int status, string type, string text) =>
        Send(ctx, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(text));

    internal static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
    {
        var resp = ctx.Response;
        resp.StatusCode = status;
        resp.ContentType = type;
        resp.ContentLength64 = body.Length;
        if (ctx.Request.HttpMethod != "HEAD") resp.OutputStream.Write(body, 0, body.Length);
        resp.Close();
    }

    internal static double Num(string text) =>
        double.Parse(text ?? throw new ArgumentException("a number is missing"), System.Globalization.CultureInfo.InvariantCulture);

    public void Dispose()
    {
        try { _listener.Close(); } catch { }
    }
}
