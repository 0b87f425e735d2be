/*
 * Turns local library entries into palette cards and supplies the right-click actions and
 * library-level dialogs around them. MyLibraryCards maps each entry to a BlockCardViewModel that
 * carries a negative synthetic id and the LocalCategoryId marker, which is how local cards are
 * told apart from site cards. MyLibEntryActions builds a list of MyLibMenuRow items whose click
 * handlers call the per-entry actions. Each action reports through the caller's status callback
 * and, after a change, calls afterChange so the caller can rebuild its cards. MyLibLibraryActions
 * opens the add, export, import, group and new-group dialogs through ShowDialogSafe, and commits
 * added blocks under a document lock when a document is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Peltaren.Services;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Peltaren.Palette
{
    // ============================ 我的图库：卡片视图模型 / 右键菜单 ============================
    //
    // 插入走 PaletteView.InsertWithAnchor，那条链路在点击时会看 CurrentTab 来决定
    // 提交到哪个站点。CurrentTab 里没有本地库，为了不去动那条已经调通的链路，
    // 这里用一个负的伪站点 id 把它框住：只有 CategoryId == LocalCategoryId 的卡片，
    // 才会在 InsertWithAnchor 里被分流到本地，其他站点的逻辑一个字节都不改。
    internal static class MyLibraryCards
    {
        // 预览图边长。卡片最大才到 200（放大档 size:6，CardContentSize() 里 Max(24, logicalW-8)），
        // 所以源数据直接按最大档出；按放大档存，缩小档只是显示时把它压小。
        public const int ThumbPx = 200;

        // 我们伪造的 Block.id 从这开始往下走，绝不和站点真实条目的 id 撞上。
        public const int LocalIdBase = -1000000;
        /// <summary>
        /// Every card built here carries this category id, so this one value is what marks a card
        /// as local.
        /// </summary>
        public const int LocalCategoryId = -9999;

        // 把本地库里的每一条变成一张卡片。源文件不在了也照样出卡片——那说明它"失联"了。
        public static List<BlockCardViewModel> BuildAll()
        {
            // An exception while enumerating is swallowed, and the cards built up to that point
            // are still returned.
            var list = new List<BlockCardViewModel>();
            // A load failure is ignored, and whatever Entries currently holds is enumerated.
            try { MyLibrary.EnsureLoaded(); } catch { }
            // The index only advances for non-null entries, so synthetic ids stay consecutive: the
            // first card gets -1000000 and the second -1000001.
            int i = 0;
            try
            {
                foreach (var e in MyLibrary.Entries)
                {
                    if (e == null) continue;
                    var card = Build(e, i++);
                    if (card != null) list.Add(card);
                }
            }
            catch { }
            return list;
        }

        public static BlockCardViewModel Build(MyLibraryEntry e, int index)
        {
            if (e == null) return null;
            string footer;
            bool footerWarn;
            // The footer checks run in priority order: a missing source file outranks preview
            // state, so a lost file never shows the normal label.
            if (!MyLibrary.FileExists(e)) { footer = "文件已经丢了"; footerWarn = true; }
            else if (MyLibraryPreview.Get(e.Id) != null) { footer = "我的图库"; footerWarn = false; }
            else { footer = "右键可重建预览"; footerWarn = false; }
            // Id is LocalIdBase minus the index (index 3 gives -1000003), while Code keeps the
            // entry's own string id for lookups. Every local card is 2D only.
            var card = new BlockCardViewModel
            {
                Id = LocalIdBase - index,
                Code = e.Id,
                Name = e.DisplayName,
                Spec = SpecText(e),
                Has2d = true, Has3d = false,
                CategoryId = LocalCategoryId,
                CanDownload = true,
                MyEntry = e,
                CardFooter = footer, CardFooterWarn = footerWarn,
            };
            // If sizing throws, the card keeps whatever size it was created with.
            try { card.UpdateCardSize(PaletteView.CardMode); } catch { }
            card.ThumbImage = Thumb(e);
            return card;
        }

        // 预览图按放大档出（200px）即可，缩小档交给显示层压小。
        public static System.Windows.Media.ImageSource Thumb(MyLibraryEntry e)
        {
            return MyLibThumb.ForEntry(e, ThumbPx);
        }

        public static string SpecText(MyLibraryEntry e)
        {
            if (e == null) return "";
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(e.GroupKey)) parts.Add(e.GroupKey);
            if (!string.IsNullOrEmpty(e.ViewLabel)) parts.Add(e.ViewLabel);
            // Whole-file entries show a fixed label instead of a block name, so this part is
            // always present even when group and view are empty.
            parts.Add(e.IsWholeFile ? "整个文件" : ("块：" + e.BlockName));
            if (e.BaseSet) parts.Add("基点 " + e.BasePointText);
            if (e.LeadSet) parts.Add("引线 " + e.LeadText);
            if (!MyLibrary.FileExists(e)) parts.Add("文件已丢失");
            // Parts are joined in a fixed order. An entry with a group, a block name and a base
            // point gives "group ｜ 块：name ｜ 基点 …".
            return string.Join(" ｜ ", parts.ToArray());
        }
    }

    // 右键菜单的一行：有 Children 时作为子菜单。
    internal sealed class MyLibMenuRow
    {
        public string Text;
        public Action OnClick;
        public List<MyLibMenuRow> Children;   // 非空则作为子菜单
    }

    // 分组选择的上下文：现有分组名、移入时触发、新建时触发。由调用方准备。
    internal sealed class MyLibGroupChoice
    {
        public List<string> Groups;
        public Action<string> OnMoveTo;
        public Action OnCreateNew;
    }

    internal static class MyLibEntryActions
    {
        /// <summary>
        /// The rebuild-preview and open-location rows are added even for a null entry, because
        /// their handlers return early on null. The remove row is always added last.
        /// </summary>
        public static List<MyLibMenuRow> BuildMenu(MyLibraryEntry e, BlockInsertService svc,
            Action<string> status, Action afterChange,
            MyLibGroupChoice groupChoice = null)
        {
            var rows = new List<MyLibMenuRow>();
            rows.Add(new MyLibMenuRow { Text = "重建预览", OnClick = () => RebuildPreview(e, status, afterChange) });
            rows.Add(new MyLibMenuRow { Text = "打开文件位置", OnClick = () => OpenFileLocation(e, status) });

            if (e != null)
            {
                // The label says reset instead of set when either the base point or the lead is
                // already stored.
                rows.Add(new MyLibMenuRow { Text = (e.BaseSet || e.LeadSet) ? "重设基点与引线…" : "设置基点与引线…",
                                            OnClick = () => SetBasePoint(e, svc, status, afterChange) });
                if (e.BaseSet)
                    rows.Add(new MyLibMenuRow { Text = "只清除基点（当前 " + e.BasePointText + "）",
                                                OnClick = () => ClearBasePoint(e, status, afterChange) });
                if (e.LeadSet)
                    rows.Add(new MyLibMenuRow { Text = "只清除引线设置（当前 " + e.LeadText + "）",
                                                OnClick = () => ClearLead(e, status, afterChange) });
            }

            // The group submenu appears only when the caller supplies a MyLibGroupChoice.
            if (groupChoice != null)
            {
                // 「添加到分组」放在「从我的图库移除」上面：移除是危险动作，菜单里要让它待在最底下，
                // 也免得点「添加到分组」时鼠标顺着往下滑就点到移除上
                rows.Add(new MyLibMenuRow { Text = "添加到分组", Children = BuildGroupSubMenu(e, groupChoice) });
            }
            rows.Add(new MyLibMenuRow { Text = "从我的图库移除", OnClick = () => Remove(e, status, afterChange) });
            return rows;
        }

        /// <summary>
        /// The create-new row always comes first. Then one row per non-empty group name follows,
        /// and an ungroup row is added only when the entry already has a group.
        /// </summary>
        private static List<MyLibMenuRow> BuildGroupSubMenu(MyLibraryEntry e, MyLibGroupChoice choice)
        {
            var rows = new List<MyLibMenuRow>();
            // The delegate is read once while the menu is built, so later changes to choice do not
            // affect rows already created.
            var createNow = choice.OnCreateNew;
            rows.Add(new MyLibMenuRow { Text = "＋ 新建分组…", OnClick = () => { if (createNow != null) createNow(); } });
            var groups = choice.Groups;
            if (groups != null)
            {
                foreach (var raw in groups)
                {
                    // Each row's lambda captures its own group name through gn.
                    var gn = raw;
                    if (string.IsNullOrEmpty(gn)) continue;
                    // The entry's current group is found case-insensitively and marked with a
                    // leading dot.
                    bool current = e != null && string.Equals(e.GroupKey, gn, StringComparison.OrdinalIgnoreCase);
                    var move = choice.OnMoveTo;
                    rows.Add(new MyLibMenuRow { Text = (current ? "● " : "") + gn, OnClick = () => { if (move != null) move(gn); } });
                }
            }
            if (e != null && !string.IsNullOrEmpty(e.GroupKey))
            {
                var move = choice.OnMoveTo;
                // Moving to an empty string is how this row asks the caller to take the entry out
                // of its group.
                rows.Add(new MyLibMenuRow { Text = "移出分组", OnClick = () => { if (move != null) move(""); } });
            }
            return rows;
        }

        // ---- 各动作 ----

        public static void RebuildPreview(MyLibraryEntry e, Action<string> status, Action afterChange)
        {
            // A missing source file is reported before the wait cursor is shown.
            if (e == null) return;
            if (!MyLibrary.FileExists(e)) { Say(status, "源文件找不到了，没法生成预览：" + e.FilePath); return; }
            Mouse.OverrideCursor = Cursors.Wait;
            bool ok;
            // The finally block restores the cursor even if Rebuild throws; there is no catch, so
            // the exception still propagates.
            try { ok = MyLibraryPreview.Rebuild(e.Id); }
            finally { Mouse.OverrideCursor = null; }
            // The refresh runs whether or not the rebuild succeeded, so cards pick up the new
            // footer and thumbnail state either way.
            Changed(afterChange);
            if (ok) Say(status, "已重建预览：" + e.Id);
            else
            {
                // This default reason is replaced by the stored preview's Note when one exists.
                string why = "块里没有可画的几何";
                try
                {
                    var p = MyLibraryPreview.Get(e.Id);
                    if (p != null && !string.IsNullOrEmpty(p.Note)) why = p.Note;
                }
                catch { }
                Say(status, "这条没能生成预览（" + why + "）。插入照旧能用，只是卡片上没有图形。");
            }
        }

        public static void OpenFileLocation(MyLibraryEntry e, Action<string> status)
        {
            if (e == null) return;
            if (!MyLibrary.FileExists(e)) { Say(status, "源文件找不到了：" + e.FilePath); return; }
            try
            {
                // The /select switch opens the folder with the file highlighted. The path is
                // quoted so that spaces survive.
                System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + e.FilePath + "\"");
            }
            catch (Exception ex) { Say(status, "打开文件夹失败：" + ex.Message); }
        }

        public static void SetBasePoint(MyLibraryEntry e, BlockInsertService svc, Action<string> status, Action afterChange)
        {
            if (e == null) return;
            // 必须先把键盘焦点交回 AutoCAD 画布再去拾点：
            // 不这么做的话，AutoCAD 那次主动激活会把自定义面板顶掉，
            // 用户要再手动点一下它才能继续用。
            try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            // 插进去会放大的那档就是面板当前的缩放档，校准记录的「插进去时放大到几倍」直接用它。
            double scale = 1.0;
            // The insert service's current scale is used when available; otherwise 1.0 stays.
            try { if (svc != null) scale = svc.Scale; } catch { }
            // The capture result's message is always shown. The editor echo and the refresh below
            // happen only when Saved is true.
            var capture = MyLibBasePointCapture.Capture(e, svc, scale, null);
            Say(status, capture.Message);
            if (!capture.Saved) return;
            try
            {
                // The editor echo is optional: with no active document, or on any error, it is
                // skipped silently.
                Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    doc.Editor.WriteMessage("\n[ peltaren ] 我的图库条目 " + e.Id + " 基点 = " + e.BasePointText
                        + (capture.LeadSet ? "｜引线 = " + e.LeadText : "｜引线未改") + "（相对块自身；只影响以后的插入，已插到图上的不动）");
            }
            catch { }
            Changed(afterChange);
        }

        public static void ClearBasePoint(MyLibraryEntry e, Action<string> status, Action afterChange)
        {
            if (e == null) return;
            if (!e.BaseSet) { Say(status, "这一条本来就没设基点。"); return; }
            // The in-memory entry is edited first and then persisted by Update. If Update fails,
            // only the error is reported and no refresh happens.
            e.BaseSet = false;
            e.BaseX = 0; e.BaseY = 0; e.BaseZ = 0;
            // The "s" format with the invariant culture gives a sortable yyyy-MM-ddTHH:mm:ss
            // timestamp that does not depend on the machine's locale.
            e.BaseAdjustAt = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
            string err;
            if (!MyLibrary.Update(e, out err)) { Say(status, "清除失败：" + err); return; }
            Say(status, "已清除基点：" + e.Id + "（回到「用块自身原点」的老做法）");
            Changed(afterChange);
        }

        public static void ClearLead(MyLibraryEntry e, Action<string> status, Action afterChange)
        {
            if (e == null) return;
            if (!e.LeadSet) { Say(status, "这一条本来就没设引线。"); return; }
            // The lead flag, angle and length factor are reset together before the entry is saved.
            e.LeadSet = false;
            e.LeadDeg = 0;
            e.LeadLenK = 100;
            e.LeadAdjustAt = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
            string err;
            if (!MyLibrary.Update(e, out err)) { Say(status, "清除引线设置失败：" + err); return; }
            Say(status, "已清除引线设置：" + e.Id + "（以后插入走面板当前的引线设置）");
            Changed(afterChange);
        }

        public static void Remove(MyLibraryEntry e, Action<string> status, Action afterChange)
        {
            if (e == null) return;
            var ok = MessageBox.Show("从「我的图库」移除这一条？\n\n代号：" + e.Id + "\n名称：" + e.DisplayName +
                                     "\n\n只会从图库列表里拿掉，你的 dwg 文件不会被删、也不会被改动。",
                                     "移除图块", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Anything other than Yes, including closing the box, cancels the removal.
            if (ok != MessageBoxResult.Yes) return;
            string err;
            if (MyLibrary.Remove(e.Id, out err))
            {
                // The preview is dropped only after a successful removal, and a failure to drop it
                // is ignored.
                try { MyLibraryPreview.Drop(e.Id); } catch { }
                Say(status, "已移除 " + e.Id + "（你的文件没动）"); Changed(afterChange);
            }
            else Say(status, "移除失败：" + err);
        }

        // 一次移除「多选」的全部条目：批量管理的健全性靠的是一次结算，
        // 不能让调用方循环单条 Remove（那样改 10 条就重写 10 次库文件）。
        public static void RemoveMany(IList<MyLibraryEntry> entries, Action<string> status, Action afterChange)
        {
            // A null list counts as empty, and null items are filtered out before counting.
            var list = entries == null ? new List<MyLibraryEntry>() : entries.Where(x => x != null).ToList();
            if (list.Count == 0) { Say(status, "还没勾选任何条目。"); return; }
            // At most three entries are listed. With five selected, three lines appear, followed
            // by a line saying two more.
            var names = list.Take(3).Select(x => "· " + x.Id + "  " + x.DisplayName).ToList();
            string listText = string.Join("\n", names.ToArray());
            if (list.Count > 3) listText += "\n… 另外还有 " + (list.Count - 3) + " 条";
            var ok = MessageBox.Show("从「我的图库」移除这 " + list.Count + " 条？\n\n" + listText +
                                     "\n\n只会从图库列表里拿掉，你的 dwg 文件不会被删、也不会被改动。"
                                     + "\n（删除前会自动备份一份索引，万一删错可以手工还原。）",
                                     "批量移除图块", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes) return;

            // 批量移除是可逆性最差的操作：先原样备份一份索引。
            string backup = null;
            // If the backup fails, backup stays null and the final message says the index was not
            // backed up.
            try { backup = MyLibrary.BackupIndex(); } catch { }

            var ids = list.Select(x => x.Id).ToList();
            string err;
            // All ids go to the library in one call. Any positive count counts as success even if
            // some ids were not removed.
            int removed = MyLibrary.RemoveMany(ids, out err);
            if (removed > 0)
            {
                // Previews are dropped for every requested id, not just for the count reported.
                foreach (var id in ids) { try { MyLibraryPreview.Drop(id); } catch { } }
                Say(status, "已移除 " + removed + " 条（你的文件没动）" + (string.IsNullOrEmpty(backup) ? "；索引备份没成功，删错了只能手工重加" : "；索引已备份"));
                Changed(afterChange);
            }
            else Say(status, "批量移除失败：" + (err ?? "未知原因"));
        }

        /// <summary>
        /// Callback exceptions are swallowed so that a failing status display cannot interrupt an
        /// action halfway.
        /// </summary>
        static void Say(Action<string> status, string msg) { try { if (status != null) status(msg); } catch { } }
        static void Changed(Action afterChange) { try { if (afterChange != null) afterChange(); } catch { } }
    }

    // 导入/导出/管理分组/添加图块。
    internal static class MyLibLibraryActions
    {
        public static void AddBlocks(Action<string> status, Action afterChange)
        {
            // 打开窗口前就把库顶进内存：窗口里的「贴进图库」要靠它识别块名会不会撞车，
            // 不顶上的话撞车检查永远看到空库，根本起不到拦住覆盖的作用
            try { MyLibrary.EnsureLoaded(); } catch { }

            MyLibAddDialog dlg; bool? ok;
            try
            {
                // The dialog gets the current group names, which is why the library is loaded
                // before this point.
                dlg = new MyLibAddDialog(MyLibrary.Groups());
                ok = ShowDialogSafe(dlg);
            }
            catch (Exception ex)
            {
                Say(status, "打开「添加图块」窗口失败：" + ex.Message);
                return;
            }
            // Cancelling, or confirming with no drafts, ends the method without any message.
            if (ok != true || dlg.Drafts == null || dlg.Drafts.Count == 0) return;

            var path = dlg.FilePath;
            bool fromDoc = dlg.FromCurrentDocument;

            var reqs = new List<Peltaren.Services.MyLibStore.StoreRequest>();
            foreach (var d in dlg.Drafts)
            {
                // A null block name becomes an empty string; the other draft fields pass through
                // unchanged.
                reqs.Add(new Peltaren.Services.MyLibStore.StoreRequest {
                    BlockName = d.BlockName ?? "", Name = d.Name, GroupKey = d.GroupKey, ViewLabel = d.ViewLabel, Note = d.Note,
                });
            }

            // 入库在图纸里开事务、读块定义、必要时改块——动到图形状态就得拿文档锁，
            // 不锁的话按钮点下去会直接报错「文档被锁定或不可写」。
            string commitErr = null;
            List<Peltaren.Services.MyLibStore.StoreOutcome> results = null;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The document lock is taken only when a document is active; otherwise the commit
                // runs without one.
                if (doc != null)
                {
                    using (doc.LockDocument())
                        results = Commit(dlg, reqs, path, fromDoc, out commitErr);
                }
                else
                {
                    results = Commit(dlg, reqs, path, fromDoc, out commitErr);
                }
            }
            catch (Exception ex)
            {
                Say(status, "入库失败：" + ex.Message);
                return;
            }

            var oks = new List<string>();
            var errs = new List<string>();
            int withPreview = 0;
            if (results != null)
            {
                foreach (var r in results)
                {
                    if (r.Ok)
                    {
                        oks.Add(r.EntryId);
                        // A success counts toward the preview total only when its preview exists
                        // and HasAny is true, and lookup failures are ignored.
                        try { var p = MyLibraryPreview.Get(r.EntryId); if (p != null && p.HasAny) withPreview++; } catch { }
                    }
                    else
                    {
                        errs.Add((string.IsNullOrEmpty(r.Name) ? "（整个文件）" : r.Name) + "：" + r.Error);
                    }
                }
            }
            // A commit-level error goes first, so it is the one shown when nothing was added.
            if (!string.IsNullOrEmpty(commitErr)) errs.Insert(0, commitErr);
            // The refresh runs even when every draft failed.
            Changed(afterChange);
            if (oks.Count > 0)
                Say(status, "已加入我的图库 " + oks.Count + " 条（" + string.Join("、", oks.ToArray()) + "），已生成预览 " + withPreview + " 条" + (errs.Count > 0 ? "；有 " + errs.Count + " 条没进去" : ""));
            else
                Say(status, "没能加入：" + (errs.Count > 0 ? errs[0] : "未知原因"));
        }

        // 平面自动处理的开关：窗口里有就用窗口的，没有就用偏好设置里的。
        private static List<Peltaren.Services.MyLibStore.StoreOutcome> Commit(MyLibAddDialog dlg,
            List<Peltaren.Services.MyLibStore.StoreRequest> reqs, string filePath, bool fromCurrentDoc, out string commitErr)
        {
            // The dialog's planar setting wins when a dialog is given; otherwise the saved
            // preference is used.
            bool planarAuto = dlg != null ? dlg.PlanarAuto : PreferencesService.GetMyLibPlanarAuto();
            return Peltaren.Services.MyLibStore.CommitDrafts(reqs, filePath, fromCurrentDoc, planarAuto, out commitErr);
        }

        public static void Export(string group, Action<string> status)
        {
            try
            {
                MyLibrary.EnsureLoaded();
                List<MyLibraryEntry> entries;
                string scope, scopeArg;
                // An empty group means the whole library, and the dialog is told the scope "all"
                // with no argument.
                if (string.IsNullOrEmpty(group)) { entries = MyLibrary.Entries.Where(x => x != null).ToList(); scope = "all"; scopeArg = null; }
                else { var g = group; entries = MyLibrary.Entries.Where(x => x != null && string.Equals(x.GroupKey ?? "", g, StringComparison.OrdinalIgnoreCase)).ToList(); scope = "group"; scopeArg = g; }
                // Nothing is opened for an empty selection; the message differs for the whole
                // library and for a single group.
                if (entries.Count == 0) { Say(status, string.IsNullOrEmpty(group) ? "「我的图库」现在是空的，没什么可导出的。" : "分组「" + group + "」里还没有图块。"); return; }

                var dlg = new MyLibExportDialog(entries, scope, scopeArg);
                ShowDialogSafe(dlg);
                if (dlg.Exported) Say(status, "图库包已导出。换电脑时在那边点「导入」选这个包即可。");
            }
            catch (Exception ex) { Say(status, "导出出了点问题：" + ex.Message); }
        }

        public static void Import(Action<string> status, Action afterChange)
        {
            try
            {
                var dlg = new MyLibImportDialog();
                ShowDialogSafe(dlg);
                if (!dlg.Imported) return;
                // The refresh and message happen only when the dialog reports a completed import.
                Changed(afterChange);
                Say(status, "图库已导入，现在看到的是全部图块。");
            }
            catch (Exception ex) { Say(status, "导入出了点问题：" + ex.Message); }
        }

        public static void ManageGroups(Action<string> status, Action afterChange)
        {
            try
            {
                MyLibrary.EnsureLoaded();
                var dlg = new MyLibGroupDialog();
                ShowDialogSafe(dlg);
                // Closing without changes still reports a status, but no refresh happens.
                if (!dlg.Changed) { Say(status, "分组没有变动。"); return; }
                Changed(afterChange);
                Say(status, "分组已更新。");
            }
            catch (Exception ex) { Say(status, "打开分组管理失败：" + ex.Message); }
        }

        // 新建分组的窗口：返回 null 表示取消。willMove>0 会在窗口里说明「创建后把这批块移进去」。
        public static string AskNewGroupName(int willMove, Action<string> status)
        {
            try
            {
                var dlg = new MyLibNewGroupDialog(willMove, "");
                ShowDialogSafe(dlg);
                // Cancelling and failing to open both return null; only the failure also writes a
                // status message.
                return dlg.Accepted ? dlg.GroupName : null;
            }
            catch (Exception ex) { Say(status, "打开「新建分组」窗口失败：" + ex.Message); return null; }
        }

        // 已有 Owner 的窗口直接 ShowDialog，否则交给 AutoCAD 的 ShowModalWindow。
        public static bool? ShowDialogSafe(Window dlg)
        {
            // A null window returns null instead of throwing.
            if (dlg == null) return null;
            if (dlg.Owner != null) return dlg.ShowDialog();
            // A window without an owner is shown through AutoCAD's modal window call instead of
            // plain ShowDialog.
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        }

        /// <summary>
        /// Unlike the entry-action version, this helper also skips null messages.
        /// </summary>
        static void Say(Action<string> status, string msg) { if (status != null && msg != null) { try { status(msg); } catch { } } }
        static void Changed(Action afterChange) { try { if (afterChange != null) afterChange(); } catch { } }
    }
}
