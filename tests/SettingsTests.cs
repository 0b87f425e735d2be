/*
 * Tests three static helpers of the settings classes: migration of the version-1 flat views
 * layout, conversion of millimetres to LineWeight, and clamping of the detail dash scale. The
 * dash-scale test saves and reloads through the real file, found under TestEnv.Root.
 */
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ViewsFlatMigrationUsesSlotsFirstThenEnableFlags()
        {
            var bySlots = new ViewsFlatSettings.Settings { LayoutVersion = 1, Slot0TopLeft = "后视", Slot2BottomLeft = "东南等轴测", EnableFront = true };
            // When any slot is filled, the names come from the slots in slot order and EnableFront
            // is ignored; true means the settings were changed.
            Assert.True(ViewsFlatSettings.MigrateOldLayout(bySlots));
            Assert.Equal(new[] { "后视", "东南等轴测" }, ViewsFlatSettings.EnabledNames(bySlots));
            Assert.Equal(2, bySlots.LayoutVersion);
            Assert.Null(bySlots.Slot0TopLeft);
            // Migration sets version 2 and clears the slots, so a second call has nothing to do
            // and returns false.
            Assert.False(ViewsFlatSettings.MigrateOldLayout(bySlots));

            // No slots and every flag off still yields four views, so an empty selection is not
            // kept.
            var byFlags = new ViewsFlatSettings.Settings { LayoutVersion = 1, EnableFront = false, EnableLeft = false, EnableRight = false, EnableTop = false, EnableIso = false };
            ViewsFlatSettings.MigrateOldLayout(byFlags);
            Assert.Equal(new[] { "前视", "左视", "俯视", "西南等轴测" }, ViewsFlatSettings.EnabledNames(byFlags));
        }

        [Fact]
        public void LineWeightRoundsToHundredthsAndClamps()
        {
            Assert.Equal(LineWeight.ByLayer, ViewsFlatSettings.MmToLw(-1));
            // Millimetres become hundredths: 0.25 mm gives 25.
            Assert.Equal((LineWeight)25, ViewsFlatSettings.MmToLw(0.25));
            // 5 mm would be 500, above the largest lineweight, so it is clamped to 2.11 mm.
            Assert.Equal(LineWeight.LineWeight211, ViewsFlatSettings.MmToLw(5));
        }

        [Fact]
        public void DetailDashScaleIsClampedOnSaveAndLoad()
        {
            // Non-numbers and negatives fall back to 1.0 rather than to the minimum.
            Assert.Equal(1.0, DetailSettings.ClampDashScale(double.NaN));
            Assert.Equal(1.0, DetailSettings.ClampDashScale(-5));
            var s = DetailSettings.Load();
            s.DashScale = 0.001;
            DetailSettings.Save(s);
            Assert.Equal(DetailSettings.DashScaleMin, DetailSettings.Load().DashScale);
            // The file text holds 0.01, so the clamp is applied before writing, not only when
            // reading.
            Assert.Contains("0.01", File.ReadAllText(Directory.GetFiles(TestEnv.Root, "detail_settings.json", SearchOption.AllDirectories)[0]));
        }
    }
}
