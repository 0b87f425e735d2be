/*
 * Audits a folder of DWG part files by reading each into a side database without opening it as a
 * document, then grades it for insertion. Scan lists the top-level *.dwg files and hands each path
 * to AuditOne. AuditOne records units, the insertion base, external references, model-space entity
 * kinds and layers, and a bounding box, then derives SeatState. Judge turns those fields into red
 * reasons and yellow warnings, which set Sev, Verdict and Advice. Scan orders the rows by Sev, and
 * WriteCsv writes them out with Csv quoting each text cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
namespace Peltaren.Services
{
public static class HwPartAudit
{
// 看中心有没有落在原点上。0.01 mm：落座靠 parts.ini 的 :seat 补偿几何中心相对插入点的偏差，但这偏移得是个常数。
public const double CenterTol = 0.01;

// 近似方块阈值：长轴与次长比 < 这个，插件判不出长轴 → 停车进「补配置」。
public const double AxisRatio = 1.25;

// 扫一个目录下所有 dwg。目录不存在 / 读不动时返回空表并把原因写进 err，别抛——审计是诊断工具，不能因为一个文件坏了就整盘没结果。
public static List<HwAuditRow> Scan(string dir, out string err)
{
// err is reset first, so an empty err with an empty list means the folder was readable but held no
// dwg files.
err = "";
List<HwAuditRow> rows = new List<HwAuditRow>();
if (string.IsNullOrEmpty(dir))
{
err = "款库目录算不出来（%LOCALAPPDATA% 取不到）";
return rows;
}
if (!Directory.Exists(dir))
{
err = "款库目录不存在：" + dir;
return rows;
}

string[] files;
try
{
files = Directory.GetFiles(dir, "*.dwg", SearchOption.TopDirectoryOnly);
}
catch (Exception e)
{
err = "列目录失败：" + e.Message;
return rows;
}

Array.Sort(files, StringComparer.OrdinalIgnoreCase);
foreach (string path in files)
{
HwAuditRow one;
try
{
one = AuditOne(path);
}
catch (Exception e)
{
// 单文件读不了不影响别的；记一行「读不动」而不是整页崩掉。
one = new HwAuditRow();
one.File = Path.GetFileName(path);
// Sev 2 is the same level Judge gives fatal findings, so unreadable files sort to the top beside
// the red rows.
one.Sev = 2;
one.Verdict = "✕ 打不开";
one.Advice = "这个文件读不出来：" + e.Message;
}
rows.Add(one);
}

// 严重度降序（最危险的在最上面），同严重度按文件名。
rows.Sort(delegate(HwAuditRow a, HwAuditRow b)
{
// Comparing b to a gives descending order: Sev 2, then 1, then 0.
if (a.Sev != b.Sev) return b.Sev.CompareTo(a.Sev);
return string.Compare(a.File, b.File, StringComparison.OrdinalIgnoreCase);
});
return rows;
}

// 审计一个 dwg。不打开编辑：ReadDwgFile + CloseInput(true) 读完就丢，不留文档句柄。
public static HwAuditRow AuditOne(string path)
{
HwAuditRow r = new HwAuditRow();
r.File = Path.GetFileName(path);
Dictionary<string, int> kinds = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
// box holds nothing meaningful while first is true; the first entity with readable extents
// replaces it, and later ones are merged in.
bool first = true;
Extents3d box = new Extents3d();

// No default drawing and no associated document, so the file is only loaded as data.
using (Database db = new Database(false, true))
{
db.ReadDwgFile(path, FileShare.Read, true, "");
// Loading everything and closing the input releases the file before any objects are read.
db.CloseInput(true);

r.Units = UnitsName(db.Insunits);

// 插入基点（BASE 命令设的那个）。
try
{
Point3d bp = db.Insbase;
if (Finite(bp.X) && Finite(bp.Y) && Finite(bp.Z))
{
r.BaseOk = true;
r.BaseX = bp.X; r.BaseY = bp.Y; r.BaseZ = bp.Z;
// 基点 = 原点（0,0,0）算「没设」。浮点比较别用 ==，阈值取 1e-9（mm 级，远小于任何真实件尺寸）。
r.BaseSet = Math.Abs(bp.X) > 1e-9 || Math.Abs(bp.Y) > 1e-9 || Math.Abs(bp.Z) > 1e-9;
}
}
catch { /* 稀奇文件读不到基点就留「读不到」，别把整个审计拖垮 */ }

using (Transaction tx = db.TransactionManager.StartTransaction())
{
BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);

// 有没有外部参照。块表里 IsFromExternalReference 的块定义就是 xref。
try
{
foreach (ObjectId id in bt)
{
BlockTableRecord btr = tx.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
if (btr != null && btr.IsFromExternalReference) { r.HasXref = true; break; }
}
}
catch { }

// 模型空间里的实体：类型分布 / 层 / 包围盒。布局空间不算——插件只用模型空间。
BlockTableRecord ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
int total = 0;
foreach (ObjectId id in ms)
{
Entity ent = null;
try { ent = tx.GetObject(id, OpenMode.ForRead) as Entity; } catch { }
if (ent == null) continue;
// Erased entities are skipped and excluded from total, kinds and layers.
try { if (ent.IsErased) continue; } catch { }
total++;

string kind = KindOf(ent);
int cur; if (kinds.TryGetValue(kind, out cur)) kinds[kind] = cur + 1; else kinds[kind] = 1;

// Any layer other than "0", in any letter case, adds one to BadLayer.
try { if (!string.Equals(ent.Layer, "0", StringComparison.OrdinalIgnoreCase)) r.BadLayer++; } catch { }

try
{
Extents3d ext = ent.GeometricExtents;
// An entity whose extents throw is still counted in Ents and kinds. If no entity yields extents,
// first stays true and Measured stays false.
if (first) { box = new Extents3d(ext.MinPoint, ext.MaxPoint); first = false; }
else box.AddExtents(ext);
}
catch { }
}
r.Ents = total;
tx.Commit();
}
}

// 实体类型：「3DSOLID×1」一眼看出是不是只留了一个 3DSOLID。
List<string> parts2 = new List<string>();
foreach (KeyValuePair<string, int> kv in kinds)
parts2.Add(kv.Key + "×" + kv.Value.ToString(CultureInfo.InvariantCulture));
parts2.Sort(StringComparer.OrdinalIgnoreCase);
r.Types = string.Join(" + ", parts2.ToArray());

// 包围盒 —— 插件按包围盒摆件，所以这里量出来的就是将来插入时有效的中心与尺寸。
if (!first)
{
Point3d mn = box.MinPoint, mx = box.MaxPoint;
if (Finite(mn.X) && Finite(mn.Y) && Finite(mn.Z) && Finite(mx.X) && Finite(mx.Y) && Finite(mx.Z)
&& !(Math.Abs(mx.X - mn.X) <= 1e-9 && Math.Abs(mx.Y - mn.Y) <= 1e-9 && Math.Abs(mx.Z - mn.Z) <= 1e-9))
{
r.Measured = true;
r.SizeX = mx.X - mn.X; r.SizeY = mx.Y - mn.Y; r.SizeZ = mx.Z - mn.Z;
r.Cx = (mn.X + mx.X) * 0.5; r.Cy = (mn.Y + mx.Y) * 0.5; r.Cz = (mn.Z + mx.Z) * 0.5;
// Off is the largest absolute center component. For a center of (0.005, -0.02, 3), Off is 3, which
// exceeds CenterTol.
r.Off = Math.Max(Math.Abs(r.Cx), Math.Max(Math.Abs(r.Cy), Math.Abs(r.Cz)));
}
}

// 落座依据：基点原点 ⇒ 没设；基点非零 ⇒ 再看它是否贴在 Z 向某个端面上。
r.SeatState = 3;          // 没量出来 = 没量出来，不瞎判
// SeatState stays 3 when the base could not be read or the box was not measured.
if (r.BaseOk && r.Measured)
{
if (!r.BaseSet)
r.SeatState = 1;          // 原点 ⇒ 没设
else
{
// 基点 z 贴近两端面之一 ⇒ 在端面；否则悬在几何中间。
double faceBot = r.Cz - r.SizeZ * 0.5, faceTop = r.Cz + r.SizeZ * 0.5;
// Example: a box spanning Z 0..40 has its faces at 0 and 40. A base z of 40.005 lies on the top
// face (state 0), while a base z of 20 floats in the middle (state 2).
bool baseAtEnd = Math.Abs(r.BaseZ - faceBot) <= CenterTol || Math.Abs(r.BaseZ - faceTop) <= CenterTol;
r.SeatState = baseAtEnd ? 0 : 2;   // 0 = 基点在端面，2 = 基点悬在几何中间
}
}

Judge(r);
return r;
}

// 判定 + 怎么改。reasons 是致命项（红），warns 是可插但要留意的项（黄）。
private static void Judge(HwAuditRow r)
{
List<string> reasons = new List<string>();
List<string> warns = new List<string>();
List<string> acts = new List<string>();

// 红：不是件 —— 插进去整件没法用，要在 CAD 里先修出单个 3DSOLID。
if (r.Ents == 0)
{
// An empty model space and an unmeasurable box are exclusive branches, so at most one of these red
// reasons is added.
reasons.Add("模型空间是空的");
acts.Add("这个 dwg 里一个实体都没有 ⇒ 插件取不到几何，只会退回圆柱示意。");
}
else if (!r.Measured)
{
reasons.Add("量不到包围盒");
acts.Add("几何量不出包围盒（可能只有点/构造线）⇒ 请确认模型空间里是实心的 3DSOLID。");
}

// 红：不是「一件整体」⇒ 插进去不是一件。
if (r.Ents > 1)
{
// Ents counts every non-erased model-space entity, so one solid plus a text label is also a fatal
// finding here.
reasons.Add("多实体 " + r.Ents + " 个（" + r.Types + "）");
acts.Add("删到**只留 1 个** 3DSOLID 再存：插一次会出来好几件、还可能朝向相反，转方向救不了它。");
}

// 黄：可插、但靠配置才摆得稳。
if (r.Measured && r.Off > CenterTol)
{
warns.Add("几何中心不在原点（偏 " +
r.Cx.ToString("F2", CultureInfo.InvariantCulture) + ", " +
r.Cy.ToString("F2", CultureInfo.InvariantCulture) + ", " +
r.Cz.ToString("F2", CultureInfo.InvariantCulture) + "）");
acts.Add("**不影响落座**：插件按「基点 + `:seat`」定位，几何中心在哪都插得进去。要让这一款按**贴板面**落座，把基点（`BASE`）放到贴板面中心即可（基点非零 ⇒ 自动按「基点即贴板面」反推）；基点为零、parts.ini 又没配 `:seat` ⇒ 退回老摆法（包围盒中心钉孔深中点）。");
}
if (r.SeatState == 1)
{
warns.Add("基点没设（INSBASE = 0）");
acts.Add("老摆法：插件按**包围盒中心钉孔深中点**落座，不一定会「贴板面」。要按贴板面落座，把基点（`BASE`）放到**贴板面中心**再存（基点非零 ⇒ 插件自动反推，不用再手填 `:seat`）。★ 若 parts.ini 已经配了 `:seat`，这一条可以忽略。");
}
else if (r.SeatState == 2)
{
double faceBot = r.Cz - r.SizeZ * 0.5, faceTop = r.Cz + r.SizeZ * 0.5;
warns.Add("基点不在端面（z = " + r.BaseZ.ToString("F2", CultureInfo.InvariantCulture) +
"，两端 " + faceBot.ToString("F2", CultureInfo.InvariantCulture) + " / " + faceTop.ToString("F2", CultureInfo.InvariantCulture) + "）");
acts.Add("基点的 **XY 平面**就是贴板面 ⇒ 现在它悬在几何中间，插进去会沿轴整段偏。把基点挪到**贴板面那个端面的中心**再存（`BASE` 命令）。");
}

// 长轴不在 Z 是红；长轴在 Z 但近似方块是黄。
if (r.Measured && r.Ents > 0)
{
double smax = Math.Max(r.SizeX, Math.Max(r.SizeY, r.SizeZ));
// 次长：三个量里扣掉一个最长、一个最短。
double sa = r.SizeX, sb = r.SizeY, sc = r.SizeZ;
// Sum minus max minus min leaves the middle size. For 20, 18, 22 this gives 20, so 22 / 20 = 1.10,
// which is below AxisRatio and raises the near-cube warning.
double smid = sa + sb + sc - smax - Math.Min(sa, Math.Min(sb, sc));

// Z is tested first, so a tie such as 30, 10, 30 is treated as long along Z. If neither Z nor X is
// longest, the axis is taken to be Y.
bool byZ = smax > 1e-9 && Math.Abs(r.SizeZ - smax) <= 1e-9;
bool byX = !byZ && smax > 1e-9 && Math.Abs(r.SizeX - smax) <= 1e-9;

if (!byZ)
{
if (byX)
{
reasons.Add("长轴在 X");
acts.Add("`ROTATE3D` 绕 **Y** 轴转 **90°** ⇒ 长轴到 Z。转完再看头在不在 −Z 端，不在就再绕 X 或 Y 转 180°。");
}
else
{
reasons.Add("长轴在 Y");
acts.Add("`ROTATE3D` 绕 **X** 轴转 **90°** ⇒ 长轴到 Z。转完再看头在不在 −Z 端，不在就再绕 X 或 Y 转 180°。");
}
}
else if (smid > 1e-9 && smax / smid < AxisRatio)
{
warns.Add("近似方块（最长÷次长 " + (smax / smid).ToString("F2", CultureInfo.InvariantCulture) + " < " + AxisRatio.ToString("F2", CultureInfo.InvariantCulture) + "）");
acts.Add("这款三边太接近，插件判不出长轴（不影响插进去，但**绕轴朝向**得靠 parts.ini 配 `z90`/`z180`/`z270`）。");
}
}

// 单位不是毫米：插件不读单位、也不缩放。
if (!string.IsNullOrEmpty(r.Units) && r.Units.IndexOf("毫米", StringComparison.Ordinal) < 0)
{
warns.Add("声明单位是「" + r.Units + "」");
acts.Add("插件**不读单位、也不缩放** ⇒ 若真按这个单位画的，插进去尺寸会差一个量级。请 `INSUNITS` 设成 4（毫米）并确认 1 单位 = 1 mm。");
}

// 非 0 层实体：插入后会随图层变色 / 线型不一致。
if (r.BadLayer > 0)
{
warns.Add(r.BadLayer + " 个实体不在 0 层");
acts.Add("搬到 0 层（颜色/线型/线宽改 ByBlock）⇒ 否则插入后全图颜色不统一。");
}

// 外部参照：插件不找 xref，也不跟随换台机器。
if (r.HasXref)
{
reasons.Add("含外部参照");
acts.Add("拆掉外部参照（`XREF` → 绑定/插入），否则换台机器就找不到、包围盒也不可靠。");
}

// Sev 0 means no findings at all, Sev 1 means only warnings, and Sev 2 means at least one red
// reason.
if (reasons.Count == 0 && warns.Count == 0)
{
r.Sev = 0;
r.Verdict = "✓ 合规";
r.Advice = "几何合规（朝向仍需人工确认 —— 轴对称件翻错了量不出来）。";
return;
}

if (reasons.Count == 0) { r.Sev = 1; r.Verdict = "! " + string.Join("；", warns.ToArray()); r.Advice = string.Join(" ", acts.ToArray()); return; }

r.Sev = 2;
// Red reasons come before warnings in the verdict, while Advice keeps the order in which acts were
// added.
List<string> all = new List<string>(reasons);
all.AddRange(warns);
r.Verdict = "✕ " + string.Join("；", all.ToArray());
r.Advice = string.Join(" ", acts.ToArray());
}

private static string KindOf(Entity e)
{
// 肉眼一眼能分出「3D 实心 / 文本 / 标注 / 块引用」。
if (e is Solid3d) return "3DSOLID";
if (e is Region) return "REGION";
if (e is BlockReference) return "INSERT";
if (e is MText) return "MTEXT";
if (e is DBText) return "TEXT";
if (e is Dimension) return "DIM";
if (e is MLeader) return "MLEADER";
string n = e.GetType().Name;
return string.IsNullOrEmpty(n) ? "?" : n.ToUpperInvariant();
}

private static bool Finite(double v)
{
return !(double.IsNaN(v) || double.IsInfinity(v));
}

private static string UnitsName(UnitsValue u)
{
// Only the listed codes have names; any other value shows as its number, for example 其它(9).
switch ((int)u)
{
case 0: return "未定义";
case 1: return "英寸";
case 2: return "英尺";
case 3: return "英里";
case 4: return "毫米";
case 5: return "厘米";
case 6: return "米";
case 7: return "千米";
case 13: return "微米";
case 14: return "分米";
default: return "其它(" + ((int)u).ToString(CultureInfo.InvariantCulture) + ")";
}
}

// 汇总 CSV 落盘。UTF-8 BOM —— Excel 双击打开不会把中文和 × 搞花。
public static void WriteCsv(string path, List<HwAuditRow> rows, string dir)
{
StringBuilder sb = new StringBuilder();
sb.AppendLine("文件,实体数,实体类型,长轴,三边尺寸X×Y×Z,中心偏移,中心X,中心Y,中心Z,声明单位,不在0层,外部参照,基点,贴板面,判定,怎么改");
foreach (HwAuditRow r in rows)
{
// The column order must match the header line. Numbers use the invariant culture so that decimals
// never contain a comma that would split a cell.
sb.AppendLine(string.Join(",", new string[]{
Csv(r.File), r.Ents.ToString(CultureInfo.InvariantCulture), Csv(r.Types), Csv(r.AxisText), Csv(r.SizeText), Csv(r.OffText),
r.Measured ? r.Cx.ToString("F3", CultureInfo.InvariantCulture) : "",
r.Measured ? r.Cy.ToString("F3", CultureInfo.InvariantCulture) : "",
r.Measured ? r.Cz.ToString("F3", CultureInfo.InvariantCulture) : "",
Csv(r.Units), r.BadLayer.ToString(CultureInfo.InvariantCulture), r.HasXref ? "是" : "否",
Csv(r.BaseText), Csv(r.FaceText), Csv(r.Verdict), Csv(r.Advice)}));
}
// Passing true makes the encoding write a byte-order mark at the start of the file.
UTF8Encoding enc = new UTF8Encoding(true);
File.WriteAllText(path, sb.ToString(), enc);
}

private static string Csv(string s)
{
if (s == null) return "";
// Only cells containing a comma, quote or line break are wrapped. Inner quotes are doubled, so 5"
// cap becomes "5"" cap".
if (s.IndexOfAny(new char[]{',', '"', '\n', '\r'}) < 0) return s;
return "\"" + s.Replace("\"", "\"\"") + "\"";
}
}
}
