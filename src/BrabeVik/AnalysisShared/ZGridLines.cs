/*
 * Returns a mesh's topology edge lines, caching one array per Mesh instance in a
 * ConditionalWeakTable, so repeat calls skip the rebuild and all callers share that array.
 */
using System.Runtime.CompilerServices;
using Rhino.Geometry;

namespace BrabeVik;

public static class ZGridLines
{
    private static readonly ConditionalWeakTable<Mesh, Line[]> Cache = new();

    public static Line[] Of(Mesh m)
    {
        if (Cache.TryGetValue(m, out var cached))
            return cached;
        var topo = m.TopologyEdges;
        var result = new Line[topo.Count];
        for (int i = 0; i < result.Length; i++) result[i] = topo.EdgeLine(i);
        Cache.Add(m, result);
        return result;
    }
}
