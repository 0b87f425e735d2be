/*
 * Small helper classes supply predicates, comparers, key selectors and a lookup for StepLineArt
 * code. They test object ids with IsOfType against "Line", order Group and Laid items by No, and
 * give a Laid item's edges from its new centre and size. Each class keeps the state its members
 * read in public fields, so those fields must be set before the members are called.
 */
using System;

namespace Peltaren.Services
{
    internal static partial class StepLineArt
    {
        private sealed class nz
        {
            public Autodesk.AutoCAD.DatabaseServices.Database db;
            public Autodesk.AutoCAD.DatabaseServices.Transaction tr;

            /// <summary>
            /// Reads db and tr, so both must be assigned first; cda makes the same check.
            /// </summary>
            internal bool ccz(Autodesk.AutoCAD.DatabaseServices.ObjectId x)
            {
                return StepLineArt.IsOfType(this.db, this.tr, x, "Line");
            }

            public Func<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool> ccx;

            internal bool cda(Autodesk.AutoCAD.DatabaseServices.ObjectId x)
            {
                return StepLineArt.IsOfType(this.db, this.tr, x, "Line");
            }

            public Func<Autodesk.AutoCAD.DatabaseServices.ObjectId, bool> ccy;
        }

        private sealed partial class nw
        {
            internal int ccm(StepLineArt.Group a, StepLineArt.Group b)
            {
                return a.No.CompareTo(b.No);
            }

            internal string ccn(StepLineArt.Group g)
            {
                return g.No.ToString();
            }

            internal int cco(StepLineArt.Laid a, StepLineArt.Laid b)
            {
                return a.No.CompareTo(b.No);
            }

            internal int ccp(StepLineArt.Laid x)
            {
                return x.Rings;
            }

            internal double ccq(StepLineArt.Laid x)
            {
                // Half-size offsets from the centre, e.g. NewCy 10 and H 4 give a bottom of 8 here
                // and a top of 12 from ccr.
                return x.NewCy - x.H * 0.5;
            }

            internal double ccr(StepLineArt.Laid x)
            {
                return x.NewCy + x.H * 0.5;
            }

            internal double ccs(StepLineArt.Laid x)
            {
                // Same offset on the x axis: NewCx 5 and W 2 give a left of 4 and a right of 6.
                return x.NewCx - x.W * 0.5;
            }

            internal double cct(StepLineArt.Laid x)
            {
                return x.NewCx + x.W * 0.5;
            }
        }

        private sealed class oa
        {
            public int n;

            internal bool cdb(StepLineArt.Group x)
            {
                // Matches on equal No, so every Group with the number n passes.
                return x.No == this.n;
            }
        }

        private sealed class ob
        {
            public StepPlanData ovPlan;

            internal StepRow cdc(int no)
            {
                // With no plan set there is nothing to search, so this returns null rather than
                // calling Find.
                if (this.ovPlan != null)
                    return this.ovPlan.Find(no);
                return null;
            }
        }
    }
}
