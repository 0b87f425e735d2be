/*
 * Stores and reads small per-entity tags as AutoCAD extended data (XData), each under its own
 * registered application name, and resolves the millimetre spacing used for step layouts from a
 * row override or the plugin settings. Every writer follows the same path: it copies the entity's
 * existing XData, drops its own group (from its 1001 name up to the next 1001 entry), registers
 * the name through EnsureRegApp in the database's top transaction, appends a fresh group and
 * writes the whole list back. Readers scan for the 1001 name and read the entries that follow it.
 * Several writers also remove their group when given false, zero or no points, and they leave the
 * XData untouched if there was nothing to remove. Exceptions are caught, so a failed read yields
 * 0, false, "" or an empty list. StripHardware and CollectExplodedPieces use these tags and block
 * explosion to filter entities before further processing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Peltaren.Services
{
    internal static partial class StepLineArt
    {
        public const string LineLayer = "PELTAREN_STEP_LINE";
        public const string HiddenLayer = "PELTAREN_STEP_HID";
        public const string HwNoLayer = "PELTAREN_STEP_HWNO";
        const double HwLetterDx = 16.0, HwLetterDy = 16.0, HwLetterH = 22.0;
        const int MaxSoloPerStep = 24;
        const double MinHidCurveLen = 10.0;
        /// <summary>
        /// Application name used by WriteStepNo and ReadStepNo, and the default for EnsureRegApp's
        /// app parameter.
        /// </summary>
        const string App = "PELTAREN_STEPNO";
        /// <summary>
        /// A row's own GapYMm is used only when it is positive; a null row or a value of zero or
        /// below falls back to the plugin-wide StepGapY before StepMm is applied.
        /// </summary>
        public static double StepGapY(StepRow row = null) =>
            PluginSettings.StepMm((row != null && row.GapYMm > 0)
                ? row.GapYMm : PluginSettings.StepGapY, 120, 1, 5000);
        /// <summary>
        /// Same selection as StepGapY: LeadYMm wins only when positive, otherwise the global
        /// StepLeadY is used.
        /// </summary>
        public static double StepLeadY(StepRow row = null) =>
            PluginSettings.StepMm((row != null && row.LeadYMm > 0)
                ? row.LeadYMm : PluginSettings.StepLeadY, 560, 1, 100000);
        /// <summary>
        /// Same selection again: TagGapYMm wins only when positive, otherwise the global
        /// StepTagGapY is used.
        /// </summary>
        public static double TagGapY(StepRow row = null) =>
            PluginSettings.StepMm((row != null && row.TagGapYMm > 0)
                ? row.TagGapYMm : PluginSettings.StepTagGapY, 27, 1, 5000);
        public const double TagGapK = 0.05;
        /// <summary>
        /// Picks the larger of the user value and 5% of the art height. For example, art 1000 mm
        /// tall gives auto = 50, so a user value of 27 becomes 50 before StepMm. A height of zero
        /// or below leaves auto at 0, so userVal is used unless it is negative.
        /// </summary>
        public static double AutoTagGap(double userVal, double artHeightMm)
        {
            double auto = artHeightMm > 0
                ? artHeightMm * TagGapK : 0.0;
            return PluginSettings.StepMm(
                (auto > userVal) ? auto : userVal, 27, 1, 5000);
        }
        const double HwLetterGap = 7.0;
        /// <summary>
        /// Makes sure the application name exists in the database's RegAppTable, so XData under
        /// that name can be stored. It returns quietly for a null entity or an empty name. Any
        /// failure is swallowed, and in that case the caller's write goes ahead without
        /// registration.
        /// </summary>
        static void EnsureRegApp(Entity ent, string app = "PELTAREN_STEPNO")
        {
            if (ent == null) return;
            if (string.IsNullOrEmpty(app)) return;
            try
            {
                Database db = ent.Database;
                // Registration is done inside the caller's top transaction, so the new record
                // commits or rolls back with that transaction. If there is no top transaction,
                // nothing is registered.
                Transaction tr = db.TransactionManager.TopTransaction;
                if (db == null || tr == null) return;
                var t = (RegAppTable)tr.GetObject(
                    db.RegAppTableId, OpenMode.ForWrite);
                // The table was opened for write before the check, so both paths downgrade it back
                // to read.
                if (t.Has(app)) { t.DowngradeOpen(); return; }
                var rec = new RegAppTableRecord { Name = app };
                t.Add(rec);
                // The new record has to be handed to the transaction, or it would not be committed
                // with the table.
                tr.AddNewlyCreatedDBObject(rec, true);
                t.DowngradeOpen();
            }
            catch { }
        }
        /// <summary>
        /// Step numbers of zero or below are ignored and leave any existing number in place, so
        /// this method cannot clear a step tag.
        /// </summary>
        public static void WriteStepNo(Entity ent, int no)
        {
            if (ent == null || no <= 0) return;
            // Collects every XData entry except this application's group, so the other
            // applications' data survives the rewrite.
            var list = new List<TypedValue>();
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string, App,
                                StringComparison.Ordinal))
                        {
                            // The tag's own group runs from its 1001 name to the next 1001 entry,
                            // so skipping to there drops any old step number. Entries owned by
                            // other applications are copied through unchanged, so each write
                            // leaves exactly one PELTAREN_STEPNO group on the entity.
                            i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001)
                                i++;
                            continue;
                        }
                        list.Add(tv[i]);
                        i++;
                    }
                }
            }
            catch { }
            // The name is registered before the XData is assigned, because XData can only be
            // stored under a registered application name.
            EnsureRegApp(ent, App);
            try
            {
                list.Add(new TypedValue(1001, App));
                // Code 1071 holds a 32-bit integer; ReadStepNo expects it directly after the 1001
                // name.
                list.Add(new TypedValue(1071, no));
                // The rebuilt list, including the other applications' groups, is written back in a
                // single assignment.
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }
        /// <summary>
        /// Returns the 1071 value that immediately follows a PELTAREN_STEPNO name. If the tag is
        /// absent, has no integer in that position, or the read fails, it returns 0, so 0 also
        /// means "no step".
        /// </summary>
        public static int ReadStepNo(Entity ent)
        {
            if (ent == null) return 0;
            try
            {
                var rb = ent.XData;
                if (rb == null) return 0;
                var tv = rb.AsArray();
                // The bound i + 1 < tv.Length skips a name sitting in the last slot, because no
                // value could follow it.
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string, App,
                            StringComparison.Ordinal))
                    {
                        int j = i + 1;
                        if (j < tv.Length && tv[j].TypeCode == 1071)
                            return Convert.ToInt32(tv[j].Value);
                    }
                }
            }
            catch { }
            return 0;
        }
        public const string AppPreFlat = "PELTAREN_PREFLAT";

        /// <summary>
        /// Uses the same rebuild as WriteStepNo but always stores 1. Nothing here clears the flag.
        /// </summary>
        public static void WritePreFlat(Entity ent)
        {
            if (ent == null) return;
            var list = new List<TypedValue>();
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string,
                                AppPreFlat, StringComparison.Ordinal))
                        {
                            i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001)
                                i++;
                            continue;
                        }
                        list.Add(tv[i]);
                        i++;
                    }
                }
            }
            catch { }
            EnsureRegApp(ent, AppPreFlat);
            try
            {
                list.Add(new TypedValue(1001, AppPreFlat));
                list.Add(new TypedValue(1071, 1));
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }

        public static bool IsPreFlat(Entity ent)
        {
            if (ent == null) return false;
            try
            {
                var rb = ent.XData;
                if (rb == null) return false;
                var tv = rb.AsArray();
                // A PELTAREN_PREFLAT name sitting in the last slot is never reached by this loop,
                // so that case returns false.
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string,
                            AppPreFlat, StringComparison.Ordinal))
                    {
                        int j = i + 1;
                        if (j < tv.Length && tv[j].TypeCode == 1071)
                            return Convert.ToInt32(tv[j].Value) != 0;
                        // A PELTAREN_PREFLAT group with no 1071 entry after its name still counts
                        // as pre-flat. Only an explicit integer 0 makes this return false.
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        public const string AppHw = "PELTAREN_STEPHW";
        public const string AppHwOld = "PELTAREN_HWOLD";

        /// <summary>
        /// Passing old = true replaces the group with a single value of 1. Passing old = false
        /// removes the group entirely.
        /// </summary>
        public static void WriteHwOld(Entity ent, bool old)
        {
            if (ent == null) return;
            var list   = new List<TypedValue>();
            bool found = false;
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string,
                                AppHwOld, StringComparison.Ordinal))
                        {
                            // found records whether a group existed, so the method can tell
                            // whether a removal actually has anything to do.
                            found = true; i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001) i++;
                            continue;
                        }
                        list.Add(tv[i]); i++;
                    }
                }
            }
            catch { }
            // When the flag is being cleared and no group was present, the XData is not rewritten
            // at all.
            if (!old && !found) return;
            try
            {
                if (old)
                {
                    EnsureRegApp(ent, AppHwOld);
                    list.Add(new TypedValue(1001, AppHwOld));
                    list.Add(new TypedValue(1071, 1));
                }
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// The presence of the name alone means true, and the stored value is ignored. This differs
        /// from IsPreFlat, which treats an explicit 0 as false.
        /// </summary>
        public static bool ReadHwOld(Entity ent)
        {
            if (ent == null) return false;
            try
            {
                var rb = ent.XData;
                if (rb == null) return false;
                var tv = rb.AsArray();
                for (int i = 0; i < tv.Length; i++)
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string,
                            AppHwOld, StringComparison.Ordinal))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The group holds the name, a 1071 value of 1, then an optional 1000 string with the kind.
        /// A null or empty kind writes only the flag.
        /// </summary>
        public static void WriteHardwareMark(Entity ent, string kind)
        {
            if (ent == null) return;
            var list = new List<TypedValue>();
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string, AppHw, StringComparison.Ordinal))
                        {
                            i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001) i++;
                            continue;
                        }
                        list.Add(tv[i]);
                        i++;
                    }
                }
            }
            catch { }
            EnsureRegApp(ent, AppHw);
            try
            {
                list.Add(new TypedValue(1001, AppHw));
                list.Add(new TypedValue(1071, 1));
                if (!string.IsNullOrEmpty(kind))
                    list.Add(new TypedValue(1000, kind));
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// Returns the first 1000 string inside the first PELTAREN_STEPHW group. A mark written
        /// without a kind returns "", which is the same result as having no mark.
        /// </summary>
        public static string ReadHardwareKind(Entity ent)
        {
            if (ent == null) return "";
            try
            {
                var rb = ent.XData;
                if (rb == null) return "";
                var tv = rb.AsArray();
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string, AppHw, StringComparison.Ordinal))
                    {
                        for (int j = i + 1; j < tv.Length; j++)
                        {
                            // Stops at the next application name, so a string belonging to another
                            // application's group is never returned.
                            if (tv[j].TypeCode == 1001) break;
                            if (tv[j].TypeCode == 1000)
                                return tv[j].Value as string ?? "";
                        }
                        return "";
                    }
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Opens the object by id for read in the caller's transaction. Non-entities, null ids and
        /// failed opens all give false.
        /// </summary>
        public static bool HasHardwareMark(Transaction tr, ObjectId id)
        {
            if (tr == null || id.IsNull) return false;
            try
            {
                var e = tr.GetObject(id, OpenMode.ForRead, false) as Entity;
                if (e == null) return false;
                var rb = e.XData;
                if (rb == null) return false;
                var tv = rb.AsArray();
                for (int i = 0; i < tv.Length; i++)
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string, AppHw,
                            StringComparison.Ordinal))
                        return true;
            }
            catch { }
            return false;
        }

        public const string AppPre = "PELTAREN_STEPPRE";
        /// <summary>
        /// Follows the same add-or-remove pattern as WriteHwOld: pre = true stores 1, and pre =
        /// false removes an existing group.
        /// </summary>
        public static void WritePreMark(Entity ent, bool pre)
        {
            if (ent == null) return;
            var list = new List<TypedValue>();
            bool found = false;
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string, AppPre,
                                StringComparison.Ordinal))
                        {
                            found = true;
                            i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001) i++;
                            continue;
                        }
                        list.Add(tv[i]);
                        i++;
                    }
                }
            }
            catch { }
            // Clearing a mark that was never set leaves the XData as it is.
            if (!pre && !found) return;
            try
            {
                if (pre)
                {
                    EnsureRegApp(ent, AppPre);
                    list.Add(new TypedValue(1001, AppPre));
                    list.Add(new TypedValue(1071, 1));
                }
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// True only when a 1071 value greater than 0 directly follows the name. A group with 0, or
        /// one with no integer after its name, reads as false.
        /// </summary>
        public static bool ReadPreMark(Entity ent)
        {
            if (ent == null) return false;
            try
            {
                var rb = ent.XData;
                if (rb == null) return false;
                var tv = rb.AsArray();
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string, AppPre, StringComparison.Ordinal))
                    {
                        int j = i + 1;
                        if (j < tv.Length && tv[j].TypeCode == 1071)
                            return Convert.ToInt32(tv[j].Value) > 0;
                    }
                }
            }
            catch { }
            return false;
        }

        public const string AppPreFor = "PELTAREN_STEPPRE4";

        /// <summary>
        /// A targetStep above 0 is stored as the group's value; 0 or below removes the group. For
        /// example, WritePreFor(e, 3) followed by WritePreFor(e, 0) leaves no PELTAREN_STEPPRE4
        /// group behind.
        /// </summary>
        public static void WritePreFor(Entity ent, int targetStep)
        {
            if (ent == null) return;
            var list = new List<TypedValue>();
            bool found = false;
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string, AppPreFor,
                                StringComparison.Ordinal))
                        {
                            found = true;
                            i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001) i++;
                            continue;
                        }
                        list.Add(tv[i]);
                        i++;
                    }
                }
            }
            catch { }
            if (targetStep <= 0 && !found) return;
            try
            {
                if (targetStep > 0)
                {
                    EnsureRegApp(ent, AppPreFor);
                    list.Add(new TypedValue(1001, AppPreFor));
                    list.Add(new TypedValue(1071, targetStep));
                }
                ent.XData = new ResultBuffer(list.ToArray());
            }
            catch { }
        }
        /// <summary>
        /// Returns the stored target step, or 0 when the tag is absent or the read fails.
        /// </summary>
        public static int ReadPreFor(Entity ent)
        {
            if (ent == null) return 0;
            try
            {
                var rb = ent.XData;
                if (rb == null) return 0;
                var tv = rb.AsArray();
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string, AppPreFor,
                            StringComparison.Ordinal))
                    {
                        int j = i + 1;
                        if (j < tv.Length && tv[j].TypeCode == 1071)
                            return Convert.ToInt32(tv[j].Value);
                    }
                }
            }
            catch { }
            return 0;
        }

        public const string AppInstPts = "PELTAREN_INSTPTS";
        /// <summary>
        /// Upper limit on the points stored per entity. WriteInstPts silently drops any points
        /// beyond it.
        /// </summary>
        public const int    MaxInstPts = 200;
        public const int    KindRod = 1;
        public const int    KindCam = 2;
        /// <summary>
        /// Application name that HasTmpMark looks for.
        /// </summary>
        public const string AppHwTmp = "PELTAREN_LINART_TMP";
        /// <summary>
        /// Group layout is the name, a 1071 count n, then for each point a 1071 kind and three 1040
        /// reals for X, Y and Z. For example, 2 points produce 1 + 1 + 2 × 4 = 10 entries. wrote
        /// receives n on success and 0 on failure; it is also 0 when the group is only being
        /// removed.
        /// </summary>
        public static void WriteInstPts(Entity ent, List<InstPt> pts, out int wrote)
        {
            wrote = 0;
            if (ent == null) return;
            var list = new List<TypedValue>();
            bool found = false;
            int n = 0;
            try
            {
                var rb = ent.XData;
                if (rb != null)
                {
                    var tv = rb.AsArray();
                    int i = 0;
                    while (i < tv.Length)
                    {
                        if (tv[i].TypeCode == 1001
                            && string.Equals(tv[i].Value as string,
                                AppInstPts, StringComparison.Ordinal))
                        {
                            found = true; i++;
                            while (i < tv.Length && tv[i].TypeCode != 1001) i++;
                            continue;
                        }
                        list.Add(tv[i]); i++;
                    }
                }
            }
            catch { }
            n = (pts == null) ? 0 : pts.Count;
            // For example, 203 points are cut to the first 200, and wrote then reports 200.
            if (n > MaxInstPts) n = MaxInstPts;
            // A null or empty list removes an existing group; with no group present, nothing is
            // written.
            if (n == 0 && !found) return;
            try
            {
                if (n > 0)
                {
                    EnsureRegApp(ent, AppInstPts);
                    list.Add(new TypedValue(1001, AppInstPts));
                    list.Add(new TypedValue(1071, n));
                    for (int i = 0; i < n; i++)
                    {
                        list.Add(new TypedValue(1071, pts[i].Kind));
                        list.Add(new TypedValue(1040, pts[i].P.X));
                        list.Add(new TypedValue(1040, pts[i].P.Y));
                        list.Add(new TypedValue(1040, pts[i].P.Z));
                    }
                }
                ent.XData = new ResultBuffer(list.ToArray());
                // wrote is set only after the assignment succeeds, so a failed write reports 0.
                wrote = n;
            }
            catch { wrote = 0; }
        }

        /// <summary>
        /// Reads the count, then one 4-entry record per point. It stops early at the end of the
        /// buffer or at the first record with the wrong type codes, so a damaged group yields only
        /// the points read before the damage.
        /// </summary>
        public static List<InstPt> ReadInstPts(Entity ent)
        {
            var r = new List<InstPt>();
            if (ent == null) return r;
            try
            {
                var rb = ent.XData;
                if (rb == null) return r;
                var tv = rb.AsArray();
                for (int i = 0; i + 1 < tv.Length; i++)
                {
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string,
                            AppInstPts, StringComparison.Ordinal))
                    {
                        int j = i + 1;
                        // A group with no count directly after its name ends the search, and the
                        // result is an empty list.
                        if (j >= tv.Length || tv[j].TypeCode != 1071) break;
                        int n = Convert.ToInt32(tv[j].Value);
                        int k = j + 1;
                        // The check k + 3 < tv.Length ensures all four entries of a record exist
                        // before any of them is read.
                        for (int c = 0; c < n && k + 3 < tv.Length; c++)
                        {
                            if (tv[k].TypeCode     != 1071
                             || tv[k + 1].TypeCode != 1040
                             || tv[k + 2].TypeCode != 1040
                             || tv[k + 3].TypeCode != 1040) break;
                            int kind = Convert.ToInt32(tv[k].Value);
                            double x = Convert.ToDouble(tv[k + 1].Value);
                            double y = Convert.ToDouble(tv[k + 2].Value);
                            double z = Convert.ToDouble(tv[k + 3].Value);
                            r.Add(new InstPt(kind,
                                new Point3d(x, y, z)));
                            k += 4;
                        }
                        // Only the first PELTAREN_INSTPTS group is read.
                        break;
                    }
                }
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Reports whether the entity carries the PELTAREN_LINART_TMP application group. Only the
        /// name is checked; its values are not read.
        /// </summary>
        static bool HasTmpMark(Entity e)
        {
            if (e == null) return false;
            try
            {
                var rb = e.XData;
                if (rb == null) return false;
                var tv = rb.AsArray();
                for (int i = 0; i < tv.Length; i++)
                    if (tv[i].TypeCode == 1001
                        && string.Equals(tv[i].Value as string,
                            AppHwTmp, StringComparison.Ordinal))
                        return true;
            }
            catch { }
            return false;
        }
        public const double RotateStepDeg = 90.0;
        public const double FlipStepDeg   = 90.0;
        public const string FlipStepAxisNameX = "世界 X 轴";
        public const string FlipStepAxisNameY = "世界 Y 轴";
        public const string RotateStepAxisNameZ = "世界 Z 轴";
        public const string FocusLayer = "PELTAREN_STEP_FOCUS";
        /// <summary>
        /// Removes, in place, every id whose entity carries a PELTAREN_STEPHW group, and returns
        /// how many were removed. Ids that cannot be opened stay in the list.
        /// </summary>
        public static int StripHardware(Transaction tr, List<ObjectId> ids)
        {
            if (tr == null || ids == null || ids.Count == 0) return 0;
            int dropped = 0;
            // Walks backwards so that RemoveAt never shifts an index that has not yet been
            // visited. For example, with 5 ids marked at positions 1 and 3, 3 ids remain and the
            // method returns 2.
            for (int i = ids.Count - 1; i >= 0; i--)
                if (HasHardwareMark(tr, ids[i])) { ids.RemoveAt(i); dropped++; }
            return dropped;
        }
        /// <summary>
        /// Recursively explodes block references and keeps only solids, regions and surfaces. Any
        /// other entity, a failed explode, or a call with depth above 3 adds one to dropped.
        /// Starting at depth 0, pieces reached at depth 4 are dropped.
        /// </summary>
        static void CollectExplodedPieces(Entity e, List<Entity> pieces,
            ref int dropped, int depth)
        {
            if (depth > 3) { dropped++; return; }
            var br = e as BlockReference;
            if (br != null)
            {
                var col = new DBObjectCollection();
                // A reference that fails to explode counts as one dropped item, however much it
                // contains.
                try { br.Explode(col); }
                catch { dropped++; return; }
                foreach (DBObject o in col)
                {
                    var sub = o as Entity;
                    // Non-entity objects returned by Explode are skipped without being counted.
                    if (sub == null) continue;
                    CollectExplodedPieces(sub, pieces, ref dropped, depth + 1);
                }
                return;
            }
            if (e is Solid3d || e is Region || e is Surface)
            {
                pieces.Add(e);
                return;
            }
            dropped++;
        }
    }
}
