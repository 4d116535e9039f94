/*
 * Keeps section cuts in step with the document. Tagged curve objects store a cut's id, plane
 * normal, keep side and target ids as user strings, and ReconcileFromDocument rebuilds the
 * Sections table from them, drops entries whose mark is gone, and reapplies new or changed ones.
 * Applying a cut records each crossing target's original geometry in Originals and its owning
 * section in Owner, then replaces the object with the cut piece; releasing puts the original back.
 * Document events only set a flag that one Idle pass turns into a reconcile, and RunGuarded's
 * _busy stops the manager's own edits from queuing more work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BrabeVik
{
    /// <summary>
    /// 占位+实物 剖切的生命周期：母体自身标记驱动，绝不依赖运行时全局表。
    ///
    /// 事实源是文档：带 zSectionCut 标记的母体（剖切线 + 剖切平面法向 + 保留侧 + 目标 id）
    /// 才是工具的「身份」。聚合时先从文档重建表，再让文档与这张表保持一致。
    /// 这样无论撤销/打开文档/插件重载，结果都由文档决定。
    /// 被剖切实物的原始几何只存在 <see cref="ZSectionCutState.Originals"/>（不写文档），
    /// 文档只记录母体身份，并靠聚合自愈兜底。
    /// </summary>
    public static class ZSectionCutManager
    {
        // 用户属性键（母体自身就是一条标记）
        const string K_Tag = "zSectionCut";      // "1" = 带标记
        const string K_Id = "zSectionCut:id";    // 剖切面 id
        const string K_Nx = "zSectionCut:nx";
        const string K_Ny = "zSectionCut:ny";
        const string K_Nz = "zSectionCut:nz";    // 剖切面（母体所在平面）法向
        const string K_Keep = "zSectionCut:keep";    // "1" 保留正侧 / "-1" 保留负侧
        const string K_Targets = "zSectionCut:targets";  // 目标实物 guid，逗号分隔

        // 主线程防重入：删除/撤销/批量操作会再触发 Reconcile，这里直接丢弃
        static bool _busy;
        // 当前是否正在主动写文档：此时不聚合（重建会与进行中的标记增删起冲突）
        public static bool SuppressAuto;

        // -------- 元数据写入 --------
        // 把「身份 + 剖切面元信息」以用户字符串写进母体属性。
        public static void StampMark(ObjectAttributes attr, Guid sectionId, Vector3d normal,
                                     int keepSign, IEnumerable<Guid> targets)
        {
            // The "R" format with the invariant culture lets ParseInvariant read the same double
            // back whatever the user's decimal separator is.
            var inv = CultureInfo.InvariantCulture;
            attr.SetUserString(K_Tag, "1");
            attr.SetUserString(K_Id, sectionId.ToString());
            attr.SetUserString(K_Nx, normal.X.ToString("R", inv));
            attr.SetUserString(K_Ny, normal.Y.ToString("R", inv));
            attr.SetUserString(K_Nz, normal.Z.ToString("R", inv));
            // A keepSign of zero or above is stored as "1", so only negative values keep the
            // negative side; BuildData reads anything other than "-1" as 1.
            attr.SetUserString(K_Keep, keepSign >= 0 ? "1" : "-1");
            // Ids are joined without spaces, e.g. two targets give "idA,idB"; no targets gives an
            // empty string, which BuildData splits into nothing.
            attr.SetUserString(K_Targets, string.Join(",", targets));
        }

        // -------- 元数据读取（构建聚合表条目） --------
        public static ZSectionCutData BuildData(RhinoObject obj)
        {
            if (obj == null) return null;
            var a = obj.Attributes;
            // Untagged objects return null, which callers treat as not being a mark.
            if (a.GetUserString(K_Tag) != "1") return null;

            var pl = new Polyline();
            // A mark must be a curve that converts to a polyline with at least two points; other
            // geometry gives null.
            if (!TryGetPolyline(obj.Geometry, out pl) || pl.Count < 2) return null;

            // Visible is not set here, so a fresh entry takes the ZSectionCutData default;
            // ReconcileCore copies Visible over from a previous entry when one exists.
            var s = new ZSectionCutData
            {
                SectionId = ReadGuid(a.GetUserString(K_Id)),
                MarkId = obj.Id,
                Mark = pl,
                KeepSign = a.GetUserString(K_Keep) == "-1" ? -1 : 1,
                LabelIndex = ZSectionLabel.Read(a)
            };
            // Missing or unparsable components read as 0; if all three are 0 the normal falls back
            // to the world Z axis, e.g. no stored normal gives (0,0,1).
            var n = new Vector3d(ParseInvariant(a.GetUserString(K_Nx)), ParseInvariant(a.GetUserString(K_Ny)), ParseInvariant(a.GetUserString(K_Nz)));
            s.PlaneNormal = n.IsValid && !n.IsZero ? n : Vector3d.ZAxis;
            // Entries that are not valid GUIDs are skipped.
            foreach (var p in (a.GetUserString(K_Targets) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (Guid.TryParse(p, out var g)) s.Targets.Add(g);
            return s;
        }

        static bool TryGetPolyline(GeometryBase geo, out Polyline pl)
        {
            pl = new Polyline();
            // The out value is reset before the type test, so the caller gets an empty polyline
            // when geo is not a Curve.
            return geo is Curve c && c.TryGetPolyline(out pl);
        }

        /// <summary>
        /// Null, empty or malformed text maps to Guid.Empty, which ReconcileCore treats as needing
        /// a new id.
        /// </summary>
        static Guid ReadGuid(string s) => Guid.TryParse(s, out var g) ? g : Guid.Empty;

        // -------- 实物登记 / 释放 --------
        static void ClaimTarget(RhinoDoc doc, Guid target, Guid sectionId)
        {
            // Claiming again for the same section changes nothing; a target owned by another
            // section is restored first, so the new owner records uncut geometry rather than the
            // old owner's cut result.
            if (ZSectionCutState.Owner.TryGetValue(target, out var owner))
            {
                if (owner == sectionId) return;     // 同一剖切，保持登记
                ReleaseTarget(doc, target);          // 被别的剖切重登记 → 先还原再换主
            }
            var obj = doc.Objects.FindId(target);
            if (obj == null) return;
            // This snapshot is the baseline that later cuts of this target start from.
            ZSectionCutState.Originals[target] = obj.Geometry.Duplicate();
            ZSectionCutState.Owner[target] = sectionId;
        }

        static void RestoreGeometry(RhinoDoc doc, Guid target)
        {
            // Without a stored original the document object is left as it is.
            if (ZSectionCutState.Originals.TryGetValue(target, out var orig) && orig != null)
                doc.Objects.Replace(target, orig, true);
        }

        /// <summary>
        /// Restoring must come before removing the entries, because RestoreGeometry reads the
        /// original from Originals.
        /// </summary>
        static void ReleaseTarget(RhinoDoc doc, Guid target)
        {
            RestoreGeometry(doc, target);
            ZSectionCutState.Originals.Remove(target);
            ZSectionCutState.Owner.Remove(target);
        }

        static void ApplyOrRestore(RhinoDoc doc, ZSectionCutData s)
        {
            // Hidden sections put originals back but keep their Owner and Originals entries, so
            // showing them again cuts from the same baselines.
            if (s.Visible) Apply(doc, s);
            else RestoreSection(doc, s);
        }

        // -------- 保留侧判定（按 bbox） --------

        /// <summary>按 Mark 剖切目标实物：按包围盒分类，整体在保留侧的释放并保持原样，
        /// 整体在剔除侧的删除，跨越剖切面的交给 <see cref="ZSectionCutter"/> 切开；切不出保留部分则删除。</summary>
        static void Apply(RhinoDoc doc, ZSectionCutData s)
        {
            var tol = doc.ModelAbsoluteTolerance;
            int removed = 0, cut = 0;
            // 释放不再属于本剖切的目标
            foreach (var g in ZSectionCutState.Owner.Where(kv => kv.Value == s.SectionId)
                                                    .Select(kv => kv.Key).ToList())
                if (!s.Targets.Contains(g)) ReleaseTarget(doc, g);
            foreach (var tid in s.Targets)
            {
                var tobj = doc.Objects.FindId(tid);
                if (tobj == null || tobj.Geometry == null) continue;
                // Cutting from the stored original instead of the current geometry stops repeated
                // applies from cutting an already cut piece again.
                var baseGeo = ZSectionCutState.Originals.TryGetValue(tid, out var srcv) && srcv != null
                    ? srcv : tobj.Geometry;
                int side = ClassifyBBox(baseGeo.GetBoundingBox(false), s.Mark, s.PlaneNormal, s.KeepSign);
                if (side > 0) { if (ZSectionCutState.Owner.ContainsKey(tid)) ReleaseTarget(doc, tid); continue; }   // 整个在保留侧：释放登记，实物保持原样
                // Unsupported geometry that straddles the plane or lies on the dropped side is
                // left unchanged.
                if (ZSectionCutter.IsSupported(baseGeo))
                {
                    // Wholly on the dropped side: the object is deleted and its records removed,
                    // so nothing restores it later.
                    if (side < 0)
                    {
                        ZSectionCutState.Originals.Remove(tid);
                        ZSectionCutState.Owner.Remove(tid);
                        doc.Objects.Delete(tobj, quiet: true);
                        removed++;
                        continue;
                    }
                    ClaimTarget(doc, tid, s.SectionId);
                    if (ZSectionCutState.Originals.TryGetValue(tid, out var orig) && orig != null)
                    {
                    // A null piece means nothing lies on the keep side, so the target is deleted
                    // like a wholly dropped one; the error text is ignored.
                    var piece = ZSectionCutter.Cut(orig, s.Mark, s.PlaneNormal, s.KeepSign, tol, out var _);
                            if (piece != null)
                            {
                                // Brep results take the Brep overload of Replace, and other
                                // results such as meshes take the GeometryBase overload.
                                if (piece is Brep brep) doc.Objects.Replace(tid, brep, true);
                                else doc.Objects.Replace(tid, piece, true);
                                cut++;
                            }
                            else
                            {
                                ZSectionCutState.Originals.Remove(tid);
                                ZSectionCutState.Owner.Remove(tid);
                                doc.Objects.Delete(tobj, quiet: true);
                                removed++;
                            }
                        }
                }
            }
        }

        /// <summary>按 bbox 判定：<c>1</c> 整体保留 / <c>-1</c> 整体剔除 / <c>0</c> 跨越剖切面。
        /// 不能按「点进保留侧」判定：那样会把贴边图元整块误删。</summary>
        static int ClassifyBBox(BoundingBox b, Polyline mark, Vector3d n, int keepSign)
        {
            bool keep = false, drop = false;
            foreach (var c in b.GetCorners())
            {
                // Corners on the plane (sign 0) count as kept, so a box that only touches the
                // plane from the keep side classifies as 1 and stays whole.
                int sgn = Math.Sign(ZSectionEngine.SideSign(mark, n, c));
                if (sgn == 0 || sgn == keepSign) keep = true; else drop = true;
            }
            // 1 when no corner is strictly on the dropped side, -1 when all eight are, 0 when
            // corners fall on both sides.
            return keep && !drop ? 1 : (drop && !keep ? -1 : 0);
        }

        // -------- 恢复 --------
        static void RestoreSection(RhinoDoc doc, ZSectionCutData s)
        {
            // Only geometry is restored; ownership and originals stay so a later apply can cut
            // from them again.
            foreach (var g in ZSectionCutState.Owner.Where(kv => kv.Value == s.SectionId)
                                                    .Select(kv => kv.Key).ToList())
                RestoreGeometry(doc, g);
        }

        // -------- 聚合：从文档重建 → 与聚合表比对 → 应用 --------
        public static void ReconcileFromDocument(RhinoDoc doc)
        {
            if (doc == null) return;
            RunGuarded(() => ReconcileCore(doc));
            // The conduit is enabled only while at least one section is registered.
            ZSectionCutConduit.Instance.Enabled = ZSectionCutState.Sections.Count > 0;
            doc.Views.Redraw();
        }

        static void ReconcileCore(RhinoDoc doc)
        {
            // a) 从文档扫描所有母体（含锁定）
            var marks = new List<RhinoObject>();
            // Locked objects are included so locked marks are still found; step d unlocks the
            // registered marks afterwards.
            var settings = new ObjectEnumeratorSettings { NormalObjects = true, LockedObjects = true };
            foreach (var o in doc.Objects.GetObjectList(settings))
            {
                var pl = new Polyline();
                if (o.Attributes.GetUserString(K_Tag) == "1"
                    && TryGetPolyline(o.Geometry, out pl) && pl.Count >= 2)
                    marks.Add(o);
            }

            // SectionId 为空或重复时重新生成一个
            var docIds = new Dictionary<Guid, RhinoObject>();
            foreach (var o in marks)
            {
                var id = ReadGuid(o.Attributes.GetUserString(K_Id));
                // The first object seen with an id keeps it; later ones with the same id, or with
                // no readable id, get a fresh GUID written back, so each mark maps to one section.
                if (id == Guid.Empty || docIds.ContainsKey(id))
                {
                    id = Guid.NewGuid();
                    var a = o.Attributes.Duplicate();
                    a.SetUserString(K_Id, id.ToString());
                    doc.Objects.ModifyAttributes(o, a, true);
                }
                docIds[id] = o;
            }

            // b) 先收口聚合表里文档中已不存在的母体（文档侧删除/undo 后）
            foreach (var id in ZSectionCutState.Sections.Keys.ToList())
            {
                if (docIds.ContainsKey(id)) continue;
                // The mark is gone from the document: targets this section still owns get their
                // originals back, then the entry is dropped.
                foreach (var g in ZSectionCutState.Sections[id].Targets.ToList())
                    if (ZSectionCutState.Owner.TryGetValue(g, out var owner) && owner == id)
                        ReleaseTarget(doc, g);
                ZSectionCutState.Sections.Remove(id);
            }

            // c) 新增或变更的条目 → 应用
            foreach (var kv in docIds)
            {
                var s = BuildData(kv.Value);
                if (s == null) continue;
                // Uses the id chosen above, including a freshly generated one.
                s.SectionId = kv.Key;
                bool isNew = !ZSectionCutState.Sections.TryGetValue(kv.Key, out var old);
                // A change means a different mark object, keep side, target list or mark vertices;
                // the target comparison is order-sensitive, so the same ids in a new order count
                // as changed. Unchanged entries are not reapplied.
                bool changed = !isNew && (
                    old.MarkId != s.MarkId ||
                    old.KeepSign != s.KeepSign ||
                    !old.Targets.SequenceEqual(s.Targets) ||
                    PolylineChanged(old.Mark, s.Mark));
                        if (isNew | changed)
                        {
                            // Carrying over Visible keeps a hidden section restored instead of
                            // cutting it again.
                            if (!isNew && old != null) s.Visible = old.Visible;  // 沿用已有条目的可见性
                            ZSectionCutState.Sections[kv.Key] = s;
                            ApplyOrRestore(doc, s);
                        }
            }

            // d) 解锁所有已登记的母体
            foreach (var s in ZSectionCutState.Sections.Values)
                ZSectionHub.UnlockMark(doc, s.MarkId);
        }

        // -------- 按母体 id 的操作 --------
        public static ZSectionCutData FindById(Guid markId)
        {
            // Linear scan by mark object id, not section id; the first match wins.
            foreach (var v in ZSectionCutState.Sections.Values)
                if (v.MarkId == markId) return v;
            return null;
        }

        /// <summary>切换可见性：可见时剖切，不可见时还原实物。</summary>
        public static void ToggleVisible(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s == null) return;
            s.Visible = !s.Visible;
            RunGuarded(() => ApplyOrRestore(doc, s));
            doc.Views.Redraw();
        }

        /// <summary>翻转保留侧。不删旧标记 / 不换 id，始终一条母体。</summary>
        public static void Flip(RhinoDoc doc, RhinoObject obj, ZSectionCutData s)
        {
            // KeepSign is flipped in memory and rewritten to the mark, so the next reconcile reads
            // the same side; the section id and targets stay the same.
            s.KeepSign = -s.KeepSign;
            var attr = obj.Attributes.Duplicate();
            StampMark(attr, s.SectionId, s.PlaneNormal, s.KeepSign, s.Targets);
            RunGuarded(() =>
            {
                // The attribute write runs inside the guard, so object events raised meanwhile see
                // _busy and queue no reconcile.
                doc.Objects.ModifyAttributes(obj, attr, true);
                ApplyOrRestore(doc, s);
            });
            doc.Views.Redraw();
        }

        public static void FlipByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            var o = doc.Objects.FindId(markId);
            if (s != null && o != null) Flip(doc, o, s);
        }

        // -------- 母体几何变更 → 按新参数重新剖切所有目标 --------
        public static void UpdateByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            var o = doc.Objects.FindId(markId);
            if (s == null || o == null) return;
            // Geometry that does not convert to a polyline keeps the previous mark shape, and the
            // section is still reapplied.
            if (TryGetPolyline(o.Geometry, out var pl) && pl.Count >= 2)
                s.Mark = pl;
            RunGuarded(() => ApplyOrRestore(doc, s));
            doc.Views.Redraw();
        }

        // -------- 整套删除：还原目标并删除母体 --------
        public static void DeleteByMark(RhinoDoc doc, Guid markId)
        {
            var s = FindById(markId);
            if (s != null)
            {
                RunGuarded(() =>   // 还原所有被此剖切占有的实物
                {
                    foreach (var g in s.Targets.ToList())
                        if (ZSectionCutState.Owner.TryGetValue(g, out var owner) && owner == s.SectionId)
                            ReleaseTarget(doc, g);
                });
                // The entry is removed before the mark is deleted, so the reconcile queued by that
                // delete finds nothing left to release.
                ZSectionCutState.Sections.Remove(s.SectionId);
            }
            var mobj = doc.Objects.FindId(markId);
            if (mobj != null)
            {
                ZSectionHub.UnlockMark(doc, markId);
                doc.Objects.Delete(mobj, true);
            }
            ZSectionCutConduit.Instance.Enabled = ZSectionCutState.Sections.Count > 0;
            doc.Views.Redraw();
        }

        // -------- 文档事件：只登记防抖聚合请求 --------
        public static void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            ZSectionCutState.Clear();   // 新文档：清掉前个文档的残留状态
            RequestReconcile();
        }

        // 撤销/重做后标记与实物的状态由聚合统一收口，把所有事件挂到 RequestReconcile 即可。
        public static void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)     { if (!_busy) RequestReconcile(); }
        /// <summary>
        /// Handlers ignore events raised while the manager itself edits the document; otherwise
        /// each Replace or Delete during a cut would queue another reconcile.
        /// </summary>
        public static void OnObjectReplaced(object sender, RhinoReplaceObjectEventArgs e) { if (!_busy) RequestReconcile(); }
        public static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)  { if (!_busy) RequestReconcile(); }
        public static void OnUndeleteRhinoObject(object sender, RhinoObjectEventArgs e){ if (!_busy) RequestReconcile(); }
        public static void OnCommandEnd(object sender, CommandEventArgs e)             { if (!_busy) RequestReconcile(); }

        /// <summary>存档前把被剖切实物复原成本体，否则存档会把剖切产物持久化。
        /// 期间关闭 undo 记录。存档结束后按 Sections 重新应用。</summary>
        static bool _restoredForSave;
        public static void OnBeginSave(object sender, DocumentSaveEventArgs e)
        {
            var doc = e.Document;
            // With no owned targets, the flag stays false and OnEndSave does nothing either.
            if (doc == null || ZSectionCutState.Owner.Count == 0) return;
            bool undo = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;   // 复原期间关掉 undo 记录，完成后恢复
            RunGuarded(() =>
            {
                // Geometry is restored, but Owner and Originals are kept, so OnEndSave can reapply
                // from them.
                foreach (var g in ZSectionCutState.Owner.Keys.ToList()) RestoreGeometry(doc, g);
            });
            doc.UndoRecordingEnabled = undo;
            _restoredForSave = true;
        }
        public static void OnEndSave(object sender, DocumentSaveEventArgs e)
        {
            var doc = e.Document;
            if (doc == null || !_restoredForSave) return;
            _restoredForSave = false;
            bool undo = doc.UndoRecordingEnabled;
            doc.UndoRecordingEnabled = false;   // 重新剖切期间关掉 undo 记录，完成后恢复
            RunGuarded(() =>
            {
                // Every section is reapplied; hidden ones are simply restored again.
                foreach (var s in ZSectionCutState.Sections.Values.ToList())
                    ApplyOrRestore(doc, s);
            });
            doc.UndoRecordingEnabled = undo;
            doc.Views.Redraw();
        }

        /// <summary>防抖：请求聚合（在主线程下一个 Idle 执行一次）。</summary>
        public static void RequestReconcile()
        {
            if (SuppressAuto) return;   // 主动写文档期间不聚合
            _reconcileRequested = true;
            // The Idle handler is attached at most once, and later requests only set the flag, so
            // a burst of events yields a single reconcile.
            if (!_idleHooked)
            {
                RhinoApp.Idle += OnIdle;
                _idleHooked = true;
            }
        }

        static bool _reconcileRequested;
        static bool _idleHooked;

        static void OnIdle(object sender, EventArgs e)
        {
            // Unhooking on each run stops Idle work until the next request.
            RhinoApp.Idle -= OnIdle;
            _idleHooked = false;
            if (!_reconcileRequested) return;
            _reconcileRequested = false;
            // Runs against the active document, not necessarily the one that raised the event.
            ReconcileFromDocument(RhinoDoc.ActiveDoc);
        }

        // -------- 工具 --------
        static void RunGuarded(Action action)
        {
            // Nested calls run directly and leave _busy to the outermost call, which clears it in
            // finally even if the action throws.
            if (_busy) { action(); return; }
            _busy = true;
            try { action(); }
            finally { _busy = false; }
        }

        static bool PolylineChanged(Polyline a, Polyline b)
        {
            // Point-by-point and order-sensitive: the same shape with reversed vertices counts as
            // changed.
            if (a.Count != b.Count) return true;
            const double tol = 1e-9;
            for (int i = 0; i < a.Count; i++)
                if (a[i].DistanceTo(b[i]) > tol) return true;
            return false;
        }

        /// <summary>
        /// Null or unparsable text gives 0.
        /// </summary>
        internal static double ParseInvariant(string s) =>
            double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }
}
