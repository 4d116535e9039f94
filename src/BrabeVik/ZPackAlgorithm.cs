using Rhino.Geometry;

namespace BrabeVik;

/// <summary>
/// Packing strategy, in the order of the dialog's "Algorithm" segment.
/// </summary>
public enum ZPackAlgorithm
{
    Skyline = 0,
    MaxRects = 1,
}

/// <summary>
/// An item packed by <see cref="ZPackAlgorithms"/>: its plan footprint and size, moved by <see cref="Place"/>.
/// </summary>
public interface IPackItem
{
    double Width { get; }
    double Height { get; }
    BoundingBox Footprint { get; }
    void Place(Transform place);
}
