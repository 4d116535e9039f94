using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace BrabeVik.Commands;

/// <summary>
/// Level Tag palette (zLevelTag): places a level tag — a text annotation with a level name and
/// its elevation in model units — at a picked point, and lists the tags in the model.
/// Tags carry the user string "zLevelTag" = "1" and sit on the "zLevelTag" layer.
/// </summary>
public class ZLevelTagForm : Form
{
    private const string Key = "zLevelTag";
    private static ZLevelTagForm _open;

    private readonly RhinoDoc _doc;
    private readonly TextBox _name = new TextBox { Text = "Level 1" };
    private readonly StackLayout _list = new StackLayout { Spacing = 4 };

    // Singleton: a second zLevelTag brings the open palette to the front.
    public static void ShowSingleton(RhinoDoc doc)
    {
        if (_open != null)
        {
            _open.RefreshList();
            _open.BringToFront();
            return;
        }
        _open = new ZLevelTagForm(doc);
        _open.Closed += (_, _) => _open = null;
        _open.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
        ZWindowMemory.Attach(_open, Key);
        ZDialog.RegisterSingleton(Key, _open);
        _open.Show();
    }

    // zLevelTagClear: deletes every tagged object without opening the palette.
    public static void ClearAllTagsFromCommand(RhinoDoc doc)
    {
        var ids = Tags(doc).Select(o => o.Id).ToList();
        foreach (var id in ids)
            doc.Objects.Delete(id, quiet: true);
        doc.Views.Redraw();
        _open?.RefreshList();
        RhinoApp.WriteLine($"zLevelTagClear: {ids.Count} level tag(s) removed.");
    }

    private static IEnumerable<RhinoObject> Tags(RhinoDoc doc) =>
        doc.Objects.Where(o => o.Attributes.GetUserString(Key) == "1");

    private ZLevelTagForm(RhinoDoc doc)
    {
        _doc = doc;
        Title = "Level Tag";
        Padding = new Padding(12);
        ZDialog.MakeFixed(this);

        var placeButton = ZDialog.Btn("Place Tag");
        placeButton.Click += (_, _) => PlaceTag();
        var closeButton = ZDialog.Btn("Close");
        closeButton.Click += (_, _) => Close();

        Content = ZDialog.VStack(8, HorizontalAlignment.Stretch,
            ZDialog.CustomRow("Level Name", _name),
            new GroupBox { Text = "LEVEL TAGS", Content = _list },
            ZDialog.ButtonRow(new[] { placeButton }, new[] { closeButton }));

        ZTheme.Apply(this);
        Shown += (_, _) => ZTheme.Apply(this);
        RefreshList();
    }

    private void PlaceTag()
    {
        var gp = new GetPoint();
        gp.SetCommandPrompt("Level tag location");
        if (gp.Get() != GetResult.Point) return;
        var pt = gp.Point();

        string text = _name.Text.Trim() + "\n" + ZUnits.FormatLength(pt.Z, _doc);
        var tag = TextEntity.Create(text, new Plane(pt, Vector3d.ZAxis), _doc.DimStyles.Current, false, 0, 0);
        var attr = new ObjectAttributes { LayerIndex = ZLayers.EnsureToolLayer(_doc, Key) };
        attr.SetUserString(Key, "1");
        _doc.Objects.AddText(tag, attr);
        _doc.Views.Redraw();
        RefreshList();
    }

    private void RefreshList()
    {
        _list.Items.Clear();
        foreach (var o in Tags(_doc))
            _list.Items.Add(new Label { Text = (o.Geometry as TextEntity)?.PlainText.Replace("\n", "  ") });
        if (_list.Items.Count == 0)
            _list.Items.Add(new Label { Text = "No level tags." });
    }
}
