/*
 * Tests two conversions of SEM acquisition settings. The first is an API view that wraps a
 * parameter set, converting units and relaying its change notifications until disposed. The second
 * is a convertor between an energy level's optics and a column preset that carries the working
 * distance as an offset from a reference distance.
 */
using System.Collections.Generic;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Plugin.SEM.XTUIInteroperability;
using Rendario.Applications.Perseus.Plugin.SEM.Manager;
using WCFBidirectionalConnection.Interfaces.Datastructures;
using Xunit;

public class AcquisitionParametersTests
{
    [Fact]
    public void TheApiViewConvertsUnitsFollowsNestedChangesAndSetsTheFirstLevelsFrames()
    {
        var parameters = new SemAcquisitionParameters();
        var second = new SemMeaEnergyLevel { NumberOfFrames = 7 };
        parameters.MeaSettings.UsedEnergyLevels = new List<ISemMeaEnergyLevel> { new SemMeaEnergyLevel(), second };
        var api = new SemApiAcquisitionParameters(parameters);
        var changes = new List<string>();
        api.PropertyChanged += (s, e) => changes.Add(e.PropertyName);

        api.DwellTimeInSeconds = 3e-6;
        api.ScanResolution = new Rendario.Applications.Perseus.Base.Types.ScanResolution(768, 512);
        parameters.MeaSettings.ReferenceNumberOfFrames = 4;
        // With two energy levels, the frame count written here lands on the first level; the
        // second keeps its 7 frames, as the asserts below check.
        api.NumberOfFrames = 2;

        Assert.Equal(3e-6, parameters.DwellTime.RawValue, 15);
        Assert.Equal((768, 512), (parameters.ScanResolution.Width, parameters.ScanResolution.Height));
        Assert.Equal(new[] { "DwellTimeInSeconds", "ScanResolution", "NumberOfFrames" }, changes);
        Assert.Equal((2u, 7), (api.NumberOfFrames, second.NumberOfFrames));

        // After disposal the view stops relaying changes: the dwell time set next adds no fourth
        // entry to the list.
        api.Dispose();
        parameters.DwellTime = new Rendario.Types.Dwell(1e-6);
        Assert.Equal(3, changes.Count);
    }

    [Fact]
    public void OpticsGoToAColumnPresetAsAWorkingDistanceOffsetAndComeBackWhole()
    {
        var level = new SemMeaEnergyLevel();
        level.SemMeaEnergyLevelOptics.WorkingDistance = 5.2e-3;
        level.SemMeaEnergyLevelOptics.Stigmator = new DoublePair(0.1, -0.2);
        var preset = new FakeColumnPreset { Contrast = 40, Spotsize = 3, LensAlign = new DoubleXY(1, 2) };

        EnergyLevelColumnPresetConvertor.FillColumnPresetByEnergyLevel(preset, level, 5e-3);

        // A working distance of 5.2 mm against the 5 mm reference is carried as a 0.2 mm
        // correction, and the preset's lens alignment is cleared rather than kept.
        Assert.Equal(0.2e-3, preset.WorkingDistanceCorr, 12);
        Assert.Equal((5000.0, 40.0), (preset.HighVoltage, preset.Contrast));
        Assert.Equal((0.1, -0.2), (preset.Stigmator.X, preset.Stigmator.Y));
        Assert.Null(preset.LensAlign);

        preset.WorkingDistanceCorr = 0.5e-3;
        preset.SourceTilt = new DoubleXY(3, 4);
        EnergyLevelColumnPresetConvertor.FillEnergyLevelByColumnPreset(level, preset, 5e-3);

        // Back the other way, the 0.5 mm correction plus the 5 mm reference gives 5.5 mm, and the
        // preset's contrast of 40 becomes the gain.
        Assert.Equal(5.5e-3, level.SemMeaEnergyLevelOptics.WorkingDistance.Value, 12);
        Assert.Equal(40.0, level.SemMeaEnergyLevelOptics.Gain);
        Assert.Equal((3.0, 4.0), (level.SemMeaEnergyLevelOptics.SourceTilt.X, level.SemMeaEnergyLevelOptics.SourceTilt.Y));
        Assert.Equal(4e-12, level.BeamCurrent.Amperes, 15);
        Assert.Null(level.SemMeaEnergyLevelOptics.LensAlignment);
    }
}
