// Stand-in for Eto.Forms / Eto.Drawing: type skeleton.
namespace Eto.Drawing
{
    public partial struct Color { }
    public partial struct RectangleF { }
    public partial struct Rectangle { }
    public partial struct PointF { }
    public partial struct Point { }
    public partial struct Size { }
    public partial struct SizeF { }
    public partial struct Padding { }
    public partial class Graphics : IDisposable { public void Dispose() { } }
    public partial class GraphicsPath { }
    public partial class Image { }
    public partial class Bitmap : Image { }
    public partial class Font { }
    public static partial class Colors { }
    public static partial class SystemFonts { }
}
namespace Eto.Forms
{
    public partial class Widget { }
    public partial class Control : Widget
    {
        protected virtual void OnMouseDown(MouseEventArgs e) { }
        protected virtual void OnMouseUp(MouseEventArgs e) { }
        protected virtual void OnMouseMove(MouseEventArgs e) { }
        protected virtual void OnMouseDoubleClick(MouseEventArgs e) { }
        protected virtual void OnMouseEnter(MouseEventArgs e) { }
        protected virtual void OnMouseLeave(MouseEventArgs e) { }
        protected virtual void OnMouseWheel(MouseEventArgs e) { }
        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnKeyUp(KeyEventArgs e) { }
        protected virtual void OnSizeChanged(EventArgs e) { }
        protected virtual void OnLoadComplete(EventArgs e) { }
        protected virtual void OnShown(EventArgs e) { }
    }
    public partial class Container : Control { }
    public partial class Panel : Container { }
    public partial class Window : Panel
    {
        protected virtual void OnClosed(EventArgs e) { }
        protected virtual void OnClosing(System.ComponentModel.CancelEventArgs e) { }
    }
    public partial class Form : Window { }
    public partial class Dialog : Window { }
    public partial class Dialog<T> : Dialog { }
    public partial class Layout : Container { }
    public partial class TableLayout : Layout { }
    public partial class StackLayout : Layout { }
    public partial class DynamicLayout : Layout { }
    public partial class StackLayoutItem { }
    public partial class TableRow { }
    public partial class TableCell { }
    public partial class Scrollable : Panel { }
    public partial class GroupBox : Panel { }
    public partial class Drawable : Panel
    {
        protected virtual void OnPaint(PaintEventArgs e) { }
    }
    public partial class TextControl : Control { }
    public partial class Label : TextControl { }
    public partial class Button : TextControl { }
    public partial class TextBox : TextControl { }
    public partial class DropDown : Control { }
    public partial class CheckBox : TextControl { }
    public partial class Slider : Control { }
    public partial class ImageView : Control { }
    public partial class TreeView : Control { }
    public partial class TreeItem : ITreeItem { }
    public partial interface ITreeItem { }
    public partial class UITimer { }
    public partial class MouseEventArgs : EventArgs { }
    public partial class KeyEventArgs : EventArgs { }
    public partial class PaintEventArgs : EventArgs { }
    public partial class Application { }
    public partial class ColorDialog { }
    public partial class OpenFileDialog { }
    public partial class SaveFileDialog { }
    public partial class SelectFolderDialog { }
    public partial class FileFilter { }
    public static partial class MessageBox { }
    public static partial class Mouse { }
    public partial class Screen { }
    [Flags] public enum Keys { None = 0 }
    [Flags] public enum MouseButtons { None = 0, Primary = 1, Alternate = 2, Middle = 4 }
    public enum DialogResult { None, Ok, Cancel, Yes, No, Abort, Ignore, Retry }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Left, Center, Right }
    public enum Orientation { Horizontal, Vertical }
    public enum WindowStyle { Default, None, Utility }
    public enum WrapMode { None, Word, Character }
}
