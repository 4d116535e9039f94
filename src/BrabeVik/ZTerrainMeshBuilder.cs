/*
 * Turns a ZDemGrid into a Rhino terrain mesh and derives contour curves from such a mesh. Build
 * first refines the grid fourfold with bilinear Upsample. It then maps each valid sample from
 * earth coordinates into model space through the inverse of the earth anchor's model-to-earth
 * transform. Every cell whose four corners are valid becomes a quad. BuildContours slices a
 * finished mesh at regular heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    public static class ZTerrainMeshBuilder
    {
        private const int UpsampleFactor = 4;

        public static Mesh Build(ZDemGrid rawGrid, EarthAnchorPoint eap, UnitSystem modelUnits)
        {
            // With fewer than two samples in either direction there is no cell to form a face, and
            // Upsample needs at least one source cell.
            if (rawGrid.Cols < 2 || rawGrid.Rows < 2) return null;

            var grid = Upsample(rawGrid, UpsampleFactor);
            var xform = eap.GetModelToEarthTransform(modelUnits);
            // A non-invertible anchor transform yields null rather than a mesh.
            if (!xform.TryGetInverse(out var inv))
                return null;

            var mesh = new Mesh();
            // -1 marks skipped samples so that the face loop can leave out any cell touching them.
            var indexMap = new int[grid.Rows, grid.Cols];
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Cols; c++)
                    indexMap[r, c] = -1;

            bool NoData(double v) => Math.Abs(v - grid.NoDataValue) < 1e-6;

            for (int r = 0; r < grid.Rows; r++)
            {
                // Row 0 is the northern edge: with 5 rows, row 0 sits at YllCorner + 4 × CellSize
                // and the last row at YllCorner.
                double northing = grid.YllCorner + (grid.Rows - 1 - r) * grid.CellSize;
                for (int c = 0; c < grid.Cols; c++)
                {
                    double z = grid.Values[r * grid.Cols + c];
                    // Besides the no-data marker, any elevation beyond ±9000 is left out as a
                    // vertex.
                    if (NoData(z) || Math.Abs(z) > 9000) continue;

                    double easting = grid.XllCorner + c * grid.CellSize;
                    var earthPt = new Point3d(easting, northing, z);
                    var modelPt = inv * earthPt;
                    indexMap[r, c] = mesh.Vertices.Add(modelPt);
                }
            }

            for (int r = 0; r < grid.Rows - 1; r++)
            {
                for (int c = 0; c < grid.Cols - 1; c++)
                {
                    int i00 = indexMap[r, c], i01 = indexMap[r, c + 1];
                    int i10 = indexMap[r + 1, c], i11 = indexMap[r + 1, c + 1];
                    if (i00 < 0 || i01 < 0 || i10 < 0 || i11 < 0) continue;
                    // Rows run southward, so the order NW, SW, SE, NE runs counter-clockwise when
                    // seen from above in earth coordinates.
                    mesh.Faces.AddFace(i00, i10, i11, i01);
                }
            }

            if (mesh.Vertices.Count == 0 || mesh.Faces.Count == 0) return null;
            mesh.Normals.ComputeNormals();
            // Compact drops vertices that ended up in no face, such as isolated samples surrounded
            // by missing data.
            mesh.Compact();
            return mesh;
        }

        private static ZDemGrid Upsample(ZDemGrid src, int factor)
        {
            if (factor <= 1) return src;
            var dst = new ZDemGrid
            {
                Cols = (src.Cols - 1) * factor + 1,
                Rows = (src.Rows - 1) * factor + 1,
                XllCorner = src.XllCorner,
                YllCorner = src.YllCorner,
                CellSize = src.CellSize / factor,
                NoDataValue = src.NoDataValue,
                DataSetUsed = src.DataSetUsed,
            };
            dst.Values = new double[dst.Cols * dst.Rows];

            bool NoData(double v) => Math.Abs(v - src.NoDataValue) < 1e-6;
            double Src(int r, int c) => src.Values[r * src.Cols + c];

            for (int dr = 0; dr < dst.Rows; dr++)
            {
                double fr = (double)dr / factor;
                // Clamping to the second-last source row lets the final destination row
                // interpolate with tr = 1 on the last cell; for 3 source rows and dr = 8, fr = 2,
                // r0 = 1 and tr = 1.
                int r0 = (int)Math.Min(fr, src.Rows - 2);
                double tr = fr - r0;

                for (int dc = 0; dc < dst.Cols; dc++)
                {
                    double fc = (double)dc / factor;
                    int c0 = (int)Math.Min(fc, src.Cols - 2);
                    double tc = fc - c0;

                    double v00 = Src(r0, c0), v01 = Src(r0, c0 + 1);
                    double v10 = Src(r0 + 1, c0), v11 = Src(r0 + 1, c0 + 1);

                    double v;
                    // A missing value at any of the four surrounding source samples makes the
                    // interpolated sample missing too, so every destination sample inside a source
                    // cell that touches missing data is dropped.
                    if (NoData(v00) || NoData(v01) || NoData(v10) || NoData(v11))
                        v = src.NoDataValue;
                    else
                    {
                        double v0 = v00 + (v01 - v00) * tc;
                        double v1 = v10 + (v11 - v10) * tc;
                        v = v0 + (v1 - v0) * tr;
                    }
                    dst.Values[dr * dst.Cols + dc] = v;
                }
            }
            return dst;
        }

        public static List<Curve> BuildContours(Mesh terrainMesh, double intervalModelUnits, double tolerance)
        {
            var result = new List<Curve>();
            if (intervalModelUnits <= 0) return result;

            var bbox = terrainMesh.GetBoundingBox(true);
            // Snaps the first level down to a multiple of the interval, so a minimum height of
            // 12.3 with interval 5 starts at 10.
            double zStart = Math.Floor(bbox.Min.Z / intervalModelUnits) * intervalModelUnits;
            var curves = Mesh.CreateContourCurves(terrainMesh,
                new Point3d(0, 0, zStart), new Point3d(0, 0, bbox.Max.Z),
                intervalModelUnits, tolerance);
            // Null arrays and null entries from the contour call are dropped, so callers always
            // get a list, which is empty when nothing was found or the interval is not positive.
            if (curves == null) return result;
            foreach (var c in curves)
                if (c != null) result.Add(c);
            return result;
        }
    }
}
