using System.Collections.Generic;
using System.Linq;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    public class PackLayoutTests
    {
        static PackLayout.Part P(string code, double l, double w, double t, int qty = 1)
            => new PackLayout.Part { Code = code, Name = code, L = l, W = w, T = t, Qty = qty };

        // two 1000×500×18, one 600×400×25, one 300×200×18: pieces in Expand order A, A, B, C
        static readonly PackLayout.Part[] Rows = { P("A", 500, 1000, 18, 2), P("B", 600, 400, 25), P("C", 300, 200, 18) };

        [Fact]
        public void LayersFollowThicknessOrTheEditedPlan()
        {
            var r = PackLayout.Compute(Rows, new PackLayout.Options());
            Assert.Equal(new[] { 2, 3, 1, 1 }, r.InstanceLayer);
            Assert.Equal(new[] { 25.0, 18, 18 }, r.Layers.Select(l => l.Height));
            Assert.Equal(61 + 20 + 20, r.RealHeight);
            Assert.Equal(7, r.Layers[0].Boards.Single(b => b.Code == "C").PadThk);

            // PackEditDialog's numbers: below 1 counts as 1, gaps close up (0, 3, 5 → 1, 2, 3)
            r = PackLayout.Compute(Rows, new PackLayout.Options(), new[] { 3, 5, 0, 0 });
            Assert.Equal(new[] { 2, 3, 1, 1 }, r.InstanceLayer);
            Assert.Empty(r.OverrideProblems);

            // a layer too small for what it was given: the rest goes to new layers and is reported
            r = PackLayout.Compute(Rows, new PackLayout.Options(), new[] { 1, 1, 1, 1 });
            Assert.Equal(2, r.OverrideProblems.Count(p => p.StartsWith("第 1 层放不下 A 1000×500×18")));
            Assert.Equal(3, r.Layers.Count);

            // the edit command lets the floor grow: widening wins the tie with lengthening
            r = PackLayout.Compute(Rows, new PackLayout.Options { AutoGrowBox = true }, new[] { 1, 1, 2, 2 });
            Assert.Empty(r.OverrideProblems);
            Assert.Equal((1000.0, 1000.0, 1), (r.AreaL, r.AreaW, r.AreaGrowLayer));

            r = PackLayout.Compute(Rows, new PackLayout.Options(), new[] { 1, 2 });
            Assert.StartsWith("分层表给了 2 层号、实际有 4 件", r.Notes[0]);
            Assert.Equal(new[] { 2, 3, 1, 1 }, r.InstanceLayer);
        }

        [Fact]
        public void FoamFillsTheGapsAndTheRingSetsTheInnerSize()
        {
            var r = PackLayout.Compute(Rows, new PackLayout.Options { CornerThk = 5, EvaThk = 10 });
            Assert.Equal((1030.0, 530.0), (r.InnerL, r.InnerW));
            foreach (var ly in r.Layers)
            {
                // boards and foam blocks cover the floor once, without overlap
                Assert.Equal(1000.0 * 500, ly.Boards.Concat(ly.Foams).Sum(b => b.L * b.W), 6);
                Assert.All(ly.Foams, f => Assert.Equal(ly.Height, f.Thk));
            }

            // slivers under 0.4 % of the floor are counted, not laid
            r = PackLayout.Compute(new[] { P("D", 995, 500, 18), P("G", 1000, 100, 18) }, new PackLayout.Options());
            Assert.Empty(r.Layers[0].Foams);   // the centred board leaves 2.5 mm each side
            Assert.Equal(2, r.SliversSkipped);
            Assert.Equal(1000.0 * 400, r.Layers[1].Foams.Sum(f => f.L * f.W));
        }

        [Fact]
        public void HardwareKitJoinsTheLayerItRaisesLeast()
        {
            var opt = new PackLayout.Options { HwOn = true, HwL = 300, HwW = 200, HwH = 150, HwUpright = true };
            var parts = new List<PackLayout.Part> { P("D", 800, 500, 160), P("E", 500, 300, 18) };
            var r = PackLayout.Compute(parts, opt);
            Assert.Equal(2, parts.Count);   // the kit joins this run only
            Assert.Equal(new[] { 160.0, 150 }, r.Layers.Select(l => l.Height));
            Assert.Contains(r.Layers[1].Boards, b => b.IsHw && b.Code == PackLayout.HwCode);
            Assert.Equal(132, r.Layers[1].Boards.Single(b => b.Code == "E").PadThk);
            Assert.StartsWith("五金包（厚 150mm）并进第 2 层：该层由 18 长高到 150mm", r.Notes.Single());

            // no layer can take it: it gets a layer of its own
            r = PackLayout.Compute(new[] { P("F", 700, 500, 18) }, opt);
            Assert.Equal(new[] { 18.0, 150 }, r.Layers.Select(l => l.Height));
            Assert.StartsWith("五金包厚 150mm", r.Notes.Single());
        }
    }
}
