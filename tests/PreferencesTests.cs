/*
 * Checks that PreferencesService writes presets and last-used values to disk and reads them back,
 * and that an unparsable preferences file loads as defaults. The first test adds a preset, saves,
 * records last-used values, reloads and checks them, then deletes the preset and reloads again.
 * The second writes bad JSON where the service reads, then checks the defaults that Load returns.
 * Both rely on TestEnv pointing the per-user folders at a temporary root.
 */
using System;
using System.IO;
using Peltaren.Services;
using Xunit;

namespace Peltaren.Tests
{
    public class PreferencesTests
    {
        [Fact]
        public void PresetsAreSavedReloadedAndDeletedAsFunctionPanelUsesThem()
        {
            var pf = PreferencesService.Load();
            Assert.Contains(pf.Presets, p => p.Name == "按实大小");
            // PresetManagerDialog.SaveCurrent, then ApplyPresetByName and SaveQuickPreferences
            pf.Presets.Add(new PreferencesService.Preset { Name = "柜门", Scale = 0.5, LabelHeight = 30, LtScale = 2 });
            PreferencesService.Save();
            // This is set after Save, yet the reload still finds it, so UpdateLastUsed must write
            // this field along with the last-used values.
            pf.LastPresetName = "柜门";
            var angles = new LeaderAngleTable { F = 45 };
            PreferencesService.UpdateLastUsed(0.5, 30, "small", 2, false, 1, 80, angles, true);
            // Changing the table after the call must not alter what was stored: the reload below
            // still expects 45.
            angles.F = 90;

            pf = PreferencesService.Load();
            var door = pf.Presets.Find(p => p.Name == "柜门");
            Assert.Equal(0.5, door.Scale);
            Assert.Equal(30, door.LabelHeight);
            Assert.Equal("柜门", pf.LastPresetName);
            Assert.Equal(45, pf.LastUsed.LeaderAngles.F);
            Assert.True(pf.LastUsed.AutoLabelEnabled);
            // the dialog edits copies of the rows: removing a copy must drop the stored preset
            Assert.True(pf.Presets.Remove(new PreferencesService.Preset { Name = "柜门" }));
            // Put back so that DeletePreset has a stored preset to remove.
            pf.Presets.Add(door);

            PreferencesService.DeletePreset("柜门");
            pf = PreferencesService.Load();
            // DeletePreset drops only the named preset; the one present by default survives.
            Assert.DoesNotContain(pf.Presets, p => p.Name == "柜门");
            Assert.Contains(pf.Presets, p => p.Name == "按实大小");
        }

        [Fact]
        public void UnreadableFileGivesDefaultsAndNoHingeMemory()
        {
            // read here, not in a static field: under Mono that can run before TestEnv points XDG_DATA_HOME away
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorvitor", "preferences.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "{ not json");
            // Load reads the file it was just given and falls back to defaults instead of throwing
            // on invalid JSON.
            var pf = PreferencesService.Load();
            Assert.Same(pf, PreferencesService.Current);
            Assert.Single(pf.Presets);
            Assert.Equal(25, pf.LastUsed.LabelHeight);
            Assert.Null(pf.Hinge);   // HingeCupDialog keeps its own defaults
            Assert.True(pf.ExpIges);
        }
    }
}
