/*
 * Keeps one shared display conduit holding (id, color) pairs for a single document, adding to its
 * list on each call. A call for another document drops the old conduit first, and closing any
 * document drops it too.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Runtime;

namespace BrabeVik;

internal static class TerrainPersistentThick
{
    private static ContourThickConduit _persist;
    private static bool _hooked;

    public static void Add(RhinoDoc doc, IEnumerable<(Guid id, Color color)> items)
    {
        // A conduit belongs to one document, so items from an earlier document are disabled and
        // discarded rather than mixed in.
        if (_persist != null && _persist.Doc != doc) Clear();
        if (_persist == null) _persist = new ContourThickConduit { Doc = doc, Enabled = true };
        _persist.GuidLines.AddRange(items.Where(x => x.id != Guid.Empty));
        if (!_hooked)
        {
            // Registered once per process; without the flag every Add would stack another handler.
            RhinoDoc.CloseDocument += (_, _) => Clear();
            _hooked = true;
        }
        doc.Views.Redraw();
    }

    internal static int Count => _persist?.GuidLines.Count ?? 0;
    private static void Clear()
    {
        if (_persist != null) { _persist.Enabled = false; _persist = null; }
    }
}
