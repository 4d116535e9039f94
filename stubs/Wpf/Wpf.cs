// Stand-in for the WPF names the code compiles against (System.Windows.*); never created for real here except the Keyboard statics.
namespace System.Windows
{
    /// <summary>
    /// Bare WPF types that only store what is set on them. They do no layout, rendering, input or
    /// event routing.
    /// </summary>
    public class DependencyObject
    {
    }
    public sealed class DependencyProperty
    {
        public string Name { get; }
        public DependencyProperty(string name) { Name = name; }
    }
    public sealed class RoutedEvent
    {
        public string Name { get; }
        public RoutedEvent(string name) { Name = name; }
    }
    public class Visual : DependencyObject { }
    public class UIElement : Visual, Input.IInputElement
    {
        public DependencyObject Parent { get; set; }
        public static readonly RoutedEvent PreviewMouseDownEvent = new("PreviewMouseDown");
        public static readonly DependencyProperty SnapsToDevicePixelsProperty = new("SnapsToDevicePixels");
        public static readonly DependencyProperty FocusableProperty = new("Focusable");
        readonly List<(RoutedEvent, Delegate)> _handlers = new();
        public bool IsHitTestVisible { get; set; } = true;
        public Size DesiredSize { get; private set; }
        /// <summary>
        /// WPF measures the content; here the available size is simply stored as DesiredSize.
        /// </summary>
        public void Measure(Size availableSize) => DesiredSize = availableSize;
        public void UpdateLayout() => LayoutUpdated?.Invoke(this, EventArgs.Empty);
        public event EventHandler LayoutUpdated;
        /// <summary>
        /// Handlers are only kept in the list and are never called, and handledEventsToo is
        /// ignored. WPF invokes them as the event routes.
        /// </summary>
        public void AddHandler(RoutedEvent routedEvent, Delegate handler, bool handledEventsToo = false) => _handlers.Add((routedEvent, handler));
        public void RemoveHandler(RoutedEvent routedEvent, Delegate handler) => _handlers.Remove((routedEvent, handler));
    }
    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// WPF takes this from the last layout pass; here it is the set Width, or 0 while Width is
        /// NaN.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public Thickness Margin { get; set; }
    }
    public class FrameworkElementFactory
    {
        public Type Type { get; }
        public string Name { get; set; }
        public List<FrameworkElementFactory> Children { get; } = new();
        public Dictionary<DependencyProperty, object> Values { get; } = new();
        public FrameworkElementFactory(Type type) { Type = type; }
        public void SetValue(DependencyProperty dp, object value) => Values[dp] = value;
        public void AppendChild(FrameworkElementFactory child) => Children.Add(child);
    }
    public class Window : Controls.ContentControl
    {
        public WindowStartupLocation WindowStartupLocation { get; set; }
        public SizeToContent SizeToContent { get; set; }
        public event EventHandler SourceInitialized;
        protected virtual void OnSourceInitialized(EventArgs e) => SourceInitialized?.Invoke(this, e);
        public static Window GetWindow(DependencyObject dependencyObject)
        {
            for (var e = dependencyObject as FrameworkElement; e != null; e = e.Parent as FrameworkElement) if (e is Window w) return w;
            return null;
        }
    }
    public struct Thickness
    {
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
    }
    public struct CornerRadius
    {
        public double Radius { get; }
        public CornerRadius(double uniformRadius) { Radius = uniformRadius; }
    }
    public struct Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height) { Width = width; Height = height; }
    }
    public struct Point
    {
        public double X { get; set; }
        public double Y { get; set; }
    }
    public struct Rect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }
    public enum WindowStartupLocation { Manual, CenterScreen, CenterOwner }
    public enum SizeToContent { Manual, Width, Height, WidthAndHeight }
    public enum TextWrapping { WrapWithOverflow, NoWrap, Wrap }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
}
namespace System.Windows.Controls
{
    using System.Windows.Media;
    public class Control : FrameworkElement
    {
        public Brush Foreground { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public ControlTemplate Template { get; set; }
    }
    public class ContentControl : Control
    {
        public object Content { get; set; }
    }
    public class TextBox : Control
    {
        public Brush CaretBrush { get; set; }
        public Brush SelectionBrush { get; set; }
    }
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; }
    }
    public class Border : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = new("Background");
        public static readonly DependencyProperty BorderBrushProperty = new("BorderBrush");
        public static readonly DependencyProperty BorderThicknessProperty = new("BorderThickness");
        public static readonly DependencyProperty CornerRadiusProperty = new("CornerRadius");
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public UIElement Child { get; set; }
    }
    public class ScrollViewer : ContentControl
    {
        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = new("HorizontalScrollBarVisibility");
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = new("VerticalScrollBarVisibility");
    }
    public class ControlTemplate
    {
        public FrameworkElementFactory VisualTree { get; set; }
        public ControlTemplate(Type targetType) { }
    }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
}
namespace System.Windows.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        public UIElement PlacementTarget { get; set; }
        public PlacementMode Placement { get; set; }
        public bool AllowsTransparency { get; set; }
        public PopupAnimation PopupAnimation { get; set; }
        public UIElement Child { get; set; }
        public bool IsOpen { get; set; }
    }
    public enum PlacementMode { Absolute, Relative, Bottom, Center, Right, AbsolutePoint, RelativePoint, Mouse, MousePoint, Left, Top, Custom }
    public enum PopupAnimation { None, Fade, Slide, Scroll }
}
namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public static Color FromRgb(byte r, byte g, byte b) => FromArgb(255, r, g, b);
    }
    public abstract class Brush : DependencyObject { }
    public class SolidColorBrush : Brush
    {
        public Color Color { get; set; }
        public SolidColorBrush(Color color) { Color = color; }
    }
    public class VisualBrush : Brush
    {
        public Visual Visual { get; set; }
        public VisualBrush(Visual visual) { Visual = visual; }
    }
    public class Pen { }
    public abstract class DrawingContext : IDisposable
    {
        public abstract void DrawRectangle(Brush brush, Pen pen, Rect rectangle);
        public void Dispose() { }
    }
    public class DrawingVisual : Visual
    {
        class Context : DrawingContext { public override void DrawRectangle(Brush brush, Pen pen, Rect rectangle) { } }
        public DrawingContext RenderOpen() => new Context();
    }
    // Parses #AARRGGBB / #RRGGBB.
    public static class ColorConverter
    {
        public static object ConvertFromString(string value)
        {
            // Only hex is read. WPF takes "#F00" as opaque red, but here it becomes 0xF00 and is
            // read as ARGB 0, 0, 15, 0, which is transparent. A name such as Red makes
            // Convert.ToUInt32 throw FormatException.
            var h = (value ?? "").Trim().TrimStart('#');
            uint v = Convert.ToUInt32(h, 16);
            return h.Length == 6 ? Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v) : Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        }
    }
    public struct PixelFormat { }
    public static class PixelFormats
    {
        public static PixelFormat Pbgra32 => new PixelFormat();
    }
}
namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource { }
    public abstract class ImageSource : DependencyObject { }
    public class RenderTargetBitmap : BitmapSource
    {
        public RenderTargetBitmap(int pixelWidth, int pixelHeight, double dpiX, double dpiY, PixelFormat pixelFormat) { }
        /// <summary>
        /// This draws nothing, unlike WPF, which renders the visual into the bitmap.
        /// </summary>
        public void Render(Visual visual) { }
    }
    public abstract class BitmapFrame : BitmapSource
    {
        class Frame : BitmapFrame { }
        public static BitmapFrame Create(BitmapSource source) => new Frame();
    }
    public class PngBitmapEncoder
    {
        public IList<BitmapFrame> Frames { get; } = new List<BitmapFrame>();
        public void Save(System.IO.Stream stream) => throw new NotSupportedException("WPF rendering is not available in this stand-in");
    }
}
namespace System.Windows.Input
{
    public static class Keyboard
    {
        /// <summary>
        /// WPF's property is read-only and reports the keys held down. Here it stays None unless
        /// code sets it.
        /// </summary>
        public static ModifierKeys Modifiers { get; set; } = ModifierKeys.None;
        public static IInputElement FocusedElement { get; set; }
    }
    public interface IInputElement { }
    [Flags] public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8 }
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public class MouseButtonEventArgs : EventArgs
    {
        /// <summary>
        /// Always (0, 0), not the pointer position that WPF returns.
        /// </summary>
        public Point GetPosition(IInputElement relativeTo) => default;
    }
}
