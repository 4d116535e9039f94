// Replaces the Overpass API (overpass-api.de/api/interpreter): a POSTed query of the form
// node|way["key"] or ["key"="value"](south,west,north,east) is answered with the data set's elements (osm.json)
// of that type, with those tags, that lie in the box (a way: any of its points); ways keep their geometry
// only for "out geom".
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrabeVik.Services;

internal sealed class Overpass
{
    static readonly Regex Statement = new(@"(node|way)((?:\[""[^""]+""(?:=""[^""]*"")?\])+)\((-?[\d.]+),(-?[\d.]+),(-?[\d.]+),(-?[\d.]+)\)");
    static readonly Regex Filter = new(@"\[""([^""]+)""(?:=""([^""]*)"")?\]");
    readonly JsonArray _elements;

    public Overpass(string path) => _elements = JsonNode.Parse(File.ReadAllText(path))["elements"].AsArray();

    public void Answer(HttpListenerContext ctx, string path)
    {
        // Only a POST body is read; Overpass also takes data= in the query string of a GET.
        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
        string query = body.Split('&').Where(p => p.StartsWith("data=")).Select(p => WebUtility.UrlDecode(p.Substring(5))).FirstOrDefault() ?? "";
        // Only the first node or way statement with tag filters and a south,west,north,east box is
        // read, not full Overpass QL.
        var m = Statement.Match(query);
        if (path != "/api/interpreter" || !m.Success)
        {
            SiteServices.Send(ctx, 400, "text/plain", "Error: line 1: parse error: no statement this local Overpass answers.");
            return;
        }
        string type = m.Groups[1].Value;
        var filters = Filter.Matches(m.Groups[2].Value).Select(f => (Key: f.Groups[1].Value, Value: f.Groups[2].Success ? f.Groups[2].Value : null)).ToList();
        double s = SiteServices.Num(m.Groups[3].Value), w = SiteServices.Num(m.Groups[4].Value), n = SiteServices.Num(m.Groups[5].Value), e = SiteServices.Num(m.Groups[6].Value);
        bool In(JsonNode p) => (double)p["lat"] >= s && (double)p["lat"] <= n && (double)p["lon"] >= w && (double)p["lon"] <= e;
        bool geom = query.Contains("out geom");

        var found = new JsonArray();
        foreach (var el in _elements)
        {
            var tags = el["tags"]?.AsObject();
            if ((string)el["type"] != type || tags == null) continue;
            if (!filters.All(f => tags.TryGetPropertyValue(f.Key, out var v) && (f.Value == null || (string)v == f.Value))) continue;
            if (!(type == "node" ? In(el) : el["geometry"].AsArray().Any(In))) continue;
            var copy = el.DeepClone().AsObject();
            if (type == "way" && !geom) copy.Remove("geometry");
            found.Add(copy);
        }
        var answer = new JsonObject { ["version"] = 0.6, ["generator"] = "BrabeVik local services", ["elements"] = found };
        SiteServices.Send(ctx, 200, "application/json", answer.ToJsonString());
    }
}
