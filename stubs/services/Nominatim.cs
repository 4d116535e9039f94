// Replaces Nominatim's search (nominatim.openstreetmap.org/search?format=jsonv2&limit=&q=): the data set's places
// (places.json) whose display name holds every word of q, at most limit of them.
using System.Net;
using System.Text.Json.Nodes;

namespace BrabeVik.Services;

internal sealed class Nominatim
{
    readonly JsonArray _places;

    public Nominatim(string path) => _places = JsonNode.Parse(File.ReadAllText(path)).AsArray();

    public void Answer(HttpListenerContext ctx, string path)
    {
        var q = ctx.Request.QueryString;
        if (path != "/search" || string.IsNullOrWhiteSpace(q["q"]))
        {
            SiteServices.Send(ctx, 400, "application/json", "{\"error\":\"Nothing to search.\"}");
            return;
        }
        var words = q["q"].ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        int limit = int.TryParse(q["limit"], out int l) ? l : 10;
        var found = new JsonArray(_places.Where(p => words.All(((string)p["display_name"]).ToLowerInvariant().Contains))
            .Take(limit).Select(p => p.DeepClone()).ToArray());
        SiteServices.Send(ctx, 200, "application/json", found.ToJsonString());
    }
}
