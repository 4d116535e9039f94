// Stand-in for RhinoCommon (Rhino 8): type skeleton.
namespace Rhino
{
    public partial class RhinoDoc { }
    public static partial class RhinoApp { }
    public static partial class RhinoMath { }
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Microinches = 6, Mils = 7, Inches = 8, Feet = 9, Miles = 10, CustomUnits = 11, Angstroms = 12, Nanometers = 13, Decimeters = 14, Dekameters = 15, Hectometers = 16, Megameters = 17, Gigameters = 18, Yards = 19, PrinterPoints = 20, PrinterPicas = 21, NauticalMiles = 22, AstronomicalUnits = 23, LightYears = 24, Parsecs = 25, Unset = 255 }
    public partial class DocumentEventArgs : EventArgs { }
    public partial class DocumentOpenEventArgs : DocumentEventArgs { }
    public partial class DocumentSaveEventArgs : DocumentEventArgs { }
    public partial class PersistentSettings { }
}
namespace Rhino.Geometry
{
    public partial struct Point3d { }
    public partial struct Point3f { }
    public partial struct Point2d { }
    public partial struct Point2f { }
    public partial struct Vector3d { }
    public partial struct Vector3f { }
    public partial struct Vector2d { }
    public partial struct Plane { }
    public partial struct Transform { }
    public partial struct Line { }
    public partial struct Interval { }
    public partial struct BoundingBox { }
    public partial struct Box { }
    public partial struct Ray3d { }
    public partial struct Circle { }
    public partial struct Arc { }
    public partial struct MeshFace { }
    public partial class Polyline : List<Point3d> { }
    public abstract partial class GeometryBase { }
    public abstract partial class Curve : GeometryBase { }
    public partial class LineCurve : Curve { }
    public partial class PolylineCurve : Curve { }
    public partial class ArcCurve : Curve { }
    public partial class NurbsCurve : Curve { }
    public partial class PolyCurve : Curve { }
    public abstract partial class Surface : GeometryBase { }
    public partial class NurbsSurface : Surface { }
    public partial class PlaneSurface : Surface { }
    public partial class Extrusion : Surface { }
    public partial class Brep : GeometryBase { }
    public partial class BrepFace : Surface { }
    public partial class BrepEdge : Curve { }
    public partial class Mesh : GeometryBase { }
    public partial class MeshingParameters { }
    public partial class TextEntity : GeometryBase { }
    public partial class TextDot : GeometryBase { }
    public partial class Point : GeometryBase { }
    public partial class Hatch : GeometryBase { }
}
namespace Rhino.Geometry.Intersect { public static partial class Intersection { } }
namespace Rhino.Geometry.Collections { }
namespace Rhino.DocObjects
{
    public partial class RhinoObject { }
    public partial class InstanceObject : RhinoObject { }
    public partial class ObjectAttributes { }
    public partial class ObjRef { }
    public partial class DimensionStyle
    {
        public enum ArrowType { None = 0, UserBlock = 1, SolidTriangle = 2, Dot = 3, Tick = 4, ShortTriangle = 5, OpenArrow = 6, Rectangle = 7, LongTriangle = 8, LongerTriangle = 9 }
        public enum AngleDisplayFormat { DecimalDegrees = 0, DegMinSec = 1, Radians = 2, Grads = 3 }
    }
    public partial class Layer { }
    public partial class InstanceDefinition { }
    public partial class ViewportInfo { }
    public partial class EarthAnchorPoint { }
    public partial class ObjectEnumeratorSettings { }
    public partial class Font { }
    [Flags] public enum ObjectType : uint { None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, Annotation = 0x200, InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Grip = 0x4000, Detail = 0x8000, Hatch = 0x10000, MorphControl = 0x20000, SubD = 0x40000, BrepLoop = 0x80000, PolysrfFilter = 0x200000, EdgeFilter = 0x400000, PolyedgeFilter = 0x800000, MeshVertex = 0x01000000, MeshEdge = 0x02000000, MeshFace = 0x04000000, Cage = 0x08000000, Phantom = 0x10000000, ClipPlane = 0x20000000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public partial class RhinoObjectEventArgs : EventArgs { }
    public partial class RhinoReplaceObjectEventArgs : EventArgs { }
    public partial class RhinoObjectSelectionEventArgs : EventArgs { }
    public partial class RhinoDeselectAllObjectsEventArgs : EventArgs { }
    public partial class RhinoTransformObjectsEventArgs : EventArgs { }
    public partial class RhinoModifyObjectAttributesEventArgs : EventArgs { }
}
namespace Rhino.DocObjects.Tables { public partial class LayerTableEventArgs : EventArgs { } }
namespace Rhino.DocObjects.Custom { }
namespace Rhino.Display
{
    public partial class DisplayMaterial { }
    public abstract partial class DisplayConduit
    {
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PreDrawObject(DrawObjectEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }
    }
    public partial class DrawEventArgs : EventArgs { }
    public partial class CalculateBoundingBoxEventArgs : DrawEventArgs { }
    public partial class DrawObjectEventArgs : DrawEventArgs { }
    public partial class CullObjectEventArgs : DrawEventArgs { }
    public partial class RhinoViewport { }
    public partial class RhinoView { }
    public partial class ViewEventArgs : EventArgs { }
    public partial class DisplayPipeline { }
    public partial class DisplayModeDescription { }
    public partial class Text3d { }
    public enum PointStyle { Simple = 50, ControlPoint = 51, ActivePoint = 52, X = 53, RoundSimple = 54, RoundControlPoint = 55, RoundActivePoint = 56, Square = 57, Chevron = 58 }
}
namespace Rhino.Commands
{
    public abstract partial class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModalDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }
    public partial class CommandEventArgs : EventArgs { }
}
namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Color = 5, Undo = 6, Miss = 7, Point = 8, Point2d = 9, Line2d = 10, Rectangle2d = 11, Object = 12, String = 13, CustomMessage = 14, Timeout = 15, Circle = 16, Plane = 17, Cylinder = 18, Sphere = 19, Angle = 20, Distance = 21, Direction = 22, Frame = 23, ExitRhino = 0x0FFFFFFF }
}
namespace Rhino.Input.Custom
{
    public partial class GetBaseClass { }
    public partial class GetPoint : GetBaseClass { }
    public partial class GetObject : GetBaseClass { }
}
namespace Rhino.UI
{
    public abstract partial class MouseCallback
    {
        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseCallbackEventArgs e) { }
    }
    public partial class MouseCallbackEventArgs : EventArgs { }
    public static partial class RhinoEtoApp { }
    public static partial class EtoExtensions { }
    public static partial class ThemeSettings { }
    public static partial class Dialogs { }
}
namespace Rhino.UI.Controls { }
namespace Rhino.UI.Forms { }
namespace Rhino.UI.Gumball { }
namespace Rhino.PlugIns
{
    public abstract partial class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    }
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
}
namespace Rhino.Collections { public partial class ArchivableDictionary { } }
namespace Rhino.FileIO { public partial class File3dm { } }
namespace Rhino.Render { }
namespace Rhino.Runtime { }
