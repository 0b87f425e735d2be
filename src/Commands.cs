/*
 * Sets up the plugin's AutoCAD entry points: start-up and shutdown hooks plus the commands
 * lorvitor, PELTAREN_SYNC, PELTAREN_LICENSE, MK6V and WPT. Initialize wires the shared services
 * once, in a fixed order, with each step isolated so that one failure does not stop the rest. It
 * stores the HTTP client in a static property that other code reads. MK6V turns two picked views
 * into six named blocks on a 2×3 grid and then erases the source geometry. WPT and the palette's
 * mask button both go through DoWipeoutToBack. The drawing commands pass a license gate before
 * their Core method runs, and they lock the document around their write transactions.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Peltaren.Palette;
using Peltaren.Services;
using Exception = System.Exception;

[assembly: ExtensionApplication(typeof(Peltaren.Commands))]

namespace Peltaren
{
    /// <summary>
    /// AutoCAD creates this class through the assembly-level ExtensionApplication attribute and
    /// calls Initialize when the dll loads and Terminate on shutdown; each CommandMethod below is
    /// an instance method AutoCAD invokes per command.
    /// </summary>
    public class Commands : IExtensionApplication
    {
        // 版本号读自程序集自身版本，绝不写死 —— 写死的话命令行
        // 会一直报旧版本号，让人误以为 dll 没更新。每次发版递增 AssemblyVersion 即可。
        public static readonly string PluginVersion = DetectPluginVersion();

        private static string DetectPluginVersion()
        {
            try
            {
                var v = typeof(Commands).Assembly.GetName().Version;
                if (v == null) return "0.0.0";
                return v.Revision > 0
                    ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"
                    : $"{v.Major}.{v.Minor}.{v.Build}";
            }
            catch { return "0.0.0"; }
        }

        /// <summary>插件的服务端客户端：启动时建，授权服务与面板共用。</summary>
        internal static PeltarenHttpClient Http { get; private set; }

        /// <summary>
        /// Each start-up step has its own try, so a failure skips only that step; the outer catch
        /// covers the greeting and anything unexpected, so loading never throws into AutoCAD.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // FILEDIA=1 makes file-prompting commands show dialogs. In the following step the
                // client is built first and handed to the license service and feature permissions;
                // if its constructor throws, Http stays null and neither of the other two runs.
                try { Application.SetSystemVariable("FILEDIA", 1); } catch { }
                // 授权：启动即建一次客户端与授权服务（读本地授权），命令、云端刷新与面板共用
                try { Http = new PeltarenHttpClient(); new LicenseService(Http); FeaturePermissions.Attach(Http); } catch { }

                // 首启种子：用内置数据初始化后台镜像
                try { HoleVizResources.EnsureSeeded(); } catch { }
                // 后台向云端拉一次最新数据
                try { HoleVizCloud.RefreshBackground(); } catch { }
                // 字母分配：启动即接管文档事件，并绑定已打开的图纸
                try { LetterAssignments.HookDocumentEvents(); } catch { }
                // Hooking document events first and binding the current drawing second covers both
                // drawings opened later and the one already open when the dll loads.
                try { LetterAssignments.EnsureBoundToActiveDocument(); } catch { }
                // BOM 表头：对接 FieldHook
                try { BomHeaderEntry.PlaceFieldHook = CommandsFrame.PlaceOrQueue; } catch { }
                // FRAME 码监听
                try { FrameMarkWatch.HookDocumentEvents(); } catch { }
                // Same hook-then-attach order as above; after it, preferences are loaded and the
                // quit hook is registered before the palette restore step runs.
                try { FrameMarkWatch.AttachActive(); } catch { }
                // 偏好设置：启动时读本地持久化的设置
                try { PreferencesService.Load(); } catch { }
                // 面板还原：注册 AutoCAD 退出钩子
                try { PaletteHost.HookQuitSampling(); } catch { }
                // 面板还原：还原到关闭前的显示状态
                try { PaletteHost.RestoreFromPreferences(); } catch { }

                // With no active document the greeting is simply not printed.
                Editor? ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\n星桥信息咨询工作室 www.studio.example LORVITOR CAD 家具制图插件 已就绪 输入命令lorvitor即可呼出插件面板\n");
            }
            catch { /* UI 可用性：初始化失败不影响图纸打开 */ }
        }

        /// <summary>
        /// Capture-and-persist runs before the palette is hidden, and each call is isolated so a
        /// failed save still lets the palette hide.
        /// </summary>
        public void Terminate()
        {
            // 兜底采集 —— 面板已加载时保存尺寸
            try { PaletteHost.CaptureAndPersist(); } catch { }
            try { PaletteHost.HidePalette(); } catch { }
        }

        /// <summary>LORVITOR — Palette 入口（含 LORVITOR_DIAG 诊断）。</summary>
        [CommandMethod("lorvitor")]
        public void TogglePalette()
        {
            // With diagnostics on, the dump replaces the version line; in both branches the
            // palette toggles afterwards, even if the output failed.
            if (DiagOn())
            {
                try { DumpDiagnostics(); } catch { }
            }
            else
            {
                // 无条件打印版本号：用户靠这一行确认自己加载的到底是不是新包
                try
                {
                    // No active document means no version line, but the toggle still follows.
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                        doc.Editor.WriteMessage($"\nLORVITOR CAD 家具制图插件 {PluginVersion}");
                }
                catch { }
            }
            PaletteHost.TogglePalette();
        }

        /// <summary>
        /// 面板内诊断开关。
        /// <para>只有值是 1/true/yes（大小写不敏感）才放行 —— 这样万一有残留
        /// LORVITOR_DIAG=0 一类脏值，不会强行开诊断。</para>
        /// </summary>
        private static bool DiagOn()
        {
            // Only exact matches after trimming pass: " yes " and "TRUE" turn diagnostics on,
            // while "0", "on", an empty value or an unset variable keep it off; an exception
            // reading the environment also means off.
            try
            {
                var v = Environment.GetEnvironmentVariable("LORVITOR_DIAG");
                if (v == null) return false;
                v = v.Trim();
                return v == "1"
                    || v.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || v.Equals("yes", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes to the active editor which dll file is loaded, its version, how many public
        /// methods carry a CommandMethod attribute, how many loaded assemblies have names
        /// resembling this plugin, the file's MD5 and write time, and the full list of global
        /// command names. DiagOn is checked again so a direct call prints nothing while the switch
        /// is off.
        /// </summary>
        private static void DumpDiagnostics()
        {
            if (!DiagOn()) return;
            try
            {
                var asm = typeof(Commands).Assembly;
                string loc = "?";
                try { loc = asm.Location; } catch { }
                string ver = "?";
                try { ver = asm.GetName().Version?.ToString() ?? "?"; } catch { }

                // Counts methods rather than attributes, since the inner break stops at the first
                // match; matching by type name instead of typeof means any attribute class with
                // that name is counted.
                int cnt = 0;
                string loadFail = "";
                try
                {
                    foreach (var t in asm.GetTypes())
                    {
                        try
                        {
                            foreach (var m in t.GetMethods())
                            {
                                foreach (var attr in m.GetCustomAttributes(false))
                                {
                                    if (attr.GetType().Name == "CommandMethodAttribute")
                                    { cnt++; break; }
                                }
                            }
                        }
                        catch (Exception te)
                        {
                            // A type whose methods cannot be reflected is recorded as its name
                            // plus exception type and skipped, so one broken type does not stop
                            // the count for the rest.
                            loadFail += t.FullName + "(" + te.GetType().Name + ") ";
                        }
                    }
                }
                catch (Exception te2)
                {
                    // If GetTypes itself throws, no type was visited, so cnt stays 0 and only this
                    // starred failure is recorded.
                    loadFail += "★GetTypes 整体失败:" + te2.GetType().Name;
                }

                // 同进程是不是同时加载了不止一份 dll
                string others = "";
                int others_cnt = 0;
                try
                {
                    foreach (var A in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        var an = A.GetName().Name;
                        // This is a case-insensitive substring match, so any assembly whose name
                        // contains "lorvitor" is counted, not just an exact name match.
                        if (an != null && an.IndexOf("lorvitor", StringComparison.OrdinalIgnoreCase) >= 0)
                        { others_cnt++; string al = "?"; try { al = A.Location; } catch { } others += "\n        · " + an + "  ⇒  " + al; }
                    }
                }
                catch { }

                // 再反射查一遍 DetailCommands 的命令数，单独拎出来看最直观
                int detailCmdCount = -1;
                // The lookup is by full name within this assembly only. -1 survives only when
                // GetType throws; an exception during the loop leaves a partial count instead.
                try
                {
                    var dt = asm.GetType("Peltaren.DetailCommands");
                    if (dt == null) detailCmdCount = -2;
                    else
                    {
                        detailCmdCount = 0;
                        foreach (var m in dt.GetMethods())
                            foreach (var attr in m.GetCustomAttributes(false))
                                if (attr.GetType().Name == "CommandMethodAttribute") { detailCmdCount++; break; }
                    }
                }
                catch { }

                // The editor is taken without a null check; with no active document the exception
                // falls to the outer catch and nothing is printed at all.
                Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\n[诊断] dll = " + loc);
                ed.WriteMessage("\n[诊断] 版本 = " + ver + " ；CommandMethod 总数 = " + cnt);
                ed.WriteMessage("\n[诊断] ★lorvitor 程序集共 " + others_cnt + " 份：" + others);
                ed.WriteMessage("\n[诊断] ★DetailCommands 可见命令数 = " + detailCmdCount + " （-1=反射异常　-2=找不到该类型）");
                if (loadFail.Length > 0)
                    ed.WriteMessage("\n[诊断] ★加载异常的类型：" + loadFail);

                // 把磁盘上这份 dll 的 md5 和写入时间打出来 ——
                // md5 变了 = 真换了新内容；md5 没变但时间戳新 = 没在跑你以为的那份
                try
                {
                    // Hashes the file found at the assembly's Location on disk, not the bytes
                    // loaded in memory; if that path cannot be resolved or opened, the failure
                    // line is printed instead.
                    string path = System.IO.Path.GetFullPath(loc);
                    var fi = new System.IO.FileInfo(path);
                    using (var fs = System.IO.File.OpenRead(path))
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    {
                        // The hash becomes lowercase hex with the dashes removed, 32 characters
                        // for MD5.
                        string h = BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "").ToLower();
                        ed.WriteMessage("\n[诊断] ★★磁盘 dll md5 = " + h + " ；写入时间 = " + fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                }
                catch (Exception e2)
                {
                    ed.WriteMessage("\n[诊断] ★★读 md5 失败：" + e2.Message);
                }

                // 顺着程序集所有 [CommandMethod] 拿一份完整注册名单
                try
                {
                    // GlobalName is read by reflection, again matching the attribute by type name
                    // and using only the first CommandMethod per method; a null name or failed
                    // read is skipped. Unlike the count above, one failing type aborts this whole
                    // listing and reports e3.
                    var names = new System.Collections.Generic.List<string>();
                    foreach (var t in asm.GetTypes())
                    {
                        foreach (var m in t.GetMethods())
                        {
                            foreach (var attr in m.GetCustomAttributes(false))
                            {
                                if (attr.GetType().Name != "CommandMethodAttribute") continue;
                                var prop = attr.GetType().GetProperty("GlobalName");
                                object g = null;
                                try { g = prop.GetValue(attr, null); } catch { }
                                if (g != null) names.Add(g.ToString());
                                break;
                            }
                        }
                    }
                    names.Sort();
                    var sb = new System.Text.StringBuilder();
                    // Contains is an exact, case-sensitive match, so each checked name must be
                    // spelled exactly as registered.
                    sb.Append("DETAIL=").Append(names.Contains("LORVITOR_DETAIL_RUN") ? "有" : "★无");
                    sb.Append("  PELTAREN_3D_DETAIL=").Append(names.Contains("PELTAREN_3D_DETAIL") ? "有" : "★无");
                    sb.Append("  PELTAREN_3D_STEP=").Append(names.Contains("PELTAREN_3D_STEP") ? "有" : "★无");
                    ed.WriteMessage("\n[诊断] ★★注册名核对：" + sb);
                    ed.WriteMessage("\n[诊断] ★全部 " + names.Count + " 个：" + string.Join(",", names.ToArray()));
                }
                catch (Exception e3)
                {
                    ed.WriteMessage("\n[诊断] ★列命令名失败：" + e3.Message);
                }
            }
            catch { }
        }

        /// <summary>命令行 PELTAREN_SYNC — 等价于面板里点「同步」。</summary>
        [CommandMethod("PELTAREN_SYNC")]
        public void ManualSync()
        {
            // 未授权时同步会一直被卡，看起来像命令没反应 —— 这里先把未授权/过期状态明确告诉用户
            PaletteHost.ShowPalette();
            // The palette is shown before the license check, so it opens even when sync is
            // refused. A failed status read leaves both flags false and lets sync proceed, and a
            // kicked device takes precedence over expiry in the message.
            bool kicked = false; bool expired = false;
            try { kicked = Services.LicenseService.IsKickedNow; expired = Services.LicenseService.IsExpiredNow; } catch { }
            if (kicked || expired)
            {
                Editor? ed = Application.DocumentManager.MdiActiveDocument?.Editor;
                ed?.WriteMessage("\n" + (kicked ? "这台设备已被下线，插件暂时不能用。重新登录或重新输入授权码即可恢复。"
                                                : "授权已过期，续期后自动恢复。请联系阿明续期") + "\n");
                return;
            }
            try
            {
                ClickSync();
            }
            catch { }
        }

        // WPF 只在这里出现：没有 WPF 的宿主里 ManualSync 照样能跑到这一步（这里抛出，上面接住）
        private static void ClickSync()
        {
            // Raises Click on the sync button so the same handler as the palette button runs; if
            // the palette view has not been created, View is null and nothing happens.
            Peltaren.Palette.PaletteHost.View?.BtnSync.RaiseEvent(
                new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }

        /// <summary>命令行 PELTAREN_LICENSE — 打开插件面板。</summary>
        [CommandMethod("PELTAREN_LICENSE")]
        public void Relicense()
        {
            // Only shows the palette; license entry happens inside it.
            Peltaren.Palette.PaletteHost.ShowPalette();
        }

        /// <summary>命令行 MK6V — 制作6视图（标准 Block 模式，2×3 布局）。
        /// 块名用完整编码，颜色/线宽/线型 ByBlock，所有实体在 0 层，块基点独立设置
        /// 工作流：
        ///   1) 框选 F（前）视图几何，点一个基点
        ///   2) 框选 B（后）视图几何，点一个基点
        ///   3) 输入块编码（如 CN-SK-15MM）
        ///   4) 一次性创建 F/B 块与旋转后的 L/R、T/U 块，排成 2×3 网格
        /// API：Block + DeepCloneObjects + Transaction。</summary>
        [CommandMethod("MK6V", CommandFlags.UsePickSet)]
        public void MakeSixViews()
        {
            // A null document ends silently, and the license gate runs before any prompt, so a
            // refusal leaves the drawing untouched.
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            if (!ExpiryGuard.Allow()) return;
            MakeSixViewsCore(doc);
        }

        /// <summary>MK6V 的主体（授权检查之后）。</summary>
        public void MakeSixViewsCore(Document doc)
        {
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // 图纸单位设为毫米
            try { db.Insunits = Autodesk.AutoCAD.DatabaseServices.UnitsValue.Millimeters; } catch { }

            // Units were set just above, before any prompt, so even a cancelled run leaves
            // INSUNITS at millimetres.
            try
            {
                // ── 步骤1：选 F 视图 + 基点 ──
                PromptSelectionOptions pso1 = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[1/4] 选择 F（前）视图的几何对象：",
                    MessageForRemoval = "\n取消选择：",
                    AllowDuplicates = false,
                };
                // AllowDuplicates false keeps an entity picked twice from entering the set twice.
                // Any non-OK status, including Escape, ends the command with a message and no
                // drawing changes.
                PromptSelectionResult selF = ed.GetSelection(pso1);
                if (selF.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nMK6V 已取消（F 视图未选择）");
                    return;
                }

                PromptPointResult baseFR = ed.GetPoint(new PromptPointOptions("\n[2/4] 选择 F 视图的基点："));
                if (baseFR.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nMK6V 已取消（F 基点未选择）");
                    return;
                }
                // This point becomes the origin of the F, L and T definitions, since all three are
                // built from the F selection.
                Point3d baseF = baseFR.Value;

                // ── 步骤2：选 B 视图 + 基点 ──
                PromptSelectionOptions pso2 = new PromptSelectionOptions
                {
                    MessageForAdding = "\n[3/4] 选择 B（后）视图的几何对象：",
                    MessageForRemoval = "\n取消选择：",
                    AllowDuplicates = false,
                };
                PromptSelectionResult selB = ed.GetSelection(pso2);
                if (selB.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nMK6V 已取消（B 视图未选择）");
                    return;
                }

                PromptPointResult baseBR = ed.GetPoint(new PromptPointOptions("\n[4/4] 选择 B 视图的基点："));
                if (baseBR.Status != PromptStatus.OK)
                {
                    ed.WriteMessage("\nMK6V 已取消（B 基点未选择）");
                    return;
                }
                // This point becomes the origin of the B, R and U definitions, which are built
                // from the B selection.
                Point3d baseB = baseBR.Value;

                // ── 步骤3：输入块编码 ──
                PromptStringOptions pstr = new PromptStringOptions(
                    "\n输入块编码（如 CN-SK-15MM）：")
                {
                    AllowSpaces = false,
                };
                PromptResult nameRes = ed.GetString(pstr);
                // A cancelled prompt or an empty or whitespace-only code stops before any block is
                // created.
                if (nameRes.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(nameRes.StringResult))
                {
                    ed.WriteMessage("\nMK6V 已取消（未输入编码）");
                    return;
                }
                // Normalises the code, e.g. "cn-sk-15mm" becomes "CN-SK-15MM", and the block names
                // then run from "CN-SK-15MM-2D-F" to "CN-SK-15MM-2D-U".
                string item = nameRes.StringResult.Trim().ToUpper().Replace(" ", "-");

                // ── 步骤4：创建 6 个块 + 插入排列 ──
                // 6 个块定义（2×3 布局）：
                //   T  U
                //   L  R
                //   F  B
                string[] blockNames = new[] { "F", "B", "L", "R", "T", "U" };
                // The three arrays are parallel by index. Entry i builds blockNames[i] from
                // selection baseSource[i], rotated by rotDeg[i] degrees about that selection's
                // base point, so L and T reuse the F geometry and R and U reuse B.
                string[] baseSource = new[] { "F", "B", "F", "B", "F", "B" };
                double[] rotDeg = new[] { 0.0, 0.0, -120.0, -120.0, 120.0, 120.0 };

                // 先计算 F+B 最大包围盒 + 留白
                double maxW = 1.0, maxH = 1.0;
                // maxW and maxH start at 1.0, so a selection with no measurable entity still gives
                // a positive size. Entities whose GeometricExtents throws are skipped, and this
                // read-only pass changes nothing.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var ssel in new[] { selF.Value, selB.Value })
                    {
                        Extents3d ext = new Extents3d();
                        bool first = true;
                        foreach (ObjectId id in ssel.GetObjectIds())
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            try
                            {
                                Extents3d e = ent.GeometricExtents;
                                if (first) { ext = e; first = false; }
                                else ext.AddExtents(e);
                            }
                            catch { }
                        }
                        if (!first)
                        {
                            double w = ext.MaxPoint.X - ext.MinPoint.X;
                            double h = ext.MaxPoint.Y - ext.MinPoint.Y;
                            maxW = Math.Max(maxW, w);
                            maxH = Math.Max(maxH, h);
                        }
                    }
                    tr.Commit();
                }
                // 尺寸放大 1.2 倍，留白取较大边的 0.3 倍
                maxW *= 1.2;
                maxH *= 1.2;
                // Example: F measures 600×400 and B 500×450, so maxW=600 and maxH=450. Scaled,
                // they are 720 and 540, margin = 720×0.3 = 216, and cellW=936, cellH=756. The
                // margin also spaces the grid below, while cellW and cellH only appear in the
                // summary.
                double margin = Math.Max(maxW, maxH) * 0.3;
                double cellW = maxW + margin;
                double cellH = maxH + margin;

                // Definitions, references and erasure of the sources all happen in one transaction
                // under the document lock, so an exception before Commit discards the whole
                // change.
                using (doc.LockDocument())
                {
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);

                        // 用 DeepCloneObjects 复制 F 和 B 的几何到新块
                        Dictionary<string, ObjectId> blockIds = new Dictionary<string, ObjectId>();
                        Dictionary<string, Extents3d> oriBlockBounds = new Dictionary<string, Extents3d>();

                        for (int i = 0; i < 6; i++)
                        {
                            string nm = blockNames[i];
                            SelectionSet ssel = (baseSource[i] == "F" ? selF : selB).Value;
                            Point3d bp = (baseSource[i] == "F" ? baseF : baseB);
                            double rad = rotDeg[i] * Math.PI / 180.0;

                            ObjectIdCollection ids = new ObjectIdCollection();
                            foreach (ObjectId id in ssel.GetObjectIds()) ids.Add(id);

                            string blkName = item + "-2D-" + nm;
                            // An existing block with this name is left as it is. It gets no id and
                            // no bounds here, so it is neither inserted nor centred. If all six
                            // exist, nothing is erased.
                            if (bt.Has(blkName)) continue; // 跳过已存在的块

                            var blk = new BlockTableRecord();
                            blk.Name = blkName;
                            var blkObj = bt.Add(blk);
                            tr.AddNewlyCreatedDBObject(blk, true);

                            // DeepCloneObjects 到新块中
                            IdMapping mapping = new IdMapping();
                            // Clones the selected source entities into the new definition and
                            // leaves the originals in model space until the cleanup step; false
                            // asks for immediate id translation.
                            db.DeepCloneObjects(ids, blk.ObjectId, mapping, false);

                            // 计算变换：平移（使基点在原点）→ 旋转
                            Matrix3d disp = Matrix3d.Displacement(
                                new Point3d(-bp.X, -bp.Y, -bp.Z).GetAsVector());
                            Matrix3d rotM = Matrix3d.Rotation(rad, Vector3d.ZAxis, Point3d.Origin);
                            // PreMultiplyBy composes rotM × disp, so each entity is first shifted
                            // to put the base point at the origin and then rotated about the
                            // origin. Example: with base (100,50), the point (200,50) goes to
                            // (100,0) and, at -120°, to about (-50,-86.6).
                            Matrix3d toBlk = disp.PreMultiplyBy(rotM);

                            // 收集克隆实体并变换 + 归入 0 层 + 设置 BYBLOCK
                            List<ObjectId> cloned = new List<ObjectId>();
                            // The definition was created empty in this iteration, so every id it
                            // now holds is one of the clones.
                            foreach (ObjectId clonedId in blk)
                                cloned.Add(clonedId);

                            var layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                            ObjectId layerId;
                            // Layer 0 is looked up on every pass and created only when missing;
                            // the table is upgraded just for the add and downgraded afterwards.
                            if (layerTable.Has("0"))
                                layerId = layerTable["0"];
                            else
                            {
                                var l0 = new LayerTableRecord();
                                l0.Name = "0";
                                layerTable.UpgradeOpen();
                                layerTable.Add(l0);
                                tr.AddNewlyCreatedDBObject(l0, true);
                                layerId = l0.ObjectId;
                                layerTable.DowngradeOpen();
                            }

                            bool first = true;
                            Extents3d eb = new Extents3d();
                            foreach (ObjectId ci in cloned)
                            {
                                var ent = tr.GetObject(ci, OpenMode.ForWrite) as Entity;
                                if (ent == null) continue;
                                // The transform comes before the extents are read, so eb holds
                                // bounds in block coordinates around the base point, and those
                                // bounds drive the grid layout later.
                                ent.TransformBy(toBlk);
                                ent.LayerId = layerId;
                                // ByBlock colour, lineweight and linetype make each inserted
                                // reference supply these properties to the geometry.
                                ent.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);
                                ent.LineWeight = LineWeight.ByBlock;
                                var ltab = (Autodesk.AutoCAD.DatabaseServices.LinetypeTable)
                                    tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                                ent.LinetypeId = ltab["ByBlock"];
                                try
                                {
                                    Extents3d e = ent.GeometricExtents;
                                    if (first) { eb = e; first = false; }
                                    else eb.AddExtents(e);
                                }
                                catch { }
                            }

                            // Every newly built block gets an id even when none of its clones had
                            // extents, but only measurable blocks get an entry in oriBlockBounds.
                            blockIds[nm] = blk.ObjectId;
                            if (!first)
                                oriBlockBounds[nm] = eb;

                            // 块内的 Wipeout 遮罩压到绘图次序最底层
                            try
                            {
                                // Reordering runs only when the definition has a draw order table;
                                // any failure is ignored and the block is kept.
                                var dot = blk.DrawOrderTableId;
                                if (dot != ObjectId.Null)
                                {
                                    var olist = new ObjectIdCollection();
                                    foreach (ObjectId cid in blk)
                                        if (tr.GetObject(cid, OpenMode.ForRead) is Wipeout)
                                            olist.Add(cid);
                                    if (olist.Count > 0)
                                        ((Autodesk.AutoCAD.DatabaseServices.DrawOrderTable)
                                            tr.GetObject(dot, OpenMode.ForWrite)).MoveToBottom(olist);
                                }
                            }
                            catch { }
                        }

                        // ── 在模型空间按 2×3 网格排列 ──
                        // 每列/每行按各视图实际尺寸定宽高
                        double[] sizeW = new double[2];
                        // Column width is the widest block in that column and row height the
                        // tallest in that row, both measured from the rotated block bounds.
                        double[] sizeH = new double[3];
                        string[][] grid = new[] {
                            new[] { "T", "U" }, new[] { "L", "R" }, new[] { "F", "B" }
                        };
                        // Row index 0 holds T/U and starts at Y=0, while row 2 holds F/B and sits
                        // highest because row starts grow along +Y.
                        for (int r = 0; r < 3; r++)
                            for (int c = 0; c < 2; c++)
                            {
                                if (oriBlockBounds.TryGetValue(grid[r][c], out var ob))
                                {
                                    sizeW[c] = Math.Max(sizeW[c], ob.MaxPoint.X - ob.MinPoint.X);
                                    sizeH[r] = Math.Max(sizeH[r], ob.MaxPoint.Y - ob.MinPoint.Y);
                                }
                            }
                        for (int c = 0; c < 2; c++)
                            if (sizeW[c] <= 0) sizeW[c] = maxW;
                        for (int r = 0; r < 3; r++)
                            if (sizeH[r] <= 0) sizeH[r] = maxH;

                        // 列起始 X、行起始 Y
                        double[] col0 = new[] { 0.0, sizeW[0] + margin };
                        // Example: sizeW = {600, 520} and margin 216 give column starts 0 and 816,
                        // and sizeH = {300, 280, 450} give row starts 0, 516 and 1012.
                        double[] row0 = new[] { 0.0, sizeH[0] + margin, sizeH[0] + margin + sizeH[1] + margin };

                        Dictionary<string, Point3d> target = new Dictionary<string, Point3d>();
                        for (int r = 0; r < 3; r++)
                            for (int c = 0; c < 2; c++)
                            {
                                string nm2 = grid[r][c];
                                // A name without bounds gets the bare cell corner; it is inserted
                                // only if its block was created in this run.
                                if (!oriBlockBounds.TryGetValue(nm2, out var ob))
                                {
                                    target[nm2] = new Point3d(col0[c], row0[r], 0);
                                    continue;
                                }
                                double sw = ob.MaxPoint.X - ob.MinPoint.X;
                                double sh = ob.MaxPoint.Y - ob.MinPoint.Y;
                                double cx = col0[c] + (sizeW[c] - sw) / 2.0;
                                double cy = row0[r] + (sizeH[r] - sh) / 2.0;
                                // Centres the block's extents in its cell, then subtracts the
                                // extents' minimum to get the insertion point. Example: cell X 0,
                                // width 600, block width 500 and MinPoint.X = -100 give cx = 50
                                // and insertion X = 150, so the left edge lands at 50.
                                target[nm2] = new Point3d(cx - ob.MinPoint.X, cy - ob.MinPoint.Y, 0);
                            }

                        var ms = (BlockTableRecord)tr.GetObject(
                            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                        // Only blocks created in this run get a reference, placed in blockNames
                        // order at their computed targets.
                        foreach (var nm2 in blockNames)
                        {
                            if (blockIds.ContainsKey(nm2))
                            {
                                var br = new BlockReference(target[nm2], blockIds[nm2]);
                                ms.AppendEntity(br);
                                tr.AddNewlyCreatedDBObject(br, true);
                            }
                        }

                        // ── 清理原始 F/B 视图对象 ──
                        var origIds = new HashSet<ObjectId>();
                        // The hash set merges both selections, so an entity picked for both F and
                        // B is erased only once.
                        foreach (ObjectId id in selF.Value.GetObjectIds()) origIds.Add(id);
                        foreach (ObjectId id in selB.Value.GetObjectIds()) origIds.Add(id);
                        // 模型空间里不属于本次新建块的块引用也一并清理
                        foreach (ObjectId id in ms)
                        {
                            // Model-space block references pointing at none of the blocks just
                            // built join the erase set too; other entity types outside the two
                            // selections stay.
                            if (!origIds.Contains(id))
                            {
                                var ent = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                                if (ent != null && !blockIds.ContainsValue(ent.BlockTableRecord))
                                    origIds.Add(id);
                            }
                        }
                        int removed = 0;
                        // Erasure only happens when at least one block was created, so a run where
                        // every name already existed leaves the sources and other references in
                        // place.
                        if (blockIds.Count > 0)
                        foreach (ObjectId id in origIds)
                        {
                            try
                            {
                                var ent = tr.GetObject(id, OpenMode.ForWrite) as Entity;
                                // Ids that are not entities, or whose open for write fails, are
                                // skipped and not counted in removed.
                                if (ent != null) { ent.Erase(); removed++; }
                            }
                            catch { }
                        }

                        tr.Commit();
                        ed.WriteMessage($"\n  清理了 {removed} 个旧实体和块引用");
                    }
                }

                // The summary lists rows as they appear on screen, with F/B on top because that
                // row has the largest Y.
                ed.WriteMessage("\n╔══════════════════════════════════╗");
                ed.WriteMessage($"\n║  ✓ MK6V 完成 → {item}");
                ed.WriteMessage("\n║");
                ed.WriteMessage("\n║  2×3 布局:  F  B");
                ed.WriteMessage("\n║             L  R");
                ed.WriteMessage("\n║             T  U");
                ed.WriteMessage($"\n║  间距: W={cellW:0} H={cellH:0}");
                ed.WriteMessage("\n║");
                ed.WriteMessage("\n║  下一步：");
                ed.WriteMessage("\n║  1. 截图 → 上传到后台缩略图");
                ed.WriteMessage($"\n║  2. SAVEAS → 保存为 {item}-2D.dwg");
                ed.WriteMessage("\n║  3. 在后台管理页上传此文件");
                ed.WriteMessage("\n║");
                ed.WriteMessage("\n║  图块规范已自动满足：");
                ed.WriteMessage("\n║  • 6 个块 (F/B/L/R/T/U)");
                ed.WriteMessage("\n║  • 0 层 + ByBlock 颜色/线宽/线型");
                ed.WriteMessage("\n║  • 块基点独立设置");
                ed.WriteMessage("\n║  • 单位 = mm (INSUNITS=4)");
                ed.WriteMessage("\n╚══════════════════════════════════╝");
            }
            catch (Exception ex)
            {
                // Any exception, from a prompt or the transaction, is reported in one line. The
                // aborted transaction leaves no blocks behind, though INSUNITS has already
                // changed.
                ed.WriteMessage($"\n✗ MK6V 失败: {ex.Message}");
            }
        }

        /// <summary>Sample boundary points from an entity for convex hull computation.</summary>
        private static void SampleEntityBoundary(
            Entity ent, List<Point2d> points, int segments, Transaction trB)
        {
            // Appends points that approximate the entity's outline in its own coordinate space;
            // segments sets the density for curves. Any failure, including one inside recursion,
            // is swallowed, and whatever was appended before it stays in the list.
            try
            {
                // A circle gives exactly segments points from 0 up to just short of 2π, so the
                // start point is not repeated; for example, 8 segments give a point every 45°.
                if (ent is Circle circ)
                {
                    var c = circ.Center;
                    double r = circ.Radius;
                    for (int i = 0; i < segments; i++)
                    {
                        double a = 2 * Math.PI * i / segments;
                        points.Add(new Point2d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                    }
                }
                else if (ent is Arc arc)
                {
                    var c = arc.Center;
                    double r = arc.Radius;
                    double sa = arc.StartAngle;
                    double ea = arc.EndAngle;
                    // An end angle below the start wraps past 2π: start 350° and end 10° become
                    // 350° to 370°, a 20° sweep, and segments+1 points include both ends.
                    if (ea < sa) ea += 2 * Math.PI;
                    for (int i = 0; i <= segments; i++)
                    {
                        double a = sa + (ea - sa) * i / segments;
                        points.Add(new Point2d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a)));
                    }
                }
                else if (ent is Ellipse ell)
                {
                    // Full ellipse
                    if (ell.EndAngle - ell.StartAngle >= 2 * Math.PI - 1e-6)
                    {
                        // An ellipse counts as full when its parameter span is within 1e-6 of 2π.
                        // Points use the major axis length along X and the minor axis length along
                        // Y around the centre.
                        var c = ell.Center;
                        var a = ell.MajorAxis.Length;
                        var b = ell.MinorAxis.Length;
                        for (int i = 0; i < segments; i++)
                        {
                            double t = 2 * Math.PI * i / segments;
                            points.Add(new Point2d(
                                c.X + a * Math.Cos(t),
                                c.Y + b * Math.Sin(t)));
                        }
                    }
                    else
                    {
                        // Elliptical arc
                        var c = ell.Center;
                        double sa = ell.StartAngle;
                        double ea = ell.EndAngle;
                        // The partial span uses the same wrap rule as arcs and includes both end
                        // parameters.
                        if (ea < sa) ea += 2 * Math.PI;
                        var a = ell.MajorAxis.Length;
                        var b = ell.MinorAxis.Length;
                        for (int i = 0; i <= segments; i++)
                        {
                            double t = sa + (ea - sa) * i / segments;
                            points.Add(new Point2d(
                                c.X + a * Math.Cos(t),
                                c.Y + b * Math.Sin(t)));
                        }
                    }
                }
                else if (ent is Polyline poly)
                {
                    // Lightweight polylines contribute their vertices only; bulge arcs between
                    // vertices are not sampled.
                    int n = poly.NumberOfVertices;
                    for (int i = 0; i < n; i++)
                        points.Add(poly.GetPoint2dAt(i));
                }
                else if (ent is Polyline2d poly2d)
                {
                    // Old-style 2D polylines are read vertex by vertex through the caller's
                    // transaction.
                    foreach (ObjectId vid in poly2d)
                    {
                        if (trB.GetObject(vid, OpenMode.ForRead) is Vertex2d v)
                            points.Add(new Point2d(v.Position.X, v.Position.Y));
                    }
                }
                else if (ent is Line line)
                {
                    // A line contributes its two endpoints.
                    points.Add(new Point2d(line.StartPoint.X, line.StartPoint.Y));
                    points.Add(new Point2d(line.EndPoint.X, line.EndPoint.Y));
                }
                else if (ent is BlockReference br)
                {
                    // Recurse into nested block
                    var btr = trB.GetObject(br.BlockTableRecord, OpenMode.ForRead)
                        as BlockTableRecord;
                    if (btr != null)
                    {
                        // Nested entities are sampled in definition coordinates into a separate
                        // list, then mapped through BlockTransform, so deeper nesting is resolved
                        // one reference at a time.
                        var m = br.BlockTransform;
                        var nestedPts = new List<Point2d>();
                        foreach (ObjectId nid in btr)
                        {
                            if (nid == br.ObjectId) continue; // prevent self-reference loop
                            var nested = trB.GetObject(nid, OpenMode.ForRead) as Entity;
                            if (nested != null)
                                SampleEntityBoundary(nested, nestedPts, segments, trB);
                        }
                        foreach (var p in nestedPts)
                        {
                            var wp = new Point3d(p.X, p.Y, 0).TransformBy(m);
                            points.Add(new Point2d(wp.X, wp.Y));
                        }
                    }
                }
                else
                {
                    // Fallback: use bounding box corners
                    try
                    {
                        // Other entity types give their four bounding-box corners, or nothing if
                        // the extents cannot be computed.
                        var e = ent.GeometricExtents;
                        points.Add(new Point2d(e.MinPoint.X, e.MinPoint.Y));
                        points.Add(new Point2d(e.MaxPoint.X, e.MinPoint.Y));
                        points.Add(new Point2d(e.MaxPoint.X, e.MaxPoint.Y));
                        points.Add(new Point2d(e.MinPoint.X, e.MaxPoint.Y));
                    }
                    catch { }
                }
            }
            catch { /* Entity not boundary-sampleable, skip silently */ }
        }

        /// <summary>Andrew monotone chain convex hull.</summary>
        private static List<Point2d> ConvexHull(List<Point2d> pts)
        {
            // NaN coordinates are dropped and exact duplicates removed; two or fewer remaining
            // points are returned unchanged, so a caller may get a point, a segment or an empty
            // list.
            var unique = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(pts, p => !double.IsNaN(p.X) && !double.IsNaN(p.Y))));
            if (unique.Count <= 2) return unique;

            // Sorting by X and then Y puts the leftmost-lowest point first and the
            // rightmost-highest point last, where the two chains meet.
            unique.Sort((a, b) => a.X == b.X ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));

            var lower = new List<Point2d>();
            foreach (var p in unique)
            {
                // A non-positive cross product means a clockwise turn or a collinear point, so
                // collinear points are dropped and the hull runs counterclockwise. Example:
                // (0,0),(1,0),(1,1),(0,1) plus (0.5,0.5) yields exactly the four corners in that
                // order.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }

            var upper = new List<Point2d>();
            for (int i = unique.Count - 1; i >= 0; i--)
            {
                var p = unique[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }

            // Each chain ends on the point where the other begins, so dropping both last entries
            // keeps the two extreme points from appearing twice.
            upper.RemoveAt(upper.Count - 1);
            lower.RemoveAt(lower.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Z component of (a−o)×(b−o), positive when o→a→b turns left; for example, o=(0,0),
        /// a=(1,0), b=(1,1) gives 1.
        /// </summary>
        private static double Cross(Point2d o, Point2d a, Point2d b)
            => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        /// <summary>Expand a convex polygon outward by d from its centroid.</summary>
        private static List<Point2d> InflateHull(List<Point2d> hull, double d)
        {
            // With fewer than three points or a non-positive distance, the input list itself is
            // returned rather than a copy.
            if (hull.Count < 3 || d <= 0) return hull;
            double cx = 0, cy = 0;
            foreach (var p in hull) { cx += p.X; cy += p.Y; }
            cx /= hull.Count;
            // Uses the vertex average, not the area centroid, and moves each vertex by d along the
            // ray from it. Example: square (0,0)-(2,2) with d=1 has centre (1,1), and (2,2) moves
            // to about (2.707,2.707), so the edges shift outward by about 0.707.
            cy /= hull.Count;
            var result = new List<Point2d>();
            foreach (var p in hull)
            {
                double dx = p.X - cx, dy = p.Y - cy;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A vertex at the centre has no direction and is kept as it is.
                if (len < 1e-9) { result.Add(p); continue; }
                result.Add(new Point2d(p.X + (dx / len) * d, p.Y + (dy / len) * d));
            }
            return result;
        }

        /// <summary>命令行 WPT — 为框选图形自动添加 Wipeout 遮罩并置于图形下方。
        /// 用法：WPT → 选择图形 → 自动计算包围盒 → 创建遮罩 → 调整绘图次序
        /// API 核心：用 Wipeout.SetFrom() 设置边界，DrawOrderTable 调整次序
        /// 确保遮罩在图形下方</summary>
        [CommandMethod("WPT", CommandFlags.UsePickSet)]
        public void WipeoutToBack()
        {
            Document? doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // The core runs only when the license gate allows it, so a refusal ends before any
            // prompt.
            if (!ExpiryGuard.Allow()) return;
            WipeoutToBackCore(doc);
        }

        /// <summary>WPT 的主体（授权检查之后）。</summary>
        public void WipeoutToBackCore(Document doc)
        {
            var pso = new PromptSelectionOptions
            {
                MessageForAdding = "\n选择要添加遮罩的图形：",
                MessageForRemoval = "\n取消选择：",
            };
            PromptSelectionResult res = doc.Editor.GetSelection(pso);
            // A cancelled prompt or an empty selection stops before the database is touched.
            if (res.Status != PromptStatus.OK || res.Value.Count == 0)
            {
                doc.Editor.WriteMessage("\nWPT 已取消（未选择图形）");
                return;
            }

            // The shared routine does all the work; its message is shown as either success or
            // failure.
            var result = DoWipeoutToBack(doc, res.Value.GetObjectIds());
            if (result.ok) doc.Editor.WriteMessage("\n✓ WPT 完成：" + result.msg);
            else doc.Editor.WriteMessage("\n✗ WPT 失败: " + result.msg);
        }

        /// <summary>给指定图元添加 Wipeout 遮罩并置于其下方（供 WPT 命令 & 面板「图块遮罩」按钮共用）</summary>
        internal static (bool ok, string msg) DoWipeoutToBack(Document doc,
            System.Collections.Generic.IEnumerable<ObjectId> entityIds)
        {
            // Returns failure instead of throwing, and every later exception is likewise turned
            // into a false result with the exception message.
            if (doc == null) return (false, "无活动文档");
            Database db = doc.Database;
            try
            {
                // 计算所有选中图形的包围盒总和
                Extents3d overall = new Extents3d();
                // Entities without computable extents are skipped; if none yields extents, the
                // read transaction is committed and a failure is returned with nothing drawn.
                bool first = true;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in entityIds)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        try
                        {
                            if (first)
                            {
                                overall = ent.GeometricExtents;
                                first = false;
                            }
                            else overall.AddExtents(ent.GeometricExtents);
                        }
                        catch { }
                    }
                    if (first) { tr.Commit(); return (false, "无法计算包围盒"); }
                    tr.Commit();
                }

                // 遮罩边界 = 包围盒外扩 2 单位
                double m = 2.0; // margin
                // The rectangle is closed by repeating its first corner. Example: extents
                // (0,0)-(100,50) with m=2 give (-2,-2), (102,-2), (102,52) and (-2,52).
                var pts = new Point2dCollection();
                pts.Add(new Point2d(overall.MinPoint.X - m, overall.MinPoint.Y - m));
                pts.Add(new Point2d(overall.MaxPoint.X + m, overall.MinPoint.Y - m));
                pts.Add(new Point2d(overall.MaxPoint.X + m, overall.MaxPoint.Y + m));
                pts.Add(new Point2d(overall.MinPoint.X - m, overall.MaxPoint.Y + m));
                pts.Add(new Point2d(overall.MinPoint.X - m, overall.MinPoint.Y - m));

                using (doc.LockDocument())
                {
                    using (var wtr = db.TransactionManager.StartTransaction())
                    {
                        var bt = (BlockTable)wtr.GetObject(
                            db.BlockTableId, OpenMode.ForRead);
                        var ms = (BlockTableRecord)wtr.GetObject(
                            bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                        var wipeout = new Wipeout();
                        // The boundary lies in the XY plane with a Z-axis normal, and it is set
                        // before the wipeout is added to model space.
                        wipeout.SetFrom(pts, Vector3d.ZAxis);
                        wipeout.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0);

                        // After the append, the palette sync runs inside the still-open
                        // transaction, before the draw order changes and the commit.
                        ms.AppendEntity(wipeout);
                        wtr.AddNewlyCreatedDBObject(wipeout, true);
                        // 让「白色图块遮罩」面板选项跟上实际状态
                        try { SyncPaletteWipeout(); }
                        catch { }

                        // 将遮罩放到图形下方（其他图形在遮罩上方）
                        var dot = (DrawOrderTable)wtr.GetObject(
                            ms.DrawOrderTableId, OpenMode.ForWrite);
                        // 先把图形提到顶层
                        var toTop = new ObjectIdCollection();
                        // entityIds is enumerated a second time here, so it must yield the same
                        // ids as in the extents pass.
                        foreach (ObjectId id in entityIds) toTop.Add(id);
                        if (toTop.Count > 0)
                        {
                            // The wipeout is raised to the top first, then the selected entities
                            // are raised above it, which leaves it under the whole selection and
                            // above everything else.
                            dot.MoveToTop(new ObjectIdCollection { wipeout.ObjectId });
                            dot.MoveToTop(toTop);
                        }

                        // Commit makes the wipeout and the new draw order visible together.
                        wtr.Commit();
                        return (true, "遮罩已添加并置底");
                    }
                }
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        // 面板开关跟随（WPF）：单独成方法，没有 WPF 的宿主里 DoWipeoutToBack 照样能跑（这里抛出，调用处接住）
        private static void SyncPaletteWipeout()
        {
            // Updates the palette's mask option first and the gallery switches second.
            Peltaren.Palette.PaletteView.SyncWipeoutFromCad();
            Peltaren.Palette.PaletteView.RefreshGallerySwitches();
        }
    }
}
