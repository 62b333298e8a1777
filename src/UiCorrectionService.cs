/*
 * Applies per-energy stage position corrections for the UI whenever the selected layer changes.
 * Existing corrections are cleared first. If the new layer is a tile layer, its cached acquisition
 * parameters are searched for the energy level matching the microscope's present high voltage, and
 * that level's position shift, if any, is applied.
 */
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Infrastructure;
using Plugin.SEM.Model.Project;
using System;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    public class UiCorrectionService
    {
        private readonly ISemMicroscopeManager microscopeManager;

        private readonly ISelectionService selectionService;

        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;

        public UiCorrectionService(ISemMicroscopeManager microscopeManager, ISelectionService selectionService, ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache)
        {
            this.microscopeManager = microscopeManager;
            this.selectionService = selectionService;
            this.tileLayerDataCache = tileLayerDataCache;
            // Corrections only update on selection changes, not when the high voltage changes
            // while the same layer stays selected.
            this.selectionService.CurrentLayerChanged += SelectionService_CurrentLayerChanged;
        }

        private void SelectionService_CurrentLayerChanged(object sender, EventArgs e)
        {
            if (microscopeManager == null)
            {
                return;
            }

            // Clearing before any checks means a non-tile layer, an unmatched voltage or a missing
            // shift all leave the stage with no correction.
            microscopeManager.Stage.ClearUIPositionCorrections();
            var tileLayer = this.selectionService.CurrentLayer as ITileLayer;
            if (tileLayer != null)
            {
                SemAcquisitionParameters parameters = tileLayerDataCache.GetParameters(tileLayer);
                double currentEnergy = microscopeManager.GetBeamHighVoltage(parameters.BeamType);
                // Voltages are compared with a closeness tolerance rather than exact equality. If
                // several levels match, the first in list order is used.
                var energyLevel = parameters.MeaSettings.EnergyLevels.FirstOrDefault(x => x.BeamHighVoltage.RawValue.DoublesAreCloseEnough(currentEnergy));
                if (energyLevel != null)
                {
                   if (energyLevel.SemMeaEnergyLevelOptics.PositionShift != null)
                   {
                       var shift = energyLevel.SemMeaEnergyLevelOptics.PositionShift;
                       // Shift components are taken as metres.
                       microscopeManager.Stage.SetUIPositionCorrections(new Length(shift.X, Length.LengthUnit.Meter), new Length(shift.Y, Length.LengthUnit.Meter));
                   }
                }
            }
        }
    }
}
