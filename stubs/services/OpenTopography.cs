// Replaces OpenTopography's DEM API (portal.opentopography.org/API/globaldem and /API/usgsdem): the data set's
// grid cropped to south/north/west/east, as an ESRI ASCII grid (outputFormat=AAIGrid).
using System.Net;

namespace BrabeVik.Services;

internal static class OpenTopography
{
    public static void Answer(HttpListenerContext ctx, string path, Dem dem)
    {
        var q = ctx.Request.QueryString;
        if (path != "/API/globaldem" && path != "/API/usgsdem")
        {
            SiteServices.Send(ctx, 404, "text/plain", "Not found: " + path);
            return;
        }
        // Only AAIGrid is served and no API_Key is checked; OpenTopography also offers GTiff and
        // requires a key.
        if (q["outputFormat"] != "AAIGrid" || string.IsNullOrEmpty(q["demtype"]))
        {
            SiteServices.Send(ctx, 400, "application/xml", "<error>Invalid outputFormat or demtype.</error>");
            return;
        }
        string grid = dem.Crop(SiteServices.Num(q["west"]), SiteServices.Num(q["south"]), SiteServices.Num(q["east"]), SiteServices.Num(q["north"]));
        if (grid == null) SiteServices.Send(ctx, 204, "text/plain", "");
        else SiteServices.Send(ctx, 200, "text/plain", grid);
    }
}
