using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Input;

namespace BrabeVik
{
    /// <summary>
    /// Pulls building footprints (and their heights, where tagged) from
    /// OpenStreetMap's Overpass API for a given bounding box.
    ///
    /// The selected area is split into sub-tiles of at most TileMeters so each
    /// `way[building]+geom` query fails on its own instead of one large area
    /// timing out as a unit. OSM buildings can appear in more than one tile
    /// (a footprint straddling a tile seam), so results are merged and
    /// de-duplicated by OSM way id.
    /// </summary>
    public static class ZOsmBuildingsClient
    {
        const string Endpoint = "https://overpass-api.de/api/interpreter";
        const double MinBoxMeters = 50.0;
        const double TileMeters = 600.0;
        const int TileDelayMs = 250;

        /// <summary>Meters per storey, used only when a building has no explicit height= tag.</summary>
        public const double AssumedLevelHeight = 3.2;

        /// <summary>
        /// One client is shared by all calls.
        /// </summary>
        static readonly System.Net.Http.HttpClient Http = BuildHttpClient();

        static System.Net.Http.HttpClient BuildHttpClient()
        {
            var c = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(90) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("BrabeVik-zSiteContext/0.1 (+https://tools.sample.example/)");
            return c;
        }

        public static async System.Threading.Tasks.Task<List<ZOsmBuilding>> FetchAsync(
            double west, double south, double east, double north,
            Action<int, int> onProgress = null,
            CancellationToken ct = default)
        {
            // Width is measured along the south edge and height along the west edge.
            var widthM = ZOpenTopographyClient.HaversineMetersPublic(south, west, south, east);
            var heightM = ZOpenTopographyClient.HaversineMetersPublic(south, west, north, west);
            // Both sides must reach MinBoxMeters; one narrow side is enough to reject the box.
            if (widthM < MinBoxMeters || heightM < MinBoxMeters)
                throw new InvalidOperationException(
                    $"Selected area is too small ({widthM:F0}m x {heightM:F0}m) for a building query.");

            var tiles = BuildTiles(west, south, east, north, widthM, heightM);
            var byId = new Dictionary<long, ZOsmBuilding>();
            var nextAnonId = -1;
            string lastError = null;
            var succeeded = 0;

            for (int i = 0; i < tiles.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var (tw, ts, te, tn) = tiles[i];
                // A failing tile only records its message and the loop moves on; cancellation is
                // rethrown so it still stops the whole fetch.
                try
                {
                    foreach (var b in await FetchOneTileAsync(tw, ts, te, tn, ct))
                    {
                        // A way without an id (OsmId 0) gets its own negative key counting down
                        // from -1, so untagged-id footprints are never merged with each other.
                        long key = b.OsmId == 0 ? nextAnonId-- : b.OsmId;
                        byId[key] = b;  // overwrite-by-id = dedupe across overlapping tiles
                    }
                    succeeded++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { lastError = ex.Message; }

                onProgress?.Invoke(i + 1, tiles.Count);
                // The pause is between tiles only, not after the last, and it also honours
                // cancellation.
                if (i < tiles.Count - 1) await System.Threading.Tasks.Task.Delay(TileDelayMs, ct);
            }

            // The call throws only when every tile failed. With partial success, the buildings
            // gathered so far are returned and the other errors are dropped.
            if (succeeded == 0 && tiles.Count > 0)
                throw new InvalidOperationException($"All {tiles.Count} tile queries failed. Last error: {lastError}");

            return new List<ZOsmBuilding>(byId.Values);
        }

        static List<(double West, double South, double East, double North)> BuildTiles(
            double west, double south, double east, double north, double widthM, double heightM)
        {
            var tiles = new List<(double, double, double, double)>();
            // A box within TileMeters on both sides is queried as one tile.
            if (widthM <= TileMeters && heightM <= TileMeters)
            {
                tiles.Add((west, south, east, north));
                return tiles;
            }

            // Example: a 1500 m x 700 m box gives cols = ceil(2.5) = 3 and rows = ceil(1.17) = 2,
            // so six tiles of about 500 m x 350 m. The split is even in degrees, so neighbouring
            // tiles share exact edges.
            int cols = Math.Max(1, (int)Math.Ceiling(widthM / TileMeters));
            int rows = Math.Max(1, (int)Math.Ceiling(heightM / TileMeters));
            double dLon = (east - west) / cols;
            double dLat = (north - south) / rows;
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    tiles.Add((west + c * dLon, south + r * dLat, west + (c + 1) * dLon, south + (r + 1) * dLat));
            return tiles;
        }

        static async System.Threading.Tasks.Task<List<ZOsmBuilding>> FetchOneTileAsync(
            double west, double south, double east, double north,
            CancellationToken ct)
        {
            // The bounding box order here is south, west, north, east. Invariant culture keeps '.'
            // as the decimal separator in any locale. The 60 s server timeout is below the
            // client's 90 s timeout.
            var query =
                $"[out:json][timeout:60];" +
                $"(way[\"building\"]({south.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{west.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{north.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                $"{east.ToString(System.Globalization.CultureInfo.InvariantCulture)});" +
                $");out geom;";

            // The query is sent as the form field "data".
            using var content = new System.Net.Http.FormUrlEncodedContent(new[]
            {
                new System.Collections.Generic.KeyValuePair<string, string>("data", query)
            });

            using var resp = await Http.PostAsync(ZSiteServices.Url(Endpoint), content, ct);
            // The body is read before the status check so a failure message can quote it.
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
                    throw new InvalidOperationException("Overpass tile query timed out (this sub-area alone has too many buildings to process in time).");
                throw new InvalidOperationException($"Overpass query failed: HTTP {(int)resp.StatusCode} — {Truncate(body, 200)}");
            }
            return ParseElements(body);
        }

        static List<ZOsmBuilding> ParseElements(string json)
        {
            var results = new List<ZOsmBuilding>();
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A response without "elements" yields an empty list, not an error.
            if (!doc.RootElement.TryGetProperty("elements", out var elements)) return results;

            foreach (var el in elements.EnumerateArray())
            {
                // Only ways that carry inline geometry are kept.
                if (!el.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "way") continue;
                if (!el.TryGetProperty("geometry", out var geom)) continue;

                var b = new ZOsmBuilding();
                // A missing id leaves OsmId at 0, which the fetch treats as anonymous.
                if (el.TryGetProperty("id", out var idEl)) b.OsmId = idEl.GetInt64();

                foreach (var node in geom.EnumerateArray())
                {
                    if (!node.TryGetProperty("lat", out var latEl) || !node.TryGetProperty("lon", out var lonEl)) continue;
                    b.Ring.Add((latEl.GetDouble(), lonEl.GetDouble()));
                }
                // Nodes lacking lat or lon are skipped, so the count is of usable points only.
                if (b.Ring.Count < 3) continue;  // too few points for a footprint

                if (el.TryGetProperty("tags", out var tags))
                {
                    b.HeightMeters = ParseHeight(tags);
                    if (tags.TryGetProperty("name", out var nameEl)) b.Name = nameEl.GetString();
                }
                results.Add(b);
            }
            return results;
        }

        /// <summary>
        /// Numeric tags only: prefer an explicit `height` in meters, else derive
        /// from `building:levels` (count of storeys) × <see cref="AssumedLevelHeight"/>.
        /// </summary>
        static double? ParseHeight(System.Text.Json.JsonElement tags)
        {
            if (tags.TryGetProperty("height", out var h))
            {
                // Tag can be "30.5" or "30.5 m" — take the part before the first space.
                var s = (h.GetString() ?? "").Trim();
                // "30.5 m" becomes "30.5". A value that still fails to parse, or is not positive,
                // falls through to building:levels.
                int i = s.IndexOf(' ');
                if (i > 0) s = s.Substring(0, i);
                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var hm) && hm > 0)
                    return hm;
            }
            if (tags.TryGetProperty("building:levels", out var lv))
            {
                if (double.TryParse(lv.GetString() ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var levels) && levels > 0)
                    return levels * AssumedLevelHeight;
            }
            return null;
        }

        static string Truncate(string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";
    }

    /// <summary>
    /// Converts <see cref="ZOsmBuilding"/> footprints into Rhino geometry: each
    /// footprint is mapped into model space, placed at one ground height (the
    /// terrain under its centroid when a terrain mesh is given, otherwise 0),
    /// and closed into a polyline profile. Profiles are extruded straight up by
    /// the building's height, or by <see cref="DefaultHeightFeet"/> for untagged
    /// footprints when requested; extrusions are capped where possible, and
    /// kept open when capping fails.
    /// </summary>
    public static class ZOsmBuildingMeshBuilder
    {
        /// <summary>
        /// Fallback extrusion height, in feet, used only for footprints OSM didn't
        /// tag a height / building:levels on, when extrusion of those is requested.
        /// </summary>
        public const double DefaultHeightFeet = 20.0;

        public readonly struct Result
        {
            public readonly List<Curve> HasHeightProfiles;
            public readonly List<Brep> HasHeightExtrusions;

            /// <summary>Footprints with no height tag.</summary>
            public readonly List<Curve> NoHeightProfiles;
            public readonly List<Brep> NoHeightExtrusions;

            public Result(List<Curve> hasHeightProfiles, List<Brep> hasHeightExtrusions,
                          List<Curve> noHeightProfiles, List<Brep> noHeightExtrusions)
            {
                HasHeightProfiles = hasHeightProfiles; HasHeightExtrusions = hasHeightExtrusions;
                NoHeightProfiles = noHeightProfiles; NoHeightExtrusions = noHeightExtrusions;
            }
        }

        /// <summary>
        /// Builds profiles/extrusions in model space, using the inverse of the
        /// earth anchor point's model-to-earth transform.
        /// </summary>
        public static Result Build(
            List<ZOsmBuilding> buildings, EarthAnchorPoint eap, UnitSystem modelUnits, double tolerance,
            Mesh terrainMesh = null, bool extrudeNoHeightToDefault = true)
        {
            var hasProfiles = new List<Curve>();
            var hasExtrusions = new List<Brep>();
            var noProfiles = new List<Curve>();
            var noExtrusions = new List<Brep>();

            var modelToEarth = eap.GetModelToEarthTransform(modelUnits);
            // If the earth-to-model transform cannot be inverted, every list comes back empty.
            if (!modelToEarth.TryGetInverse(out var earthToModel))
                return new Result(hasProfiles, hasExtrusions, noProfiles, noExtrusions);

            double modelPerMeter = RhinoMath.UnitScale(UnitSystem.Meters, modelUnits);
            // Example: with model units in meters, 20 ft becomes 6.096.
            double extrusionZ = DefaultHeightFeet * RhinoMath.UnitScale(UnitSystem.Feet, modelUnits);
            double terrainMaxZ = terrainMesh != null
                ? terrainMesh.GetBoundingBox(accurate: true).Max.Z
                : 0.0;

            foreach (var building in buildings)
            {
                // Profile points keep their X/Y position; Z is set to the terrain
                // height under the footprint's centroid when a terrain mesh was
                // supplied, otherwise to 0.
                var points = new List<Point3d>(building.Ring.Count);
                foreach (var (lat, lon) in building.Ring)
                {
                    // X=lon, Y=lat, Z=0 in earth coordinates, then into model space.
                    var earthPt = new Point3d(lon, lat, 0);
                    points.Add(earthToModel * earthPt);
                }
                if (points.Count < 3) continue;

                double groundZ = 0.0;
                if (terrainMesh != null)
                {
                    double cx = 0, cy = 0;
                    foreach (var p in points) { cx += p.X; cy += p.Y; }
                    cx /= points.Count; cy /= points.Count;
                    // The ray starts one unit above the highest terrain point, so it begins above
                    // any surface under the centroid.
                    var probe = new Point3d(cx, cy, terrainMaxZ + 1.0);
                    var hit = Rhino.Geometry.Intersect.Intersection.MeshRay(terrainMesh, new Ray3d(probe, -Vector3d.ZAxis));
                    // When the ray misses the terrain, the footprint sits at Z 0.
                    groundZ = hit >= 0 ? (probe + (-Vector3d.ZAxis) * hit).Z : 0.0;
                }

                // All points share one Z, so the profile is planar, which extrusion and capping
                // rely on.
                for (int i = 0; i < points.Count; i++)
                    points[i] = new Point3d(points[i].X, points[i].Y, groundZ);

                // OSM rings usually repeat the first point at the end; close the ring when they don't.
                if (points[0].DistanceTo(points[points.Count - 1]) > 1e-6)
                    points.Add(points[0]);

                var poly = new Polyline(points);
                // Three distinct corners plus the repeated first point make the 4-point minimum.
                if (!poly.IsClosed || poly.Count < 4) continue;  // a closed ring needs at least 4 points

                var profile = poly.ToPolylineCurve();
                bool hasHeight = building.HeightMeters.HasValue && building.HeightMeters.Value > 0;

                // Untagged footprints still get a profile — and, when
                // `extrudeNoHeightToDefault` is set, are also extruded at
                // `DefaultHeightFeet` like the rest.
                (hasHeight ? hasProfiles : noProfiles).Add(profile);

                // Untagged footprints without the default-height option get a profile but no
                // extrusion.
                if (!hasHeight && !extrudeNoHeightToDefault) continue;

                double extrusionLengthModelUnits = hasHeight
                    ? building.HeightMeters.Value * modelPerMeter
                    : extrusionZ;
                var extList = hasHeight ? hasExtrusions : noExtrusions;

                var ext = Surface.CreateExtrusion(profile, new Vector3d(0, 0, extrusionLengthModelUnits));
                var brep = ext?.ToBrep();
                if (brep == null) continue;

                // When capping returns null, the open extrusion is kept instead.
                var capped = brep.CapPlanarHoles(tolerance);
                extList.Add(capped ?? brep);
            }

            return new Result(hasProfiles, hasExtrusions, noProfiles, noExtrusions);
        }
    }
}
