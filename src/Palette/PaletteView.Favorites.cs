/*
 * Restores saved panel preferences into static fields and services, and stores the category column
 * width after the splitter is dragged. It builds an About dialog from server-supplied settings;
 * the dialog can download a QR image and run an update check. It keeps favorite groups and a
 * most-recently-used list of block ids in a JSON file under local application data. It also finds
 * a front-view block definition in a drawing and strips view suffixes from block codes. The leader
 * and scale values are static, so every PaletteView instance shares them. AddRecent rewrites the
 * whole favorites file on each call, and LoadFavoritesAndRecent replaces the in-memory collections
 * only with valid data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Peltaren.Services;

namespace Peltaren.Palette
{
    public partial class PaletteView : System.Windows.Controls.UserControl
    {
        #region 偏好加载

        /// <summary>
        /// Copies the last-used preferences into live state, repairing bad values. A leader mode
        /// outside 0–2 becomes 0, a non-positive leader length becomes 100.0, and a null angle
        /// table becomes a fresh table. PushLeaderToService runs only after all three leader values
        /// are assigned.
        /// </summary>
        private void ApplyLoadedPreferences()
        {
            var p = PreferencesService.Current.LastUsed;
            LetterAssignments.LabelHeight = p.LabelHeight;
            // With no InsertService the saved scale is not applied at all.
            if (InsertService != null) InsertService.Scale = p.Scale;
            LtScaleValue = p.LtScale;
            LeaderMode = (p.LeaderMode >= 0 && p.LeaderMode <= 2) ? p.LeaderMode : 0;
            LeaderLenK = p.LeaderLenK > 0 ? p.LeaderLenK : 100.0;
            LeaderAngles = p.LeaderAngles != null ? p.LeaderAngles.Clone()
                                                  : new Peltaren.Services.LeaderAngleTable();
            PushLeaderToService();
            // Each risky setter has its own empty catch, so one failing setting does not stop the
            // ones after it.
            try { LetterAssignments.AutoLabelEnabled = p.AutoLabelEnabled; } catch { }
            // Wipeout 释放态是 session 全局的：CAD 已存在隐藏 wipeout 时优先跟随 CAD，
            // 避免插件面板重开后把静态切换按钮刷回"显示"。
            if (!SyncWipeoutFromCad())
            {
                // The saved wipeout flag is used only when SyncWipeoutFromCad returns false.
                try { WipeoutHidden = p.WipeoutHidden; } catch { }
            }

            // Runs last so the switch state is refreshed after all the values above are set.
            try { RefreshSwitchState(); } catch { }
        }

        private void CategorySplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            try
            {
                // The width is clamped to 80–280 before saving: a 300-pixel column is stored as
                // 280 and a 50-pixel column as 80. Read or save failures are swallowed.
                double width = CategoryColumn.ActualWidth;
                if (width < 80) width = 80;
                if (width > 280) width = 280;
                PreferencesService.Current.CategoryPanelWidth = width;
                PreferencesService.Save();
            }
            catch { }
        }

        /// <summary>
        /// Builds and shows the About dialog. Hard-coded defaults are overridden by any about_*
        /// keys in settings. fetchError, when given, is shown as a red warning line. The dialog
        /// hosts the update-check controls, and they can run automatically when the dialog opens.
        /// </summary>
        private void ShowInfoWindow(System.Collections.Generic.Dictionary<string, object> settings, string fetchError)
        {
            // BtnAbout.Click 触发时置 true，读取后立即清零。
            bool autoCheck = _aboutAutoCheckUpdate;
            // The local copy decides below whether the update check is attached to the window's
            // Loaded event.
            _aboutAutoCheckUpdate = false;
            string title = "LORVITOR CAD家具制图插件";
            string author = "示例作者";
            string wechat = "sample_wechat_id";
            string website = "https://www.furniture-cad.example";
            string qrUrl = "";

            if (settings != null)
            {
                // A present key with a null value keeps the default through ??, but an empty
                // string replaces it. The QR and description keys are stricter and require a
                // non-empty value.
                if (settings.ContainsKey("about_title")) title = settings["about_title"]?.ToString() ?? title;
                if (settings.ContainsKey("about_author")) author = settings["about_author"]?.ToString() ?? author;
                if (settings.ContainsKey("about_wechat")) wechat = settings["about_wechat"]?.ToString() ?? wechat;
                if (settings.ContainsKey("about_website")) website = settings["about_website"]?.ToString() ?? website;
                if (settings.ContainsKey("about_qrcode"))
                {
                    var v = settings["about_qrcode"]?.ToString();
                    if (!string.IsNullOrEmpty(v)) qrUrl = v;
                }
            }

            // 如果 qrUrl 是相对路径，拼接服务器地址
            if (!string.IsNullOrEmpty(qrUrl) && !qrUrl.StartsWith("http"))
                qrUrl = _http.ServerUrl + qrUrl;

            // The window is owned by this control's window and centred on it, so it opens over the
            // palette.
            var w = new Window
            {
                Owner = Window.GetWindow(this),
                Title = "关于 LORVITOR CAD家具制图插件",
                Width = 320, Height = 560,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(45, 55, 72))
            };

            var sp = new StackPanel { Margin = new Thickness(16) };

            sp.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // A fetch error takes precedence: the "API returned empty" notice appears only when
            // there is no error and settings is null.
            if (fetchError != null)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "⚠️ " + fetchError,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    Margin = new Thickness(0, 0, 0, 8),
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else if (settings == null)
            {
                sp.Children.Add(new TextBlock
                {
                    Text = "(api 返回空)",
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    Margin = new Thickness(0, 0, 0, 4)
                });
            }

            // Only show QR code when it's explicitly pushed from server
            if (!string.IsNullOrEmpty(qrUrl))
            {
                // The image bytes are downloaded synchronously here, before the dialog is shown.
                // Any exception replaces the image with a warning line giving the exception
                // message.
                try
                {
                    var qrImg = new Image { Width = 160, Height = 160, Stretch = Stretch.Uniform, Margin = new Thickness(0, 4, 0, 8) };
                    using (var wc = new WebClient())
                    using (var ms = new System.IO.MemoryStream(wc.DownloadData(qrUrl)))
                    {
                        System.Windows.Media.Imaging.BitmapImage bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        // OnLoad makes EndInit decode the whole stream immediately, so the
                        // MemoryStream can be disposed when the using block ends. Freeze makes the
                        // bitmap immutable.
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        qrImg.Source = bmp;
                    }
                    sp.Children.Add(qrImg);
                }
                catch (Exception ex) { sp.Children.Add(new TextBlock { Text = "⚠️ 二维码加载失败: " + ex.Message, FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(245, 158, 11)), Margin = new Thickness(0,0,0,4) }); }
            }

            // Only show description when pushed from server
            string desc = "";
            // The description follows the same rule as the QR code: it is shown only for a
            // present, non-empty value.
            if (settings != null)
            {
                if (settings.ContainsKey("about_description"))
                {
                    var v = settings["about_description"]?.ToString();
                    if (!string.IsNullOrEmpty(v)) desc = v;
                }
            }
            if (!string.IsNullOrEmpty(desc))
            {
                sp.Children.Add(new TextBlock
                {
                    Text = desc,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Margin = new Thickness(0, 4, 0, 12),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            var websiteBlock = new TextBlock
            {
                Text = website,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(45, 212, 191)),
                Margin = new Thickness(0, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            websiteBlock.MouseLeftButtonDown += (s, args) =>
            {
                try
                {
                    // Only absolute http or https URIs are opened in the shell. Any other text,
                    // such as a relative path, does nothing on click, and launch failures are
                    // swallowed.
                    if (Uri.TryCreate(website, UriKind.Absolute, out var uri)
                        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                        System.Diagnostics.Process.Start(new ProcessStartInfo(website) { UseShellExecute = true });
                }
                catch { }
            };
            sp.Children.Add(websiteBlock);

            sp.Children.Add(new TextBlock
            {
                Text = "作者: " + author,
                FontSize = 12,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 4)
            });
            sp.Children.Add(new TextBlock
            {
                Text = "微信: " + wechat,
                FontSize = 12,
                Foreground = Brushes.LightGray,
                Margin = new Thickness(0, 0, 0, 4)
            });
            sp.Children.Add(new TextBlock
            {
                Text = "索取授权码请联系作者微信",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
                Margin = new Thickness(0, 8, 0, 8)
            });

            // 版本号（静态显示）
            var lblUpdateStatus = new TextBlock
            {
                Text = "当前版本：v" + Commands.PluginVersion,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
                Margin = new Thickness(0, 4, 0, 4),
                TextAlignment = TextAlignment.Center,
                Visibility = Visibility.Collapsed,
            };
            // The status label, progress bar and detail label all start collapsed. They are handed
            // to RunUpdateCheckAsync together with the button and the window.
            sp.Children.Add(lblUpdateStatus);

            // 进度条（下载中显示）
            var prgUpdate = new ProgressBar
            {
                Height = 6,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Margin = new Thickness(0, 2, 0, 4),
                Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x25, 0x30)),
                Foreground = new SolidColorBrush(Color.FromRgb(0x2d, 0xd4, 0xbf)),
                BorderThickness = new Thickness(0),
                Visibility = Visibility.Collapsed,
            };
            sp.Children.Add(prgUpdate);

            var lblUpdateDetail = new TextBlock
            {
                Text = "",
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x94, 0xa3, 0xb8)),
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 0, 4),
                Visibility = Visibility.Collapsed,
            };
            sp.Children.Add(lblUpdateDetail);

            var btnCheckUpdate = new Button
            {
                Content = "检查更新",
                Padding = new Thickness(20, 6, 20, 6),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(45, 212, 191)),
                Foreground = ColorHelper.InkOnAccent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 4),
            };
            // A manual click runs the same check that the Loaded handler below runs, with the same
            // controls.
            btnCheckUpdate.Click += async (s, args) =>
            {
                await RunUpdateCheckAsync(btnCheckUpdate, lblUpdateStatus, prgUpdate, lblUpdateDetail, w);
            };
            sp.Children.Add(btnCheckUpdate);

            var closeBtn = new Button
            {
                Content = "关闭",
                Width = 60,
                HorizontalAlignment = HorizontalAlignment.Right,
                Background = new SolidColorBrush(Color.FromRgb(45, 212, 191)),
                Foreground = ColorHelper.InkOnAccent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // Closing only closes the dialog. ShowInfoWindow has no result to return.
            closeBtn.Click += (s, args) => w.Close();
            sp.Children.Add(closeBtn);

            w.Content = sp;

            // 菜单栏"关于"按钮触发：窗口一 Loaded 就自动跑一次检查更新
            // 买家不需要再考虑点两下——打开关于 = 检查更新，瞬间看到结果/进度。
            // 下载进度事件直接更新 sp 内的 ProgressBar，用 closure 捕获引用。
            if (autoCheck)
            {
                var chkBtn = btnCheckUpdate;
                var stLabel = lblUpdateStatus;
                var pgBar = prgUpdate;
                var dtLabel = lblUpdateDetail;
                // The Loaded handler starts the check only after the dialog is shown, so it runs
                // while the modal window is open. Any exception from the check is swallowed here.
                w.Loaded += async (s, args) =>
                {
                    try { await RunUpdateCheckAsync(chkBtn, stLabel, pgBar, dtLabel, w); }
                    catch { /* UI 已注入 status，失败自身负责 */ }
                };
            }

            // This call is made after all children are added and the optional Loaded handler is
            // attached, so everything is in place before the dialog appears.
            ShowDialogSafe(w);
        }

        #endregion

        #region 收藏夹 / 最近使用

        // Force tree to re-render with favorite-group substructure
        private void RefreshFavoritesTree()
        {
            // Finds the first top-level item whose Tag is the int -1 and rebuilds its children,
            // one item per key of _favoriteGroups. Each child's header shows the group's id count
            // and its Tag holds the group name. The method returns after that item, and if no item
            // matches, nothing changes.
            foreach (var item in CategoryTree.Items)
            {
                if (!(item is TreeViewItem tvi)) continue;
                var tag = tvi.Tag;
                if (tag is int && (int)tag == -1)
                {
                    // Favorites branch — rebuild its sub-items from _favoriteGroups
                    tvi.Items.Clear();
                    foreach (var group in _favoriteGroups.Keys)
                    {
                        var fgItem = new TreeViewItem();
                        fgItem.Header = BuildCategoryHeader(group, _favoriteGroups[group].Count,
                            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x94, 0xa3, 0xb8)),
                            false, false, null);
                        fgItem.Tag = group;
                        fgItem.FontSize = 11;
                        tvi.Items.Add(fgItem);
                    }
                    return;
                }
            }
        }

        /// <summary>切换到最近使用列表。</summary>
        private void BtnRecent_Click(object sender, RoutedEventArgs e)
        {
            // Resets the active favorite group to its default name, then refreshes the grid, so
            // returning to favorites later starts from that group.
            _showFavorites = false;
            _showRecent = true;
            _activeFavoriteGroup = "默认";
            RefreshBlockGrid();
        }

        /// <summary>
        /// Keeps a move-to-front list capped at 30 entries. For example, [5, 7, 9] plus 7 gives [7,
        /// 5, 9]. A new id added to a full list of 30 first makes 31 entries, then the last one is
        /// dropped. Every call also saves to disk.
        /// </summary>
        private void AddRecent(int blockId)
        {
            _recentUsed.Remove(blockId);
            _recentUsed.Insert(0, blockId);
            if (_recentUsed.Count > 30) _recentUsed.RemoveRange(30, _recentUsed.Count - 30);
            SaveFavoritesAndRecent();
        }
        /// <summary>
        /// Resolves to a folder named Peltaren under the user's local application data, holding
        /// favorites.json.
        /// </summary>
        private string GetFavoritesPath() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltaren", "favorites.json"); }
        private void LoadFavoritesAndRecent()
        {
            // Any read or parse failure is swallowed and the current collections are kept.
            // Favorite groups are replaced only by a non-empty dictionary, so an empty saved set
            // leaves the in-memory groups in place. The recent list is copied into a new List.
            try { string p = GetFavoritesPath(); if (File.Exists(p)) { var d = Peltaren.Services.SimpleJson.Deserialize<FavoritesData>(File.ReadAllText(p)); if (d?.FavGroups != null && d.FavGroups.Count > 0) _favoriteGroups = d.FavGroups; if (d?.Recent != null) _recentUsed = new List<int>(d.Recent); } } catch { }
        }
        private void SaveFavoritesAndRecent()
        {
            // The directory is created first so that WriteAllText does not fail on a first run.
            // The whole file is rewritten each time, and failures are swallowed.
            try { string dir = Path.GetDirectoryName(GetFavoritesPath()); if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); var d = new FavoritesData { FavGroups = _favoriteGroups, Recent = _recentUsed }; File.WriteAllText(GetFavoritesPath(), Peltaren.Services.SimpleJson.Serialize(d)); } catch { }
        }
        /// <summary>
        /// This is the JSON shape of favorites.json: group name to block ids, plus the recent ids
        /// with the newest first.
        /// </summary>
        private class FavoritesData { public Dictionary<string, List<int>> FavGroups { get; set; } public List<int> Recent { get; set; } }

        /// <summary>Apply "快捷收藏" for the card under the context menu.</summary>
        private void FavQuickForMenuCard()
        {
            // Works on the card that opened the context menu. It does nothing if that card is
            // missing or its DataContext is not a BlockCardViewModel.
            var bvm = _menuCardBorder?.DataContext as BlockCardViewModel;
            if (bvm == null) return;
            FavQuickForCard(bvm);
        }
        #endregion

        /// <summary>
        /// These public fields are static, so every PaletteView instance sees the same values.
        /// </summary>
        public static string CardMode = "small";

        public static double LtScaleValue = 1.0;

        /// <summary>
        /// ApplyLoadedPreferences overwrites these three leader fields, keeping LeaderMode within
        /// 0–2 and LeaderLenK positive.
        /// </summary>
        public static int LeaderMode = 0;
        public static double LeaderLenK = 100.0;
        public static Peltaren.Services.LeaderAngleTable LeaderAngles = new Peltaren.Services.LeaderAngleTable();

        /// <summary>
        /// These ghost-block fields are static and start with the default values shown.
        /// </summary>
        private static string _ghostBlockCode = "";
        private static string _ghostBlockName = "";
        private static Autodesk.AutoCAD.DatabaseServices.ObjectId _ghostDefId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        private static Autodesk.AutoCAD.Geometry.Point3d _ghostPosition = Autodesk.AutoCAD.Geometry.Point3d.Origin;
        private static string _ghostView = "F";
        private static bool _wipeoutHidden = true;

        /// <summary>
        /// ViewButtonItem holds the data for one view button: the view code, its label, the
        /// thumbnail path, the loaded image and the box size.
        /// </summary>
        private class ViewButtonItem
        {
            public string View { get; set; }
            public string Label { get; set; }
            public string ThumbPath { get; set; }
            public System.Windows.Media.ImageSource Source { get; set; }
            public double BoxSize { get; set; }
        }

        // ---- Simple helper for folding plot_ref code → F line
        private static string FindFrontBlockName(Autodesk.AutoCAD.DatabaseServices.Database db, string baseCode)
        {
            // Exact names are tried first, in this order. For base "AB12" that is "AB12-2D-F",
            // then "AB12-F", then "AB122D-F".
            string[] candidates = { baseCode + "-2D-F", baseCode + "-F", baseCode + "2D-F" };
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (Autodesk.AutoCAD.DatabaseServices.BlockTable)tr.GetObject(
                    db.BlockTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (string name in candidates)
                {
                    if (bt.Has(name))
                    {
                        // The transaction is committed before each early return. Only reads
                        // happen, so nothing in the drawing changes.
                        tr.Commit();
                        return name;
                    }
                }
                // Fallback prefix scan in block-table order; the first non-anonymous match is
                // returned. The base code must be followed by '-' or '_', so "AB123-F" is not
                // taken for base "AB12".
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in bt)
                {
                    var btr = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                        as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                    if (btr == null || btr.IsAnonymous) continue;
                    string name = btr.Name;
                    if ((name.StartsWith(baseCode + "-", StringComparison.OrdinalIgnoreCase) || name.StartsWith(baseCode + "_", StringComparison.OrdinalIgnoreCase))
                        && (name.EndsWith("-F", StringComparison.OrdinalIgnoreCase)
                            || name.EndsWith("-f", StringComparison.OrdinalIgnoreCase)))
                    {
                        tr.Commit();
                        return name;
                    }
                }
                tr.Commit();
            }
            // Returns null when neither the exact names nor the prefix scan finds a match.
            return null;
        }

        /// <summary>Strip trailing view / dimension suffixes (e.g. "-F", "_2D") from a block code.</summary>
        internal static string StripViewSuffix(string s)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Removes one trailing suffix: a run of '-' or '_', optional digits, then one of D, F,
            // X, A or B in either case. "AB12-F" and "AB12_2D" both become "AB12". Without a
            // separator nothing is removed, so "AB12F" stays as it is.
            s = Regex.Replace(s, @"[-_]+\d*[DdFfXxAaBb]$", "");
            // This second pass catches a 2D/3D suffix exposed by the first pass. "AB12-2D-F" loses
            // "-F" above and then "-2D" here, giving "AB12".
            s = Regex.Replace(s, @"[-_]+(2D|3D|2d|3d)$", "", RegexOptions.IgnoreCase);
            return s.Trim();
        }
    }
}
