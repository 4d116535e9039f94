// Stand-in for RhinoCommon: Rhino.RhinoDoc (a document: its tables, units, undo records and the document events).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc) : base(doc) { }
    }

    public class DocumentSaveEventArgs : DocumentEventArgs
    {
        internal DocumentSaveEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    public class RhinoDoc : IDisposable
    {
        static uint s_nextSerial = 1;

        /// <summary>The document commands act on (set by Create).</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>A new empty document in millimetres (tolerance 0.01, angle tolerance 1 degree) with the layer "Default"; it becomes ActiveDoc and NewDocument is raised.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            RaiseNewDocument(new DocumentEventArgs(doc));
            return doc;
        }

        RhinoDoc()
        {
            RuntimeSerialNumber = s_nextSerial++;
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
            Groups = new GroupTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            DimStyles = new DimStyleTable(this);
            HatchPatterns = new HatchPatternTable(this);
            Linetypes = new LinetypeTable(this);
            Strings = new StringTable(this);
            Lights = new LightTable(this);
            Views = new ViewTable(this);
            NamedViews = new NamedViewTable(this);
        }

        public uint RuntimeSerialNumber { get; }
        bool _disposed;

        /// <summary>Raises CloseDocument; the document stops being ActiveDoc.</summary>
        public void Dispose()
        {
            if (_disposed) return;
            RaiseCloseDocument(new DocumentEventArgs(this));
            _disposed = true;
            if (ActiveDoc == this) ActiveDoc = null;
        }

        // ---- tables
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public DimStyleTable DimStyles { get; }
        public HatchPatternTable HatchPatterns { get; }
        public LinetypeTable Linetypes { get; }
        public StringTable Strings { get; }
        public LightTable Lights { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }

        // ---- file and settings
        public string Name { get; internal set; }
        public string Path { get; internal set; }
        EarthAnchorPoint _earthAnchor = new EarthAnchorPoint();
        /// <summary>A copy of the document's earth anchor point; assign one to change it.</summary>
        public EarthAnchorPoint EarthAnchorPoint
        {
            get => _earthAnchor.Copy();
            set => _earthAnchor = value?.Copy() ?? new EarthAnchorPoint();
        }

        UnitSystem _units = UnitSystem.Millimeters;
        public UnitSystem ModelUnitSystem
        {
            get => _units;
            set => _units = value;
        }
        public double ModelAbsoluteTolerance { get; set; } = 0.01;

        /// <summary>Default attributes of a new object: the current layer.</summary>
        internal ObjectAttributes CreateDefaultAttributes() => new ObjectAttributes { LayerIndex = Layers.CurrentLayerIndex };

        // ---- undo
        sealed class UndoRecord
        {
            public uint Serial;
            public string Description;
            public readonly List<Action> Undo = new List<Action>();
        }
        readonly List<UndoRecord> _undoStack = new List<UndoRecord>();
        UndoRecord _open;
        uint _nextUndoSerial = 1;

        /// <summary>When false, changes are not recorded.</summary>
        public bool UndoRecordingEnabled { get; set; } = true;

        /// <summary>Opens an undo record; 0 when recording is off or a record is already open (its changes join that one).</summary>
        public uint BeginUndoRecord(string description)
        {
            if (!UndoRecordingEnabled || _open != null) return 0;
            _open = new UndoRecord { Serial = _nextUndoSerial++, Description = description ?? "" };
            return _open.Serial;
        }

        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_open == null || _open.Serial != undoRecordSerialNumber) return false;
            if (_open.Undo.Count > 0) _undoStack.Add(_open);
            _open = null;
            return true;
        }

        /// <summary>Called by the tables for every change: the action that reverts it joins the open record.</summary>
        internal void RecordUndo(Action undo)
        {
            if (_open == null || !UndoRecordingEnabled) return;
            _open.Undo.Add(undo);
        }

        /// <summary>Reverts the latest undo record (the open one, which is closed first, or the last ended one), newest change first.</summary>
        public bool Undo()
        {
            if (_open != null) EndUndoRecord(_open.Serial);
            if (_undoStack.Count == 0) return false;
            var rec = _undoStack[^1];
            _undoStack.RemoveAt(_undoStack.Count - 1);
            RunReverting(rec);
            return true;
        }

        /// <summary>Runs a record's actions newest first; the changes they make are not recorded.</summary>
        void RunReverting(UndoRecord rec)
        {
            var saved = _open;
            _open = null;
            try
            {
                for (int i = rec.Undo.Count - 1; i >= 0; i--) rec.Undo[i]();
            }
            finally { _open = saved; }
        }

        // ---- events (static, as in Rhino)
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentSaveEventArgs> BeginSaveDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> UndeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        internal static void RaiseNewDocument(DocumentEventArgs e) => NewDocument?.Invoke(e.Document, e);
        internal static void RaiseCloseDocument(DocumentEventArgs e) => CloseDocument?.Invoke(e.Document, e);
        internal static void RaiseBeginSaveDocument(DocumentSaveEventArgs e) => BeginSaveDocument?.Invoke(e.Document, e);
        internal static void RaiseEndSaveDocument(DocumentSaveEventArgs e) => EndSaveDocument?.Invoke(e.Document, e);
        internal static void RaiseAddRhinoObject(RhinoObjectEventArgs e) => AddRhinoObject?.Invoke(e.TheObject.Document, e);
        internal static void RaiseDeleteRhinoObject(RhinoObjectEventArgs e) => DeleteRhinoObject?.Invoke(e.TheObject.Document, e);
        internal static void RaiseUndeleteRhinoObject(RhinoObjectEventArgs e) => UndeleteRhinoObject?.Invoke(e.TheObject.Document, e);
        internal static void RaiseReplaceRhinoObject(RhinoReplaceObjectEventArgs e) => ReplaceRhinoObject?.Invoke(e.Document, e);
        internal static void RaiseModifyObjectAttributes(RhinoModifyObjectAttributesEventArgs e) => ModifyObjectAttributes?.Invoke(e.Document, e);
        internal static void RaiseSelectObjects(RhinoObjectSelectionEventArgs e) => SelectObjects?.Invoke(e.Document, e);
        internal static void RaiseDeselectObjects(RhinoObjectSelectionEventArgs e) => DeselectObjects?.Invoke(e.Document, e);
        internal static void RaiseDeselectAllObjects(RhinoDeselectAllObjectsEventArgs e) => DeselectAllObjects?.Invoke(e.Document, e);
        internal static void RaiseBeforeTransformObjects(RhinoTransformObjectsEventArgs e) => BeforeTransformObjects?.Invoke(e.Document, e);
        internal static void RaiseLayerTableEvent(LayerTableEventArgs e) => LayerTableEvent?.Invoke(e.Document, e);

        /// <summary>Stand-in hook for the host: raises BeginSaveDocument and EndSaveDocument for a save to path (nothing is written;
        /// <paramref name="write"/> runs where the file would be written).</summary>
        internal void SimulateSave(string path, Action write = null)
        {
            RaiseBeginSaveDocument(new DocumentSaveEventArgs(this, path));
            write?.Invoke();
            Path = path; Name = System.IO.Path.GetFileName(path);
            RaiseEndSaveDocument(new DocumentSaveEventArgs(this, path));
        }

        public override string ToString() => Name ?? "Untitled";
    }
}
