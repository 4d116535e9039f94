/*
 * Plain data for one building: numeric id, latitude/longitude footprint ring, optional height in
 * meters, name.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace BrabeVik
{
    public sealed class ZOsmBuilding
    {
        public long OsmId;
        public List<(double Lat, double Lon)> Ring = new List<(double Lat, double Lon)>();
        public double? HeightMeters;
        public string Name;
    }
}
