/*
 * Exercises how StepPlan edits and stores a StepPlanData table: building rows, inserting, moving
 * and removing steps with renumbering and old-to-new number maps, and merging step numbers found
 * on a drawing. Two tests round-trip the table through an Xrecord in a fresh in-memory Database's
 * named objects dictionary. StepPlan.LastReadError is static state set by each LoadStandalone and
 * read right after it.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    /// <summary>The step table's rules that the step panel's insert / move / delete and the -5 editor rest on.</summary>
    public class StepPlanTests
    {
        /// <summary>
        /// Each argument becomes one step, numbered in order from 1, whose keys are the argument
        /// split on spaces.
        /// </summary>
        static StepPlanData Plan(params string[] keys)
        {
            var d = new StepPlanData();
            foreach (string k in keys) StepPlan.AddStep(d, k.Split(' '), "");
            return d;
        }

        [Fact]
        public void InsertMoveAndRemoveRenumberAndMapOldToNew()
        {
            var d = Plan("1", "2", "3");
            int landed;
            // The map lists only the steps that existed before, and none of them moved.
            var map = StepPlan.InsertStep(d, 9, null, "", out landed);      // past the end → appended blank slot
            Assert.Equal(4, landed);
            Assert.Empty(d.Find(4).Keys);
            Assert.Equal(new Dictionary<int, int> { { 1, 1 }, { 2, 2 }, { 3, 3 } }, map);

            // Keys are trimmed and blank entries dropped; the old steps 2 and 3 shift to 3 and 4.
            map = StepPlan.InsertStep(d, 2, new[] { " 9 ", "" }, "", out landed);
            Assert.Equal(new[] { "9" }, d.Find(2).Keys);
            Assert.Equal(3, map[2]);
            Assert.Equal(4, map[3]);

            // The table is now "1", "9", "2", "3", blank; moving step 4 to 1 gives "3", "1", "9",
            // "2", blank.
            map = StepPlan.MoveStep(d, 4, 1);                               // "3" to the front
            Assert.Equal("3", d.Find(1).KeysText);
            Assert.Equal(1, map[4]);
            Assert.Equal(2, map[1]);
            // There is no step 6, so the move returns null instead of a map.
            Assert.Null(StepPlan.MoveStep(d, 6, 1));

            // Removing step 2 ("1") closes the gap, so the rows are renumbered 1 to 4.
            Assert.True(StepPlan.RemoveStep(d, 2));
            Assert.Equal(new[] { "3", "9", "2", "" }, d.Steps.ConvertAll(s => s.KeysText).ToArray());
            Assert.Equal(new[] { 1, 2, 3, 4 }, d.Steps.ConvertAll(s => s.No).ToArray());
            // This removes the trailing blank step left by the first insert.
            Assert.True(StepPlan.RemoveLastStep(d));
            Assert.Equal(0, StepPlan.AddStep(d, new[] { " " }, ""));          // a step needs a number
        }

        [Fact]
        public void DrawingStepsAreUnionedByCountingRowsBelowThem()
        {
            var d = new StepPlanData();
            StepPlan.EnsureRowAt(d, 1, new[] { "1" }, "");
            StepPlan.EnsureRowAt(d, 3, new[] { "3" }, "");
            // A row already at 3 is left alone and its keys are not replaced; 0 reports that
            // nothing was made.
            Assert.Equal(0, StepPlan.EnsureRowAt(d, 3, new[] { "x" }, ""));
            int skipped;
            int added = StepPlan.UnionDrawingSteps(d, new Dictionary<int, List<string>>
                { { 1, new List<string> { "x" } }, { 2, new List<string> { "2" } }, { 5, new List<string> { "5" } }, { 6, new List<string>() } }, out skipped);
            // Row 1 keeps its own keys, steps 2 and 5 are added, and one entry is reported as
            // skipped, which leaves four rows.
            Assert.Equal(2, added);
            Assert.Equal(1, skipped);
            Assert.Equal(new[] { "1", "2", "3", "5" }, d.Steps.ConvertAll(s => s.KeysText).ToArray());
        }

        [Fact]
        public void TableSurvivesTheDrawingWithEscapesOverridesAnglesAndPins()
        {
            // A database built without a document, so the Xrecord is read and written without an
            // open drawing.
            var db = new Database(true, true);
            var d = Plan("1 2", "3");
            // The bar, percent sign and newline must survive the bar-separated stored text.
            d.Find(1).Note = "左|右 100%\n换行";
            // 80 and 200 are kept, -5 and NaN become 0, and 12.34567 is rounded to 12.346.
            Assert.True(StepPlan.SetOverrides(d, 1, 80, -5, double.NaN, 0, 12.34567, 200));
            // Angles are wrapped into 0 to 360: -90 becomes 270, 450 becomes 90, and 360 becomes
            // 0.
            Assert.True(StepPlan.SetRot(d, 1, -90, 450, 360));
            // The duplicate and the blank pin are dropped, which leaves 2A and 2B.
            Assert.True(StepPlan.SetPins(d, 1, "2", new[] { "2A", "2A", " ", "2B" }));
            Assert.True(StepPlan.SetPins(d, 1, "1", new[] { "1F" }));
            Assert.True(StepPlan.ReplaceKeys(d, 1, new[] { "2", "4" }));     // key 1 gone → its pins go too
            Assert.True(StepPlan.SaveStandalone(db, d));

            var back = StepPlan.LoadStandalone(db);
            Assert.Equal("", StepPlan.LastReadError);
            StepRow r = back.Find(1);
            Assert.Equal("左|右 100%\n换行", r.Note);
            Assert.Equal(new[] { 80, 0, 0, 0, 12.346, 200 }, new[] { r.SepMm, r.GapYMm, r.LeadYMm, r.TagGapYMm, r.DashMm, r.SpanMm });
            Assert.Equal(new[] { 270.0, 90, 0 }, new[] { r.RotZDeg, r.RotXDeg, r.RotYDeg });
            Assert.Equal(new[] { "2A", "2B" }, r.PinsOf("2"));
            Assert.Empty(r.PinsOf("1"));
            Assert.Equal("3", back.Find(2).KeysText);
        }

        [Fact]
        public void ForeignOrEmptyRecordsLoadAsAnEmptyTableWithTheReason()
        {
            var db = new Database(true, true);
            Assert.True(StepPlan.LoadStandalone(db).IsEmpty);
            Assert.Equal("", StepPlan.LastReadError);                         // never planned is not an error
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The header does not match; the row for step 2 still parses, and the row numbered
                // 0 is dropped.
                var xr = new Xrecord { Data = new ResultBuffer(new TypedValue(1, "#OTHER|1"), new TypedValue(1, "S|2|7|"), new TypedValue(1, "S|0|8|")) };
                nod.SetAt(StepPlan.Key, xr);
                tr.AddNewlyCreatedDBObject(xr, true);
                tr.Commit();
            }
            var d = StepPlan.LoadStandalone(db);
            Assert.Contains("版本头不符", StepPlan.LastReadError);
            Assert.Equal("7", d.Find(2).KeysText);                            // rows that still parse are kept
            Assert.Single(d.Steps);
            // Describe carries the read failure, so callers that show the table can also show the
            // error.
            Assert.Contains("读取失败", StepPlan.Describe(d));
        }
    }
}
