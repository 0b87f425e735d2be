/*
 * Edits the company and product parts of the BOM header that is stored inside the current drawing,
 * through modal dialogs. It can then pass a field the user picked on to an externally registered
 * placement hook. EditCompanyInfo and EditProductInfo each call their Once variant. That variant
 * loads the header fresh from the drawing, runs the dialog, and on OK writes the whole header back
 * over the drawing's copy. The hook fires only after the dialog has closed and the save has been
 * attempted. Every status message goes through Talk, which swallows exceptions from the reporting
 * callback, so a broken reporter cannot abort an edit.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Peltaren.Services
{
    /// <summary>
    /// 表头信息的唯一入口 —— 导出 BOM 的表头分组、三合一对话框里那个「公司信息」按钮、
    /// 将来图纸模板上的各个字段，都走这里，读写的都是同一份数据。
    /// 公司信息 + 产品信息统一写在「本张图纸里」（跟着 dwg 走），不写插件自己的 xml。
    /// </summary>
    public static class BomHeaderEntry
    {
        /// <summary>
        /// 外部挂上来的回调：点完「放这个字段」后约定好的处理。
        /// 实现留在装得起对话框的一侧，构造时挂到这里；没挂就只落盘、不放点。
        /// </summary>
        public static Func<string, string, bool> PlaceFieldHook;

        /// <summary>放字段的入口 —— 两个对话框都走这一个方法，拿到的是同一行为。</summary>
        private static void FirePlaceHook(string key, string kind, Action<string> talk)
        {
            // The static hook is copied into a local once, so the null check and the call below
            // act on the same delegate even if the field is reassigned in between.
            var hook = PlaceFieldHook;
            if (hook == null) { Talk(talk, "[图框映射] 放映射点的入口没注册（插件没正常加载？）⇒ 点没放。可以改用命令 LORVITOR_FRAME_FIELD 手工放。"); return; }
            // The hook's bool result is discarded. Only an exception is reported, and it never
            // reaches the caller of EditCompanyInfo or EditProductInfo.
            try { hook(key, kind); }
            catch (Exception ex) { Talk(talk, "[图框映射] 放点入口出错：" + ex.Message); }
        }

        /// <summary>读「本张图纸里的表头」。</summary>
        public static BomHeaderData LoadFresh(Database db) => BomHeader.LoadStandalone(db);

        // ───────────────────────── 公司信息 ─────────────────────────

        /// <summary>
        /// 打开「公司信息」对话框，改好重新写进本张图纸。
        /// 有默认值时用它「预填」—— 取消 = 什么都没改。
        /// 返回 true = 表示「已受理」（含清空）；false = 取消 / 失败。
        /// talk 用来把结果报到 LORVITOR 内部聊天框。
        /// </summary>
        public static bool EditCompanyInfo(Database db, Action<string> talk, Window owner = null)
        {
            // By the time the hook fires, the dialog is closed and the header has already been
            // written. The returned ok reflects only the save, not whether the field was placed.
            bool ok = EditCompanyInfoOnce(db, talk, owner, out var wantsField);
            if (!string.IsNullOrEmpty(wantsField))
                FirePlaceHook(wantsField, "company", talk);   // 「放这个字段」触发点
            return ok;
        }

        /// <summary>打开一次公司信息对话框（Ok 则落盘；wantsField 非空 = 这框直接拿去放字段）。</summary>
        public static bool EditCompanyInfoOnce(Database db, Action<string> talk, Window owner, out string wantsField)
        {
            // Assigned before anything else so that every early exit (no drawing, cancel,
            // exception) hands back an empty string, which the caller reads as "place nothing".
            wantsField = "";
            if (db == null) { Talk(talk, "[表头] 没有可用的图纸。"); return false; }
            try
            {
                var h = LoadFresh(db);                  // 打开时读 = 图纸实际存的值
                WarnIfReadFailed(talk);

                // Prefill may put remembered defaults into h and reports whether it did. Because a
                // cancel returns before any save, prefilled values reach the drawing only when the
                // user confirms.
                bool prefilled = CompanyDefaults.Prefill(h);
                var dlg = new CompanyInfoDialog(h, prefilled);

                var r = RunDialog(dlg, owner);
                if (r != true) return false;                    // 取消 = 什么都不动（预填出来的不算数据）

                wantsField = dlg.WantsField ?? "";
                // Even a cleared (empty) header is saved, because SaveToDrawing rejects only null.
                bool saved = SaveToDrawing(db, dlg.Result, "公司信息", talk);   // 整张覆盖写入本张图纸
                // Runs whether or not the save succeeded, so confirmed values are remembered even
                // when writing to the drawing failed. Its own failure only produces a message.
                RememberCompanyDefaults(dlg.Result, talk);      // 记住这次的，下次新建图纸自动带出来（记默认值失败不影响本次保存）
                return saved;
            }
            catch (Exception ex) { Talk(talk, "[公司信息] 打开失败：" + ex.Message); return false; }
        }

        /// <summary>确定后顺手把抬头记下来 —— 只在「正常 Ok」时走到这里（取消 / ✕ 关窗都不会记）。</summary>
        private static void RememberCompanyDefaults(BomHeaderData h, Action<string> talk)
        {
            try
            {
                if (CompanyDefaults.CaptureAndSave(h)) return;
                Talk(talk, "[公司信息] 这次的抬头没能记成默认值：" + (CompanyDefaults.LastError ?? "未知原因") + "（不影响本张图纸的保存）");
            }
            catch (Exception ex) { Talk(talk, "[公司信息] 记默认值时出错：" + ex.Message + "（不影响本张图纸的保存）"); }
        }

        // ───────────────────────── 产品信息 ─────────────────────────

        /// <summary>
        /// 打开「产品信息」对话框，改好重新写进本张图纸。
        /// 不带默认值预填。返回 true = 已受理（含清空），false = 取消 / 失败。
        /// talk 用来把结果报到 LORVITOR 内部聊天框。
        /// </summary>
        public static bool EditProductInfo(Database db, Action<string> talk, Window owner = null)
        {
            // Same flow as the company path, but the hook is told the field belongs to "product".
            bool ok = EditProductInfoOnce(db, talk, owner, out var wantsField);
            if (!string.IsNullOrEmpty(wantsField))
                FirePlaceHook(wantsField, "product", talk);   // 「放这个字段」触发点
            return ok;
        }

        /// <summary>打开一次产品信息对话框（Ok 则落盘；wantsField 非空 = 这框直接拿去放字段）。</summary>
        public static bool EditProductInfoOnce(Database db, Action<string> talk, Window owner, out string wantsField)
        {
            wantsField = "";
            if (db == null) { Talk(talk, "[表头] 没有可用的图纸。"); return false; }
            try
            {
                var h = LoadFresh(db);                  // 打开时读 = 图纸实际存的值
                WarnIfReadFailed(talk);

                // Unlike the company dialog, there is no prefill here and nothing is remembered as
                // a default afterwards.
                var dlg = new ProductInfoDialog(h);

                var r = RunDialog(dlg, owner);
                if (r != true) return false;                    // 取消 = 什么都不动

                wantsField = dlg.WantsField ?? "";
                return SaveToDrawing(db, dlg.Result, "产品信息", talk);  // 整张覆盖写入本张图纸
            }
            catch (Exception ex) { Talk(talk, "[产品信息] 打开失败：" + ex.Message); return false; }
        }

        // ───────────────────────── 小工具 ─────────────────────────

        /// <summary>有「归属窗体」就 Owner 它 + ShowDialog；否则退回模态的 ShowModalWindow。</summary>
        private static bool? RunDialog(Window dlg, Window owner)
        {
            // Without an owner, AutoCAD's ShowModalWindow shows the dialog modally over the
            // application, and its bool? result is returned as-is.
            if (owner == null) return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
            // A failure to set Owner is ignored, and ShowDialog still runs with the dialog
            // unowned.
            try { dlg.Owner = owner; }
            catch { /* Owner 设不上也照样开，别因为这个不让人用 */ }
            return dlg.ShowDialog();
        }

        /// <summary>把整份表头（对话框「确定」后的结果）写进本张图纸。空表头也照写 —— 清空要生效。</summary>
        private static bool SaveToDrawing(Database db, BomHeaderData h, string what, Action<string> talk)
        {
            if (h == null) { Talk(talk, "[表头] 没有内容可写。"); return false; }
            if (BomHeader.SaveStandalone(db, h))
            {
                if (h.IsEmpty) Talk(talk, "[表头] " + what + " 已清空（本张图纸里不再保存这一项）。");
                else Talk(talk, $"[表头] {what}已写进本张图纸（共 {h.FilledCount} 项）—— 跟着 dwg 走，换电脑 / 发给别人都不丢；导出 BOM 与将来的图框用的是同一份。");
                return true;
            }
            // Whatever BomHeader.LastReadError holds after the failed save is appended to the
            // message.
            Talk(talk, "[表头] 写入失败：" + BomHeader.LastReadError + "（图纸可能被设为只读，或当前文档不允许修改）");
            return false;
        }

        private static void WarnIfReadFailed(Action<string> talk)
        {
            // Called right after LoadFresh, so it reacts to whatever LastReadError holds at that
            // moment; an empty value means there is nothing to report.
            if (string.IsNullOrEmpty(BomHeader.LastReadError)) return;
            Talk(talk, BomHeader.DescribeReadError());          // 读失败时窗体会是空白新壳 —— 告诉用户，别让人误以为图纸里没存过
        }

        private static void Talk(Action<string> talk, string msg)
        {
            try { talk?.Invoke(msg); } catch { }               // 报告是锦上添花 —— 报不出去别把调用方拖死
        }
    }
}
