/*
 * Lists the hardware block groups found in the drawing's model space in a WPF window, and picks a
 * face of a 3D solid under a clicked point. On load and on rescan, the dialog asks PartListService
 * for groups, auto-assigns letters, copies letter and quantity pairs into the static
 * LetterAssignments tables, and binds the list to a three-column ListView. Box-select counting
 * overwrites the quantities of groups already listed, and table insertion requires every group to
 * have a letter. The dialog's scan, count and insert steps each run under a document lock.
 * FacePickerPreview temporarily changes OSMODE and repeats GetPoint until a point falls inside the
 * bounding box of a face of one of the given solids, then restores OSMODE in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Peltaren.Services;
using Wpf = System.Windows;

namespace Peltaren.Palette
{
    // 五金清单对话框
    public class PartListDialog : Wpf.Window
    {
        /// <summary>
        /// The service does the scanning, counting and table insertion; the editor and database are
        /// taken from the document once, here in the constructor.
        /// </summary>
        private readonly PartListService _service;
        private readonly Document _doc;
        private readonly Editor _ed;
        private readonly Database _db;

        /// <summary>
        /// Rows shared by every button and bound as the ListView source. It is null until the first
        /// scan and an empty list after a scan that finds nothing.
        /// </summary>
        private List<PartListService.BlockGroup> _groups;
        private Wpf.Controls.ListView _listView;

        public PartListDialog(PartListService service, Document doc)
        {
            _service = service;
            _doc = doc;
            _ed = doc.Editor;
            _db = doc.Database;

            Title = "五金清单 - 小明";
            Width = 480;
            Height = 360;
            WindowStartupLocation = Wpf.WindowStartupLocation.CenterScreen;
            Background = new Wpf.Media.SolidColorBrush(Wpf.Media.Color.FromRgb(33, 40, 48));

            // Three rows: the auto-sized toolbar, the list taking the remaining height, and the
            // auto-sized bottom bar.
            var root = new Wpf.Controls.Grid { Margin = new Wpf.Thickness(12) };
            root.RowDefinitions.Add(new Wpf.Controls.RowDefinition { Height = Wpf.GridLength.Auto });
            root.RowDefinitions.Add(new Wpf.Controls.RowDefinition());
            root.RowDefinitions.Add(new Wpf.Controls.RowDefinition { Height = Wpf.GridLength.Auto });

            // 工具栏行: 扫描 + 排序 + 框选计数 + 启用自动标注开关
            var toolbar = new Wpf.Controls.StackPanel { Orientation = Wpf.Controls.Orientation.Horizontal, Margin = new Wpf.Thickness(0, 0, 0, 8) };
            root.Children.Add(toolbar);
            var btnRefresh = MakeBtn("→ 扫描当前 DWG", "#3A4450", "#FFFFFF");
            btnRefresh.Click += (s, e) => ScanAndBind();
            toolbar.Children.Add(btnRefresh);
            var btnSortAz = MakeBtn("A-Z", "#3A4450", "#FFFFFF");
            btnSortAz.Margin = new Wpf.Thickness(6, 0, 0, 0);
            // Only the displayed letters change here; the LetterAssignments tables are written
            // only by ScanAndBind.
            btnSortAz.Click += (s, e) => { PartListService.AutoAssignLetters(_groups); RefreshList(); };
            toolbar.Children.Add(btnSortAz);
            var btnCount = MakeBtn("□ 框选计数", "#3B82F6", "#FFFFFF");
            btnCount.Margin = new Wpf.Thickness(6, 0, 0, 0);
            btnCount.Foreground = Wpf.Media.Brushes.White;
            btnCount.Click += (s, e) => CountAndMerge();
            toolbar.Children.Add(btnCount);
            var chkAuto = new Wpf.Controls.CheckBox
            {
                Content = "✓ 启用自动标注",
                IsChecked = LetterAssignments.AutoLabelEnabled,
                Foreground = Wpf.Media.Brushes.White,
                FontSize = 12,
                Margin = new Wpf.Thickness(10, 0, 0, 0),
                VerticalAlignment = Wpf.VerticalAlignment.Center
            };
            // Each toggle sets the static flag first, so the persisted value matches the new check
            // state.
            chkAuto.Checked += (s, e) => { LetterAssignments.AutoLabelEnabled = true; PartListDialog.PersistGallerySwitches(); };
            chkAuto.Unchecked += (s, e) => { LetterAssignments.AutoLabelEnabled = false; PartListDialog.PersistGallerySwitches(); };
            toolbar.Children.Add(chkAuto);

            // ListView
            _listView = new Wpf.Controls.ListView
            {
                Background = new Wpf.Media.SolidColorBrush(Wpf.Media.Color.FromRgb(30, 37, 48)),
                Foreground = Wpf.Media.Brushes.White,
                BorderBrush = new Wpf.Media.SolidColorBrush(Wpf.Media.Color.FromRgb(58, 68, 80)),
                Margin = new Wpf.Thickness(0, 0, 0, 8)
            };
            var view = new Wpf.Controls.GridView();
            // nameof ties each column binding to the BlockGroup property name, and
            // DisplayMemberBinding shows that property's value as plain text.
            view.Columns.Add(MakeCol("字母", 50, nameof(PartListService.BlockGroup.Letter)));
            view.Columns.Add(MakeCol("五金编码", 240, nameof(PartListService.BlockGroup.BaseCode)));
            view.Columns.Add(MakeCol("数量", 60, nameof(PartListService.BlockGroup.Quantity)));
            _listView.View = view;
            Wpf.Controls.Grid.SetRow(_listView, 1);
            root.Children.Add(_listView);

            // 底栏: 插入按钮
            var bottom = new Wpf.Controls.StackPanel { Orientation = Wpf.Controls.Orientation.Horizontal };
            Wpf.Controls.Grid.SetRow(bottom, 2);
            root.Children.Add(bottom);
            var btnInsert = MakeBtn("↓ 插入清单表格", "#3B82F6", "#FFFFFF");
            btnInsert.Foreground = Wpf.Media.Brushes.White;
            btnInsert.Padding = new Wpf.Thickness(20, 8, 20, 8);
            btnInsert.Click += (s, e) => InsertTable();
            bottom.Children.Add(btnInsert);
            var btnClose = MakeBtn("关闭", "#B9C6D2", "#14202B");
            btnClose.Margin = new Wpf.Thickness(6, 0, 0, 0);
            btnClose.Click += (s, e) => Close();
            bottom.Children.Add(btnClose);

            Content = root;

            // 加载时自动扫描一次
            Loaded += (s, e) => ScanAndBind();
        }

        /// <summary>
        /// Colors are hex strings parsed by ColorConverter; a string it cannot parse makes the
        /// conversion throw.
        /// </summary>
        private Wpf.Controls.Button MakeBtn(string text, string bg, string fg = "#FFFFFF")
        {
            return new Wpf.Controls.Button
            {
                Content = text,
                Padding = new Wpf.Thickness(10, 6, 10, 6),
                Background = new Wpf.Media.SolidColorBrush(
                    (Wpf.Media.Color)Wpf.Media.ColorConverter.ConvertFromString(bg)),
                Foreground = new Wpf.Media.SolidColorBrush(
                    (Wpf.Media.Color)Wpf.Media.ColorConverter.ConvertFromString(fg)),
                BorderThickness = new Wpf.Thickness(0),
                FontWeight = Wpf.FontWeights.Bold,
                FontSize = 12,
                Cursor = Wpf.Input.Cursors.Hand
            };
        }

        private Wpf.Controls.GridViewColumn MakeCol(string header, double w, string binding)
        {
            return new Wpf.Controls.GridViewColumn
            {
                Header = header,
                Width = w,
                DisplayMemberBinding = new Wpf.Data.Binding(binding)
            };
        }

        /// <summary>
        /// Scans inside a transaction that is disposed without commit. Letters are assigned before
        /// they are copied to the global tables, because that copy skips groups whose letter is
        /// empty.
        /// </summary>
        private void ScanAndBind()
        {
            // 对话框无模态 → 切回 AutoCAD 主窗口
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            List<PartListService.BlockGroup> groups;
            using (_doc.LockDocument())
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                groups = _service.ScanModelspace(_db, tr);
                // 只读扫描，不需要 commit
            }
            // An empty result leaves _groups as an empty list rather than null, so InsertTable
            // returns at once and counting finds nothing to update.
            if (groups == null || groups.Count == 0)
            {
                _groups = new List<PartListService.BlockGroup>();
                _listView.ItemsSource = null;
                Wpf.MessageBox.Show(
                    "当前 DWG 未发现已插入的五金图块。\n请先用「插入」命令插入五金后再使用本功能。",
                    "提示", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Information);
                return;
            }
            _groups = groups;
            PartListService.AutoAssignLetters(_groups);
            ApplyLettersToGlobal();
            RefreshList();
        }

        /// <summary>把清单对话框里已分配的字母和 ExpectedCount 回写到 LetterAssignments 全局表。</summary>
        private void ApplyLettersToGlobal()
        {
            // All three tables are cleared before refilling, so codes from an earlier scan that
            // are gone now drop out; CurrentCount is only cleared. Groups missing a letter or code
            // are skipped, and a repeated BaseCode keeps the last group's values. Example: (A,
            // H-01, 4) and (B, H-02, 2) give Map {H-01:A, H-02:B} and ExpectedCount {H-01:4,
            // H-02:2}.
            if (_groups == null) return;
            LetterAssignments.Map.Clear();
            LetterAssignments.ExpectedCount.Clear();
            LetterAssignments.CurrentCount.Clear();
            foreach (var g in _groups)
            {
                if (!string.IsNullOrEmpty(g.Letter) && !string.IsNullOrEmpty(g.BaseCode))
                {
                    LetterAssignments.Map[g.BaseCode] = g.Letter;
                    LetterAssignments.ExpectedCount[g.BaseCode] = g.Quantity;
                }
            }
        }

        /// <summary>
        /// Counts blocks per base code in the user's selection. A count replaces the listed
        /// quantity rather than adding to it, and codes not already in the list are ignored.
        /// Example: counts {H-01:3, X:5} with H-01 listed at 4 makes H-01 show 3 and drops X.
        /// </summary>
        private void CountAndMerge()
        {
            // 对话框无模态 → 切回 AutoCAD 主窗口，框选才能正确响应
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            Dictionary<string, int> counts;
            using (_doc.LockDocument())
            using (var tr = _db.TransactionManager.StartTransaction())
            {
                counts = _service.CountInSelection(_db, tr);
            }
            // An empty selection or a dialog that has not scanned yet leaves the list untouched.
            if (counts.Count == 0) return;
            if (_groups == null) return;

            bool changed = false;
            foreach (var kv in counts)
            {
                var grp = _groups.FirstOrDefault(g => g.BaseCode == kv.Key);
                if (grp != null)
                {
                    grp.Quantity = kv.Value;
                    changed = true;
                }
            }
            if (changed) RefreshList();
        }

        private void RefreshList()
        {
            // List<T> raises no change notifications, so the source is reset to null first to make
            // the ListView read every row again, including edited quantities.
            _listView.ItemsSource = null;
            _listView.ItemsSource = _groups;
        }

        private void InsertTable()
        {
            // Checks every group before prompting and stops at the first one without a letter,
            // naming its code.
            if (_groups == null || _groups.Count == 0) return;
            foreach (var g in _groups)
            {
                if (string.IsNullOrEmpty(g.Letter))
                {
                    Wpf.MessageBox.Show(
                        $"『{g.BaseCode}』未填写字母",
                        "提示", Wpf.MessageBoxButton.OK, Wpf.MessageBoxImage.Warning);
                    return;
                }
            }
            // 切回 DWG 视图再取点
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }

            // AllowNone lets Enter end the prompt; that status, like Esc, is not OK and cancels
            // the insert.
            var opt = new PromptPointOptions("\n指定清单表格插入位置") { AllowNone = true };
            var ppr = _ed.GetPoint(opt);
            if (ppr.Status != PromptStatus.OK) return;
            Point3d pt = ppr.Value;

            // The lock covers only the insertion; the point prompt runs outside it.
            using (_doc.LockDocument())
            {
                _service.InsertPartListTable(_db, pt, _groups);
            }
        }

        /// <summary>
        /// Static so other views can call it. It refreshes the palette switches, then saves the
        /// wipeout, leader and auto-label flags. Each step swallows its own exceptions, so a failed
        /// refresh still saves.
        /// </summary>
        internal static void PersistGallerySwitches()
        {
            try { PaletteView.RefreshGallerySwitches(); } catch { }
            try { PreferencesService.SaveGallerySwitches(PaletteView.WipeoutHidden, PaletteView.LeaderMode, LetterAssignments.AutoLabelEnabled); } catch { }
        }
    }

    // ========================================================================
    // FacePickerPreview — 「面上找字」面拾取
    // ------------------------------------------------------------------------
    // 用 GetPoint + Osnap MID（中点）取点，再用 brep 在候选 Solid3d 中找出
    // 包围盒包含该点的面，返回该面的 bbox、法向和说明文字。
    // ========================================================================
    public sealed class FacePickerPreview : System.IDisposable
    {
        private readonly Editor _ed;
        private readonly ObjectId[] _entityIds;

        public FacePickerPreview(Editor ed, ObjectId[] entityIds)
        {
            _ed = ed;
            // A null array becomes empty, so every pick misses and PickFace keeps prompting until
            // the user cancels.
            _entityIds = entityIds ?? new ObjectId[0];
        }

        /// <summary>
        /// FaceExtents is the face's axis-aligned bounding box, Normal comes from the face's loop
        /// edges, and Info is a label of orientation, size and point.
        /// </summary>
        public struct FaceHit
        {
            public Point3d PickPoint;
            public string Info;
            public ObjectId OwnerId;
            public Extents3d FaceExtents;
            public Vector3d Normal;
        }

        /// <summary>
        /// 阻塞拾取一个面。设 OSMODE=MID 取点，拾取完恢复原 OSMODE。
        /// 点不在任何实体面上时提示并循环重选，直到点中一个面或按 Esc（返回 null）。
        /// </summary>
        public FaceHit? PickFace(string message)
        {
            // If OSMODE cannot be read, savedOsmode stays null and the finally block skips
            // restoring it.
            object savedOsmode = null;
            try { savedOsmode = Application.GetSystemVariable("OSMODE"); } catch { }
            try { Application.SetSystemVariable("OSMODE", 128); /* MID 中点打卡 */ } catch { }
            try
            {
                // The loop ends only on a hit or on any prompt status other than OK.
                while (true)
                {
                    var ppr = _ed.GetPoint(new PromptPointOptions(message));
                    if (ppr.Status != PromptStatus.OK) return null;       // 用户 Esc → 回退到手动取点
                    var hit = FindFaceAtPoint(ppr.Value);
                    if (hit != null) return hit;

                    // 没命中 → 提示再选
                    try { _ed.WriteMessage("\n该点不在任何实体面上——请点选柜体表面的中部（避开板缝/边缘）。"); } catch { }
                }
            }
            finally
            {
                try { if (savedOsmode != null) Application.SetSystemVariable("OSMODE", savedOsmode); } catch { }
            }
        }

        /// <summary>
        /// Opens a fresh transaction per pick and tries the ids in order; the first solid with a
        /// matching face wins and non-Solid3d objects are skipped. Any exception returns null, so
        /// the caller simply asks again.
        /// </summary>
        private FaceHit? FindFaceAtPoint(Point3d pick)
        {
            try
            {
                using (var tr = _ed.Document.Database.TransactionManager.StartTransaction())
                {
                    foreach (var id in _entityIds)
                    {
                        var sol = tr.GetObject(id, OpenMode.ForRead) as Solid3d;
                        if (sol == null) continue;
                        var (bestExt, info, normal) = IdentifyFace(sol, pick);
                        // A zero normal rejects the hit. Because IdentifyFace returns only the
                        // first containing face, such a face makes this solid be skipped and the
                        // next id tried.
                        if (bestExt.HasValue && normal.Length >= 1e-9)
                        {
                            tr.Commit();
                            return new FaceHit
                            {
                                PickPoint = pick,
                                Info = info,
                                OwnerId = id,
                                FaceExtents = bestExt.Value,
                                Normal = normal,
                            };
                        }
                    }
                    tr.Commit();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the first face, in brep enumeration order, whose bounding box contains the point
        /// within tolerance, not the nearest face. On box-shaped panels a point near an edge can
        /// lie in adjacent faces' boxes, and order decides which one is returned.
        /// </summary>
        private static (Extents3d?, string, Vector3d) IdentifyFace(Solid3d sol, Point3d point)
        {
            try
            {
                using (var brep = new Autodesk.AutoCAD.BoundaryRepresentation.Brep(sol))
                {
                    foreach (Autodesk.AutoCAD.BoundaryRepresentation.Face face in brep.Faces)
                    {
                        Extents3d ext;
                        try
                        {
                            // BoundBlock 返回 3D BoundBlock3d（长方体包围盒）
                            ext = new Extents3d(face.BoundBlock.GetMinimumPoint(), face.BoundBlock.GetMaximumPoint());
                        }
                        catch { continue; }
                        // Faces whose box cannot be computed were skipped above; boxes not
                        // containing the point are skipped here.
                        if (!ExtentsContainsPoint(ext, point)) continue;

                        var normal = FaceNormal(face);
                        double dx = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X);
                        double dy = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y);
                        double dz = Math.Abs(ext.MaxPoint.Z - ext.MinPoint.Z);
                        // A flat axis-aligned face has one near-zero extent, so the two largest
                        // give its size. Example: a box of 600 by 18 by 720 gives 720×600.
                        var dims = new[] { dx, dy, dz }.OrderByDescending(x => x).Take(2).ToArray();
                        string ori = GuessOrientation(normal);
                        string info = $"{ori} {dims[0]:0.#}×{dims[1]:0.#}（点 {point.X:0.#},{point.Y:0.#},{point.Z:0.#}）";
                        return (ext, info, normal);
                    }
                }
            }
            catch { }
            // Null extents tell the caller that no face of this solid matched.
            return (null, null, default(Vector3d));
        }

        /// <summary>
        /// Inclusive test on each axis, widened by tol on both sides. Example: with X from 0 to 600
        /// and tol 0.5, X 600.4 passes and 600.6 fails.
        /// </summary>
        private static bool ExtentsContainsPoint(Extents3d ext, Point3d p, double tol = 0.5)
        {
            return p.X >= ext.MinPoint.X - tol && p.X <= ext.MaxPoint.X + tol
                && p.Y >= ext.MinPoint.Y - tol && p.Y <= ext.MaxPoint.Y + tol
                && p.Z >= ext.MinPoint.Z - tol && p.Z <= ext.MaxPoint.Z + tol;
        }

        /// <summary>
        /// Labels by the dominant axis of the unit normal, with ties going to Z and then X;
        /// positive Y is front and negative Y is back. Example: normal (0,-1,0) gives az=0 and
        /// ay=1, so Z loses, X loses, and Y negative gives 后侧面.
        /// </summary>
        private static string GuessOrientation(Vector3d n)
        {
            // A normal too short to normalize gets the generic label 面.
            if (n.Length < 1e-6) return "面";
            n = n.GetNormal();
            double ax = Math.Abs(n.X), ay = Math.Abs(n.Y), az = Math.Abs(n.Z);
            if (az >= ax && az >= ay) return n.Z > 0 ? "顶面" : "底面";
            if (ax >= ay) return n.X > 0 ? "右侧面" : "左侧面";
            return n.Y > 0 ? "前侧面" : "后侧面";
        }

        /// <summary>
        /// The normal is the cross product of the first two non-collinear edge directions of a
        /// loop, the edges taken in the loop's order. If no loop yields a direction, a zero vector
        /// is returned.
        /// </summary>
        private static Vector3d FaceNormal(Autodesk.AutoCAD.BoundaryRepresentation.Face face) => Peltaren.Services.BrepGeom.FaceNormal(face);

        public void Dispose()
        {
            // no-op (OSMODE 在 PickFace 内部 finally 里恢复)
        }
    }
}
