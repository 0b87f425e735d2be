/*
 * Runs the palette's download and refresh actions. It downloads the selected block's files through
 * the sync service, then either runs a callback or inserts the block. It syncs letter label blocks
 * and hardware card numbers in the active drawing. It also regenerates a card's six views and
 * refreshes its thumbnail from the library manifest. The two download methods send their control
 * updates through Dispatcher.Invoke, and every method reads shared fields such as _selectedBlock,
 * _cache, _http and _manifest.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Models;
using Peltaren.Services;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Peltaren.Palette
{
    public partial class PaletteView : UserControl
    {
        /// <summary>下载选中图块的 3D 文件，成功后在界面线程执行 onDownloaded。</summary>
        private async Task Download3dAsync(string type, Action onDownloaded)
        {
            // The block's file hash and update time go to the service along with its id and code.
            // The result is a success flag plus an optional error text.
            var (ok, err) = await _sync.DownloadBlockAsync(_selectedBlock.Id, _selectedBlock.Code, type, _selectedBlock.FileHash, _selectedBlock.UpdatedAt);
            if (ok)
            {
                // onDownloaded runs only on success, and through the dispatcher so it may touch
                // controls.
                Dispatcher.Invoke(onDownloaded);
            }
            else
            {
                // A null or empty error gives the generic message; otherwise the service's text is
                // appended.
                Dispatcher.Invoke(() => ActionStatus.Text = string.IsNullOrEmpty(err) ? "3D 下载失败" : "3D 下载失败：" + err);
            }
        }

        private void ShowSelectedGhostPreview(string view)
        {
            ShowGhostPreview(_selectedBlock, view);
        }

        /// <summary>先下载选中图块，再刷新缓存状态并插入。</summary>
        private async Task DownloadAndInsertAsync(string type)
        {
            var (ok, err) = await _sync.DownloadBlockAsync(_selectedBlock.Id, _selectedBlock.Code, type, _selectedBlock.FileHash, _selectedBlock.UpdatedAt);
            if (ok)
            {
                Dispatcher.Invoke(() =>
                {
                    // Both the 2d and the 3d flags are re-read from the cache, not only the
                    // downloaded type, so the card reflects the newly stored file before DoInsert
                    // runs.
                    _selectedBlock.IsCached2d = _cache.IsCached(_selectedBlock.Code, "2d");
                    _selectedBlock.IsCached3d = _cache.IsCached(_selectedBlock.Code, "3d");
                    DoInsert(type, false);
                });
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    ActionStatus.Text = string.IsNullOrEmpty(err) ? "下载失败，图块文件不存在或网络异常" : "下载失败：" + err;
                });
            }
        }

        /// <summary>同步当前图纸里的字母标签块与五金卡编号，结果写到对话框状态行。</summary>
        private void SyncLetterBlocks(TextBlock dlgStatus)
        {
            // Colours used below: red (248,113,113) for failures, teal (94,234,212) for applied
            // changes, grey (201,209,219) when nothing changed.
            void SetDialogStatus(string text, byte r2, byte g2, byte b2)
            {
                dlgStatus.Text = text;
                dlgStatus.Foreground = new SolidColorBrush(Color.FromRgb(r2, g2, b2));
            }

            try
            {
                Document doc = AcadApp.DocumentManager.MdiActiveDocument;
                // Without an active drawing there is nothing to sync, so the method stops after
                // setting the dialog status.
                if (doc == null)
                {
                    SetDialogStatus("○ 需要先打开 DWG", 248, 113, 113);
                    return;
                }
                BlockInsertService.LetterSyncResult result;
                // Changing the database from the palette requires locking the document. The sync
                // runs in one transaction, which is committed even when the result reports an
                // error.
                using (doc.LockDocument())
                {
                    using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                    {
                        result = BlockInsertService.SyncLetterBlocksEx(doc.Database, tr);
                        tr.Commit();
                    }
                }
                try
                {
                    // Regen failures are ignored so the status lines below are still written.
                    doc.Editor.Regen();
                }
                catch
                {
                }
                try
                {
                    // Writing to ActionStatus is wrapped so a failure here cannot skip the dialog
                    // status update that follows.
                    ActionStatus.Text = result.Error != null ? "五金编号同步：有失败 " + result.Error : "五金编号同步完成：改动 " + result.Changed + " 处";
                }
                catch
                {
                }
                // Checks run in order: error, then changes made, then a drawing with no label
                // blocks and no cards, then already up to date. For example, Changed 0 with
                // LabelBlocks 3 and Cards 0 reaches the last branch.
                if (result.Error != null)
                {
                    SetDialogStatus("● 同步部分失败：" + result.Error, 248, 113, 113);
                }
                else if (result.Changed > 0)
                {
                    SetDialogStatus("● 已同步 " + result.Changed + " 处（字母块 " + result.LabelChanged + " / 五金卡 " + result.CardChanged + "）", 94, 234, 212);
                }
                else if (result.LabelBlocks == 0 && result.Cards == 0)
                {
                    SetDialogStatus("○ 当前图纸里没有字母标签块、也没有五金卡 —— 先插入五金让它自动编号", 201, 209, 219);
                }
                else
                {
                    SetDialogStatus("○ 图纸已是最新（字母块 " + result.LabelBlocks + " 个 / 五金卡 " + result.Cards + " 个，无需改动）—— 若图上字母仍是旧的，说明编号表没对上，请把这个提示发我", 201, 209, 219);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the lock, the transaction or the sync land here. In that case
                // Commit was not reached, so disposing the transaction discards its changes.
                SetDialogStatus("● 同步失败：" + ex.Message, 248, 113, 113);
                try
                {
                    ActionStatus.Text = "五金编号同步失败: " + ex.Message;
                }
                catch
                {
                }
            }
        }

        /// <summary>重出菜单所指卡片的六视图，并用库清单里的新数据刷新卡片缩略图。</summary>
        private async Task RegenSixViewsAsync(bool pickLocalDwg)
        {
            // The card that opened the context menu supplies the view model; without one the
            // method does nothing.
            var vm = _menuCardBorder?.DataContext as BlockCardViewModel;
            if (vm == null) return;

            string dwgPath = null;
            // When asked, the user picks the source dwg, and cancelling aborts. Otherwise the
            // remembered path is used, and it becomes null if the file no longer exists.
            if (pickLocalDwg)
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "选这个件（" + vm.Code + "）的源 dwg",
                    Filter = "AutoCAD 图形 (*.dwg)|*.dwg|所有文件 (*.*)|*.*",
                    CheckFileExists = true
                };
                if (dlg.ShowDialog() != true) return;
                dwgPath = dlg.FileName;
            }
            else
            {
                dwgPath = ThumbRegen.RememberedDwg(vm.Code);
                if (!string.IsNullOrEmpty(dwgPath) && !File.Exists(dwgPath))
                    dwgPath = null;
            }

            // The wait cursor is cleared in finally even if the regeneration throws. A false
            // result returns without refreshing the card.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (!await ThumbRegen.RegenAsync(_http, _cache, vm.Id, vm.Code, dwgPath, msg => ActionStatus.Text = msg))
                    return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }

            try
            {
                // The manifest is fetched again, and the block is matched by code ignoring case.
                var manifest = await _http.GetAsync<LibraryManifest>("/library/manifest", true);
                BlockInfo fresh = manifest?.Blocks?.FirstOrDefault(x => string.Equals(x.Code, vm.Code, StringComparison.OrdinalIgnoreCase));
                if (fresh != null)
                {
                    vm.Thumb2dUrl = fresh.Thumb2dUrl;
                    vm.Thumb2dViews = fresh.Thumb2dViews;
                    vm.FileHash = fresh.FileHash;
                    vm.UpdatedAt = fresh.UpdatedAt;

                    // Only the thumbnail URL and update time are copied into the palette's own
                    // manifest entry.
                    BlockInfo local = _manifest?.Blocks?.FirstOrDefault(x => string.Equals(x.Code, vm.Code, StringComparison.OrdinalIgnoreCase));
                    if (local != null)
                    {
                        local.Thumb2dUrl = fresh.Thumb2dUrl;
                        local.UpdatedAt = fresh.UpdatedAt;
                    }

                    if (!string.IsNullOrEmpty(fresh.Thumb2dUrl))
                    {
                        try
                        {
                            // The thumbnail is downloaded only when it is not cached yet. Download
                            // failures are swallowed so UpdateThumbImage still runs with whatever
                            // the cache holds.
                            if (_cache.GetCachedThumbnailPath(fresh.Thumb2dUrl) == null)
                            {
                                byte[] bytes = await _http.DownloadFileAsync(fresh.Thumb2dUrl);
                                _cache.CacheThumbnail(fresh.Thumb2dUrl, bytes);
                            }
                        }
                        catch
                        {
                        }
                    }
                    vm.UpdateThumbImage(_cache, false);
                }
                ActionStatus.Text = "已重出六视图：" + vm.Code + "（卡片已刷新）";
            }
            catch (System.Exception ex)
            {
                // Reaching here means the manifest refresh failed after the six views were already
                // regenerated.
                ActionStatus.Text = "六视图已重出，但面板刷新失败：" + ex.Message + "（切一下分类就会看到新图）";
            }
        }
    }
}
