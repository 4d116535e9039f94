// Stand-in for the WPF names the code uses (System.Windows.*): type skeleton.
namespace System.Windows
{
    public partial class DependencyObject { }
    public partial class DependencyProperty { }
    public partial class RoutedEvent { }
    public partial class Visual : DependencyObject { }
    public partial class UIElement : Visual { }
    public partial class FrameworkElement : UIElement { }
    public partial class FrameworkElementFactory { }
    public partial class Window : Controls.ContentControl { }
    public partial struct Thickness { }
    public partial struct CornerRadius { }
    public partial struct Size { }
    public partial struct Rect { }
    public enum WindowStartupLocation { Manual, CenterScreen, CenterOwner }
    public enum SizeToContent { Manual, Width, Height, WidthAndHeight }
    public enum TextWrapping { WrapWithOverflow, NoWrap, Wrap }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
}
namespace System.Windows.Controls
{
    public partial class Control : FrameworkElement { }
    public partial class ContentControl : Control { }
    public partial class TextBox : Control { }
    public partial class TextBlock : FrameworkElement { }
    public partial class Border : FrameworkElement { }
    public partial class ScrollViewer : ContentControl { }
    public partial class ControlTemplate { }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
}
namespace System.Windows.Controls.Primitives
{
    public partial class Popup : FrameworkElement { }
    public enum PlacementMode { Absolute, Relative, Bottom, Center, Right, AbsolutePoint, RelativePoint, Mouse, MousePoint, Left, Top, Custom }
    public enum PopupAnimation { None, Fade, Slide, Scroll }
}
namespace System.Windows.Media
{
    public partial struct Color { }
    public partial class Brush { }
    public partial class SolidColorBrush : Brush { }
    public partial class VisualBrush : Brush { }
    public partial class DrawingVisual : Visual { }
    public partial class ColorConverter { }
    public static partial class PixelFormats { }
    public partial struct PixelFormat { }
}
namespace System.Windows.Media.Imaging
{
    public partial class BitmapSource { }
    public partial class RenderTargetBitmap : BitmapSource { }
    public partial class BitmapFrame : BitmapSource { }
    public partial class PngBitmapEncoder { }
}
namespace System.Windows.Input
{
    public static partial class Keyboard { }
    [Flags] public enum ModifierKeys { None = 0, Alt = 1, Control = 2, Shift = 4, Windows = 8 }
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);
    public partial class MouseButtonEventArgs : EventArgs { }
}
