/*
 * Keeps the acquisition parameters of the tile layers in one linked collection in step, and moves
 * or resizes each layer's reduced areas when the layer's geometry changes. SetupTileLayer queues
 * every parameter change of a layer with its property name, which may be a dotted path such as
 * "FocusSettings.FocusStackingData.NumberOfPlanes". For each source and target pair,
 * UpdateAcquisitionParameters reads both layers' parameters from the shared cache and walks the
 * path. Each level strips the first segment with GetSubPropertyName and hands the rest to a
 * narrower method, until a single name picks one value to copy. Unexpected names throw
 * ArgumentException.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.SAL;
using Plugin.SEM.Infrastructure.Shared;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Interfaces.DataStructures;
using Plugin.SEM.Model.Project;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using ScanResolution = Rendario.Applications.SAL.ScanResolution;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Services;
    using Maps.Plugins.Services.Layers.DataCache;
    using Maps.Plugins.Services.TileLayerSyncService;

    /// <summary>
    /// Mirrors acquisition settings between the tile layers of one linked collection. A property
    /// change on one layer's parameters is queued with its dotted path, and the base class replays
    /// it through UpdateAcquisitionParameters for each other layer, dispatched by the parameter
    /// type.
    /// </summary>
    public class SemTileLayerCollectionSynchronizer : BaseTileLayerCollectionSynchronizer
    {
        #region members       
        /// <summary>
        /// Per-layer parameter store. Every update method below looks both layers up here again on
        /// each call, so no parameter objects are held between changes.
        /// </summary>
        private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;

        /// <summary>
        /// Performs the reduced-area moves and proportional resizes for a layer, given that layer's
        /// parameters.
        /// </summary>
        private readonly ILayerToReducedAreaLink layerToReducedAreaLink;

        /// <summary>
        /// Used only to refresh reduced-area visibility after IsUsed has been copied to a target
        /// layer.
        /// </summary>
        private readonly ReducedAreaManager reducedAreaManager;

        public override Guid pluginGuid => PluginGuidHolder.Guid;
        #endregion

        #region constructor
        public SemTileLayerCollectionSynchronizer(ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache, ILayerToReducedAreaLink layerToReducedAreaLink, ReducedAreaManager reducedAreaManager)
        {
            this.tileLayerDataCache = tileLayerDataCache;

            this.layerToReducedAreaLink = layerToReducedAreaLink;

            this.reducedAreaManager = reducedAreaManager;
            // Registers the single update action this class supplies. It is keyed by the same type
            // that SetupTileLayer passes with each queued change, so replays for SEM parameters
            // reach UpdateAcquisitionParameters.
            UpdateActionForTypeDictionary.Add(typeof(SemAcquisitionParameters), UpdateAcquisitionParameters);

            // Filled once in the constructor, before any layer can be set up, so the names are
            // present by the time the first change is queued.
            this.PopulateBlackList();
        }

        #endregion

        #region public or protected methods

        /// <summary>
        /// Runs the base setup first, then hooks the layer's parameters so that every
        /// PropertyChanged they raise becomes a queued change for this layer and collection.
        /// </summary>
        protected override void SetupTileLayer(ITileLayer tileLayer, Guid collectionId)
        {
            base.SetupTileLayer(tileLayer, collectionId);

            // Cast to SerializableBase to reach its PropertyChanged event.
            var parameters = (SerializableBase)this.tileLayerDataCache.GetParameters(tileLayer);

            // The handler captures tileLayer and collectionId, so the queued change names this
            // layer as its source. args.PropertyName is passed on unchanged, and
            // UpdateAcquisitionParameters later splits it on dots.
            parameters.PropertyChanged +=
                (sender, args) =>
                    this.QueueChange(tileLayer, collectionId, typeof(SemAcquisitionParameters), args.PropertyName);

        }

        /// <summary>
        /// Fills the base class's PropertyBlackOutList. Most entries are top-level names of
        /// SemAcquisitionParameters, while the last one is a full dotted path into
        /// VsAcquisitionParameters.
        /// </summary>
        private void PopulateBlackList()
        {
            // Tile00Center and ReducedAreaParameters still have copy branches in
            // UpdateAcquisitionParameters. Removing either name from this list can make those
            // branches reachable.
            this.PropertyBlackOutList.Add("Tile00Center");
            this.PropertyBlackOutList.Add("ScanRotationCorrectionOffset");
            this.PropertyBlackOutList.Add("HfwCorrectionMultiplier");
            // DisplayPlaneIndex, ReferencePlaneIndex and Planes have no case in
            // UpdateAcquisitionParameters. A change to any of them that reached that method would
            // fall to its default branch and throw.
            this.PropertyBlackOutList.Add("DisplayPlaneIndex");
            this.PropertyBlackOutList.Add("ReferencePlaneIndex");
            this.PropertyBlackOutList.Add("Planes");
            this.PropertyBlackOutList.Add("ReducedAreaParameters");
            this.PropertyBlackOutList.Add("AutofunctionsDefinitions");

            // ReSharper disable once StringLiteralTypo
            this.PropertyBlackOutList.Add("VsAcquisitionParameters.PlaneInfos");
        }

        /// <summary>
        /// A position change moves every reduced area of the layer, using the layer's current
        /// parameters from the cache.
        /// </summary>
        protected override void PositionChanged(ITileLayer tileLayer)
        {
            this.MoveAllReducedAreas(tileLayer);
        }

        /// <summary>
        /// Initial setup of a tile set does the same move as a position change.
        /// </summary>
        protected override void InitialSetupForTileset(ITileLayer tileLayer)
        {
            this.MoveAllReducedAreas(tileLayer);
        }

        /// <summary>
        /// A physical size change resizes and shifts the reduced areas proportionally instead of
        /// only moving them. This is the same call that follows a copied reduced-area Location.
        /// </summary>
        protected override void PhysicalDimensionChanged(ITileLayer tileLayer)
        {
            this.UpdateReducedAreaLocation(tileLayer);
        }
        #endregion

        #region private methods

        // NOTE: the parameters must be named as described in the Delegate for UpdateActionForTypeDictionary
        // so dictionary can use the same delegate definition for all updates, allowing calls like  UpdateActionForTypeDictionary[source.GetType()](args)
        // with properly assembled arguments (there is no logical need to name parameters as well, only objects must be in required order)   
        public void UpdateAcquisitionParameters(string propertyChanged, ITileLayer source, ITileLayer target)
        {
            // Values flow only from source to target, and only the one named property or nested
            // value is written on each call.
            SemAcquisitionParameters sourceParameters = this.tileLayerDataCache.GetParameters(source);
            SemAcquisitionParameters targetParameters = this.tileLayerDataCache.GetParameters(target);
            // The segment count decides the route. "Hfw" gives one segment and a direct copy
            // below. "FocusSettings.UseFocalPlane" gives two, so the else branch dispatches on
            // "FocusSettings" and passes "UseFocalPlane" on.
            string[] subProperties = propertyChanged.Split('.');
            if (subProperties.Length == 1)
            {
                switch (propertyChanged)
                {
                    // A whole-object change to any of these names copies nothing. For
                    // ProcessingParameters, FocusSettings and AutofunctionsDefinitions, only the
                    // dotted changes handled in the else branch reach the target.
                    case "AutofunctionsDefinitions":
                    case "HfwCorrectionMultiplier":
                    case "ProcessingParameters":
                    case "FocusSettings":
                    case "ScanRotationCorrectionOffset":
                        break;
                    case nameof(SemAcquisitionParameters.DwellTime):
                        targetParameters.DwellTime = sourceParameters.DwellTime;
                        break;
                    case nameof(SemAcquisitionParameters.ScanResolution):
                        // A whole ScanResolution change replaces the target's value. A dotted
                        // change such as "ScanResolution.Width" copies a single dimension through
                        // UpdateScanResolution instead.
                        targetParameters.ScanResolution = sourceParameters.ScanResolution;
                        break;
                    case nameof(SemAcquisitionParameters.BeamType):
                        targetParameters.BeamType = sourceParameters.BeamType;
                        break;
                    case nameof(SemAcquisitionParameters.LineIntegration):
                        targetParameters.LineIntegration = sourceParameters.LineIntegration;
                        break;
                    case nameof(SemAcquisitionParameters.ScanInterlacing):
                        targetParameters.ScanInterlacing = sourceParameters.ScanInterlacing;
                        break;
                    case nameof(SemAcquisitionParameters.Hfw):
                        // Only Hfw itself is copied. HfwCorrectionMultiplier, matched with the
                        // skipped names above, stays per layer.
                        targetParameters.Hfw = sourceParameters.Hfw;
                        break;
                    case nameof(SemAcquisitionParameters.CurrentJobType):
                        targetParameters.CurrentJobType = sourceParameters.CurrentJobType;
                        break;
                    case nameof(SemAcquisitionParameters.AcquisitionType):
                        targetParameters.AcquisitionType = sourceParameters.AcquisitionType;
                        break;
                    case nameof(SemAcquisitionParameters.Tile00Center):
                        targetParameters.Tile00Center = sourceParameters.Tile00Center;
                        break;
                    case nameof(SemAcquisitionParameters.ReducedAreaParameters):
                        targetParameters.ReducedAreaParameters = sourceParameters.ReducedAreaParameters;
                        break;
                    case nameof(SemAcquisitionParameters.IsUsedInDebrisAnalysis):
                        targetParameters.IsUsedInDebrisAnalysis = sourceParameters.IsUsedInDebrisAnalysis;
                        break;
                    case nameof(SemAcquisitionParameters.IsSelectedForAcquisition):
                        targetParameters.IsSelectedForAcquisition = sourceParameters.IsSelectedForAcquisition;
                        break;
                    case nameof(SemAcquisitionParameters.OrderInAcquisition):
                        targetParameters.OrderInAcquisition = sourceParameters.OrderInAcquisition;
                        break;
                    case nameof(SemAcquisitionParameters.MaskSelected):
                        targetParameters.MaskSelected = sourceParameters.MaskSelected;
                        break;
                    case nameof(SemAcquisitionParameters.TemplateVacuumMode):
                        targetParameters.TemplateVacuumMode = sourceParameters.TemplateVacuumMode;
                        break;
                    case nameof(SemAcquisitionParameters.MeaSettings):
                        targetParameters.MeaSettings = sourceParameters.MeaSettings;
                        break;
                    case nameof(SemAcquisitionParameters.VsAcquisitionParameters):
                        // VsAcquisitionParameters and EarlyTerminationParameters are not
                        // reassigned. CopyFrom fills the target's existing object, so anything
                        // already holding that object keeps pointing at the updated one.
                        targetParameters.VsAcquisitionParameters.CopyFrom(sourceParameters.VsAcquisitionParameters);
                        break;
                    case nameof(SemAcquisitionParameters.EarlyTerminationParameters):
                        targetParameters.EarlyTerminationParameters.CopyFrom(sourceParameters.EarlyTerminationParameters);
                        break;
                    case nameof(SemAcquisitionParameters.AutofunctionSelectedTilesLists):
                        // The selected-tile lists are rebuilt in full from new list objects; see
                        // UpdateAutofunctionSelectedTilesLists.
                        this.UpdateAutofunctionSelectedTilesLists(sourceParameters, targetParameters);
                        break;
                    default:
                        // Any top-level name without a case lands here, for example a newly added
                        // property that raises PropertyChanged. Such a name needs a case above to
                        // be replayed without throwing.
                        throw new ArgumentException($"updating for property {propertyChanged} is missing!");
                }
            }
            else
            {
                // Only the first segment is matched. GetSubPropertyName strips it, so
                // "ReducedAreaParameters.Location" reaches UpdateReducedAreaParameters as
                // "Location".
                switch (subProperties[0])
                {
                    case nameof(SemAcquisitionParameters.ReducedAreaParameters):
                        // This call alone also receives the target layer, because reduced-area
                        // changes act on that layer's areas as well as on its parameters.
                        this.UpdateReducedAreaParameters(target, GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.VsAcquisitionParameters):
                        this.UpdateVsAcquisitionParameters(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.EarlyTerminationParameters):
                        this.UpdateEarlyTerminationParameters(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.ProcessingParameters):
                        this.UpdateProcessingParameters(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.FocusSettings):
                        this.UpdateFocusSettings(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.AutofunctionsDefinitions):
                        this.UpdateAutofunctionsDefinitions(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.ScanResolution):
                        this.UpdateScanResolution(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    case nameof(SemAcquisitionParameters.MeaSettings):
                        this.UpdateMeaSettings(GetSubPropertyName(propertyChanged), sourceParameters, targetParameters);
                        break;
                    // Nested changes inside this property are dropped, and no exception is thrown
                    // for them.
                    case nameof(SemAcquisitionParameters.AutofunctionSelectedTilesLists):
                        // ignored property
                        break;
                    default:
                        // Dotted changes under any other first segment throw, including those
                        // under plain values such as Tile00Center, BeamType or Hfw.
                        throw new ArgumentException($"updating for sub property {subProperties[0]} is missing!");
                }
            }
        }

        /// <summary>
        /// Clears the target list, then adds one new SelectedTileList per source entry, filled by
        /// CopyFrom, in source order. An empty source leaves the target empty.
        /// </summary>
        private void UpdateAutofunctionSelectedTilesLists(SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            target.AutofunctionSelectedTilesLists.Clear();
            foreach (ISelectedTileList selectedTileListToClone in source.AutofunctionSelectedTilesLists)
            {
                var clonedSelectedTileList = new SelectedTileList();
                clonedSelectedTileList.CopyFrom(selectedTileListToClone);
                target.AutofunctionSelectedTilesLists.Add(clonedSelectedTileList);
            }
        }

        /// <summary>
        /// Copies whichever of Width, Height or Depth the remaining path names. Any other name,
        /// including one with a further dot, throws.
        /// </summary>
        private void UpdateScanResolution(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            ScanResolution sourceScanResolution = source.ScanResolution;
            ScanResolution targetScanResolution = target.ScanResolution;
            switch (propertyChanged)
            {
                case nameof(ScanResolution.Width):
                    targetScanResolution.Width = sourceScanResolution.Width;
                    break;
                case nameof(ScanResolution.Height):
                    targetScanResolution.Height = sourceScanResolution.Height;
                    break;
                case nameof(ScanResolution.Depth):
                    targetScanResolution.Depth = sourceScanResolution.Depth;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// tileLayerChanging is the target layer passed down from UpdateAcquisitionParameters, so
        /// the side effects below act on the layer being written to.
        /// </summary>
        private void UpdateReducedAreaParameters(ITileLayer tileLayerChanging, string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            IReducedAreaParameters sourceReducedAreaParameters = source.ReducedAreaParameters;
            IReducedAreaParameters targetReducedAreaParameters = target.ReducedAreaParameters;
            switch (propertyChanged)
            {
                case nameof(IReducedAreaParameters.IsUsed):
                    targetReducedAreaParameters.IsUsed = sourceReducedAreaParameters.IsUsed;
                    // Called after the copy, once the target already holds the new IsUsed value.
                    reducedAreaManager.UpdateReducedAreaVisisbilityIfNeeded(tileLayerChanging);
                    break;
                case nameof(IReducedAreaParameters.ResizeOnHFWChange):
                    targetReducedAreaParameters.ResizeOnHFWChange = sourceReducedAreaParameters.ResizeOnHFWChange;
                    break;
                case nameof(IReducedAreaParameters.MoveOnHFWChange):
                    targetReducedAreaParameters.MoveOnHFWChange = sourceReducedAreaParameters.MoveOnHFWChange;
                    break;
                case nameof(IReducedAreaParameters.Location):
                    targetReducedAreaParameters.Location = sourceReducedAreaParameters.Location;
                    // UpdateReducedAreaLocation reads the target's parameters from the cache
                    // again. The copy must therefore come first, or the resize and shift would use
                    // the old Location.
                    UpdateReducedAreaLocation(tileLayerChanging);
                    break;
                case nameof(IReducedAreaParameters.ReducedAreaGuid):
                    // nop --> intentionally ignore this
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// Copies one MEA setting by name. The two energy lists and the layer's own reference are
        /// left per layer, and any other name throws.
        /// </summary>
        private void UpdateMeaSettings(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            ISemMeaSettingsCheckable sourceMeaSettings = source.MeaSettings;
            ISemMeaSettingsCheckable targetMeaSettings = target.MeaSettings;
            switch (propertyChanged)
            {
                case nameof(ISemMeaSettingsCheckable.ReferenceEnergyIndex):
                    targetMeaSettings.ReferenceEnergyIndex = sourceMeaSettings.ReferenceEnergyIndex;
                    break;
                case nameof(ISemMeaSettingsCheckable.StartingEnergy):
                    targetMeaSettings.StartingEnergy = sourceMeaSettings.StartingEnergy;
                    break;
                case nameof(ISemMeaSettingsCheckable.NumberOfEnergyLevels):
                    targetMeaSettings.NumberOfEnergyLevels = sourceMeaSettings.NumberOfEnergyLevels;
                    break;
                case nameof(ISemMeaSettingsCheckable.OpticalSpacing):
                    targetMeaSettings.OpticalSpacing = sourceMeaSettings.OpticalSpacing;
                    break;
                case nameof(ISemMeaSettingsCheckable.Material):
                    targetMeaSettings.Material = sourceMeaSettings.Material;
                    break;
                case nameof(ISemMeaSettingsCheckable.ReferenceNumberOfFrames):
                    targetMeaSettings.ReferenceNumberOfFrames = sourceMeaSettings.ReferenceNumberOfFrames;
                    break;
                case nameof(ISemMeaSettingsCheckable.UseNumberOfFrames):
                    targetMeaSettings.UseNumberOfFrames = sourceMeaSettings.UseNumberOfFrames;
                    break;
                case nameof(ISemMeaSettingsCheckable.OtherUsedEnergies):
                case nameof(ISemMeaSettingsCheckable.LocalUsedEnergies):
                // Whether the levels are the layer's own, which layer they refer to and the frames
                // text stay per layer too.
                case nameof(ISemMeaSettingsCheckable.IsCustom):
                case nameof(ISemMeaSettingsCheckable.ReferencedTileLayerGuid):
                case nameof(ISemMeaSettingsCheckable.NumberOfFramesString):
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// Repeats the two-level dispatch of UpdateAcquisitionParameters one level down: a single
        /// name copies a value, and a dotted name is routed by its first segment.
        /// </summary>
        private void UpdateVsAcquisitionParameters(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            IVsAcquisitionParameters sourceVsAcquisitionParameters = source.VsAcquisitionParameters;
            IVsAcquisitionParameters targetVsAcquisitionParameters = target.VsAcquisitionParameters;
            string[] subProperties = propertyChanged.Split('.');
            if (subProperties.Length == 1)
            {
                switch (propertyChanged)
                {
                    // A whole change to either collection copies nothing. Dotted LastCorrections
                    // changes cause a full rebuild, and dotted Quads changes go through
                    // UpdateQuad.
                    case nameof(IVsAcquisitionParameters.LastCorrections):
                    case nameof(IVsAcquisitionParameters.Quads):
                        break;
                    case nameof(IVsAcquisitionParameters.UseCustomBeamCurrent):
                        targetVsAcquisitionParameters.UseCustomBeamCurrent = sourceVsAcquisitionParameters.UseCustomBeamCurrent;
                        break;
                    case nameof(IVsAcquisitionParameters.BeamMode):
                        targetVsAcquisitionParameters.BeamMode = sourceVsAcquisitionParameters.BeamMode;
                        break;
                    case nameof(IVsAcquisitionParameters.UseBeamMode):
                        targetVsAcquisitionParameters.UseBeamMode = sourceVsAcquisitionParameters.UseBeamMode;
                        break;
                    case nameof(IVsAcquisitionParameters.DriftCorrected):
                        targetVsAcquisitionParameters.DriftCorrected = sourceVsAcquisitionParameters.DriftCorrected;
                        break;
                    // The reference quad is assigned whole here. Its Enabled and Detector values
                    // also arrive one at a time through UpdateQuad.
                    case nameof(IVsAcquisitionParameters.ReferenceQuad):
                        targetVsAcquisitionParameters.ReferenceQuad = sourceVsAcquisitionParameters.ReferenceQuad;
                        break;
                    case nameof(IVsAcquisitionParameters.LongTermDriftCorrection):
                        // LongTermDriftCorrection and LastOverviewCorrection get new objects
                        // constructed from the source values, rather than the source objects
                        // themselves.
                        targetVsAcquisitionParameters.LongTermDriftCorrection = new DoublePair(sourceVsAcquisitionParameters.LongTermDriftCorrection);
                        break;
                    case nameof(IVsAcquisitionParameters.LastOverviewCorrection):
                        targetVsAcquisitionParameters.LastOverviewCorrection = new BeamShiftXYCorrection(sourceVsAcquisitionParameters.LastOverviewCorrection);
                        break;
                    case nameof(IVsAcquisitionParameters.AcquireEveryNthCut):
                        targetVsAcquisitionParameters.AcquireEveryNthCut = sourceVsAcquisitionParameters.AcquireEveryNthCut;
                        break;
                    default:
                        throw new ArgumentException($"updating for property {propertyChanged} is missing!");
                }
            }
            else
            {
                switch (subProperties[0])
                {
                    case nameof(IVsAcquisitionParameters.LongTermDriftCorrection):
                        this.UpdateLongTermDriftCorrection(GetSubPropertyName(propertyChanged), sourceVsAcquisitionParameters, targetVsAcquisitionParameters);
                        break;
                    case nameof(IVsAcquisitionParameters.LastOverviewCorrection):
                        this.UpdateLastOverviewCorrection(GetSubPropertyName(propertyChanged), sourceVsAcquisitionParameters, targetVsAcquisitionParameters);
                        break;
                    case nameof(IVsAcquisitionParameters.LastCorrections):
                        this.UpdateLastCorrection(GetSubPropertyName(propertyChanged), sourceVsAcquisitionParameters, targetVsAcquisitionParameters);
                        break;
                    case nameof(IVsAcquisitionParameters.ReferenceQuad):
                    case nameof(IVsAcquisitionParameters.Quads):
                        // Dotted changes under both Quads and ReferenceQuad go to UpdateQuad,
                        // which reads and writes only the ReferenceQuad of each side.
                        this.UpdateQuad(GetSubPropertyName(propertyChanged), sourceVsAcquisitionParameters, targetVsAcquisitionParameters);
                        break;
                    default:
                        throw new ArgumentException($"updating for sub property {subProperties[0]} is missing!");
                }
            }
        }

        /// <summary>
        /// Copies one of three early-termination settings by name. Any other name throws.
        /// </summary>
        private void UpdateEarlyTerminationParameters(string properyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            IEarlyTerminationParameters sourceEarlyTerminationParameters = source.EarlyTerminationParameters;
            IEarlyTerminationParameters targetEarlyTerminationParameters = target.EarlyTerminationParameters;
            switch (properyChanged)
            {
                case nameof(IEarlyTerminationParameters.MaximumRunTime):
                    targetEarlyTerminationParameters.MaximumRunTime = sourceEarlyTerminationParameters.MaximumRunTime;
                    break;
                case nameof(IEarlyTerminationParameters.TerminateBasedOnTime):
                    targetEarlyTerminationParameters.TerminateBasedOnTime = sourceEarlyTerminationParameters.TerminateBasedOnTime;
                    break;
                case nameof(IEarlyTerminationParameters.MakeRectangularTileSet):
                    targetEarlyTerminationParameters.MakeRectangularTileSet = sourceEarlyTerminationParameters.MakeRectangularTileSet;
                    break;
                default:
                    throw new ArgumentException($"updating for sub property {properyChanged} is missing!");
            }
        }

        /// <summary>
        /// Copies only the named component, X or Y. The target's other component is left as it was.
        /// </summary>
        private void UpdateLongTermDriftCorrection(string propertyChanged, IVsAcquisitionParameters source, IVsAcquisitionParameters target)
        {
            DoublePair sourceDriftCorrection = source.LongTermDriftCorrection;
            DoublePair targetDriftCorrection = target.LongTermDriftCorrection;
            switch (propertyChanged)
            {
                case nameof(DoublePair.X):
                    targetDriftCorrection.X = sourceDriftCorrection.X;
                    break;
                case nameof(DoublePair.Y):
                    targetDriftCorrection.Y = sourceDriftCorrection.Y;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        private void UpdateLastOverviewCorrection(string propertyChanged, IVsAcquisitionParameters source, IVsAcquisitionParameters target)
        {
            BeamShiftXYCorrection sourceLastOverviewCorrection = source.LastOverviewCorrection;
            BeamShiftXYCorrection targetLastOverviewCorrection = target.LastOverviewCorrection;
            switch (propertyChanged)
            {
                // The incoming names are "X" and "Y", but they select the DeltaX and DeltaY fields
                // of the correction.
                case "X":
                    targetLastOverviewCorrection.DeltaX = sourceLastOverviewCorrection.DeltaX;
                    break;
                case "Y":
                    targetLastOverviewCorrection.DeltaY = sourceLastOverviewCorrection.DeltaY;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// The name after LastCorrections is never read. Any nested change clears the target
        /// dictionary and re-adds every source entry with a new Pair&lt;int&gt; key and a new
        /// BeamShiftXYCorrection built from the source value, so entries removed on the source also
        /// disappear from the target.
        /// </summary>
        private void UpdateLastCorrection(string propertyChanged, IVsAcquisitionParameters source, IVsAcquisitionParameters target)
        {
            var sourceLastCorrections = source.LastCorrections;
            var targetLastCorrections = target.LastCorrections;
            targetLastCorrections.Clear();
            foreach (var correction in sourceLastCorrections)
            {
                targetLastCorrections.Add(new Pair<int>(correction.Key), new BeamShiftXYCorrection(correction.Value));
            }
        }

        /// <summary>
        /// Reads from and writes to the ReferenceQuad of both sides on every path, whichever of
        /// ReferenceQuad or Quads prefixed the change.
        /// </summary>
        private void UpdateQuad(string propertyChanged, IVsAcquisitionParameters source, IVsAcquisitionParameters target)
        {
            IQuadDefinition sourceReferenceQuad = source.ReferenceQuad;
            IQuadDefinition targetReferenceQuad = target.ReferenceQuad;
            string[] subProperties = propertyChanged.Split('.');
            // Example: "Detector.Gain" splits in two, matches Detector and reaches UpdateDetector
            // as "Gain". A bare "Enabled" is copied right here.
            if (subProperties.Length == 1)
            {
                switch (propertyChanged)
                {
                    case nameof(IQuadDefinition.Enabled):
                        targetReferenceQuad.Enabled = sourceReferenceQuad.Enabled;
                        break;
                    // A whole Detector change assigns the source's value. A dotted change copies
                    // one field through UpdateDetector.
                    case nameof(IQuadDefinition.Detector):
                        targetReferenceQuad.Detector = sourceReferenceQuad.Detector;
                        break;
                    default:
                        throw new ArgumentException($"updating for property {propertyChanged} is missing!");
                }
            }
            else
            {
                switch (subProperties[0])
                {
                    case nameof(IQuadDefinition.Detector):
                        this.UpdateDetector(GetSubPropertyName(propertyChanged), sourceReferenceQuad, targetReferenceQuad);
                        break;
                    default:
                        throw new ArgumentException($"updating for sub property {subProperties[0]} is missing!");
                }
            }
        }

        /// <summary>
        /// Copies one of the five detector fields by name. Any other name throws.
        /// </summary>
        private void UpdateDetector(string propertyChanged, IQuadDefinition source, IQuadDefinition target)
        {
            Detector sourceDetector = source.Detector;
            Detector targetDetector = target.Detector;
            switch (propertyChanged)
            {
                case nameof(Detector.DetType):
                    targetDetector.DetType = sourceDetector.DetType;
                    break;
                case nameof(Detector.Detectormode):
                    targetDetector.Detectormode = sourceDetector.Detectormode;
                    break;
                case nameof(Detector.Gain):
                    targetDetector.Gain = sourceDetector.Gain;
                    break;
                case nameof(Detector.Offset):
                    targetDetector.Offset = sourceDetector.Offset;
                    break;
                case nameof(Detector.Name):
                    targetDetector.Name = sourceDetector.Name;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// Copies one processing setting by name. PlaneInfos is matched and skipped, so each layer
        /// keeps its own, and unlisted names throw.
        /// </summary>
        private void UpdateProcessingParameters(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            IProcessingParameters sourceProcessingParameters = source.ProcessingParameters;
            IProcessingParameters targetProcessingParameters = target.ProcessingParameters;
            switch (propertyChanged)
            {
                case nameof(IProcessingParameters.KeepIntermediateFolders):
                    targetProcessingParameters.KeepIntermediateFolders = sourceProcessingParameters.KeepIntermediateFolders;
                    break;
                case nameof(IProcessingParameters.PerformImageNormalization):
                    targetProcessingParameters.PerformImageNormalization = sourceProcessingParameters.PerformImageNormalization;
                    break;
                case nameof(IProcessingParameters.ImageNormalizationClipping):
                    targetProcessingParameters.ImageNormalizationClipping = sourceProcessingParameters.ImageNormalizationClipping;
                    break;
                case nameof(IProcessingParameters.ProcessAfterAcquisition):
                    targetProcessingParameters.ProcessAfterAcquisition = sourceProcessingParameters.ProcessAfterAcquisition;
                    break;
                case nameof(IProcessingParameters.Deconvolution):
                    targetProcessingParameters.Deconvolution = sourceProcessingParameters.Deconvolution;
                    break;
                case nameof(IProcessingParameters.RegistrationTransformType):
                    targetProcessingParameters.RegistrationTransformType = sourceProcessingParameters.RegistrationTransformType;
                    break;
                case nameof(IProcessingParameters.Blending):
                    targetProcessingParameters.Blending = sourceProcessingParameters.Blending;
                    break;
                case nameof(IProcessingParameters.PreferLessExposedPixels):
                    targetProcessingParameters.PreferLessExposedPixels = sourceProcessingParameters.PreferLessExposedPixels;
                    break;
                case nameof(IProcessingParameters.AmiraPrecomputeSuspended):
                    targetProcessingParameters.AmiraPrecomputeSuspended = sourceProcessingParameters.AmiraPrecomputeSuspended;
                    break;
                case nameof(IProcessingParameters.PlaneInfos):
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// Uses the same one-or-two-segment split as the other nested methods. FocusStackingData
        /// and FocusInterpolationData can be copied whole or one field at a time.
        /// </summary>
        private void UpdateFocusSettings(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            IFocusSettings sourceFocusSettings = source.FocusSettings;
            IFocusSettings targetFocusSettings = target.FocusSettings;
            string[] subProperties = propertyChanged.Split('.');
            if (subProperties.Length == 1)
            {
                switch (propertyChanged)
                {
                    case nameof(IFocusSettings.CurrentFocusStrategy):
                        targetFocusSettings.CurrentFocusStrategy = sourceFocusSettings.CurrentFocusStrategy;
                        break;
                    case nameof(IFocusSettings.FocusInterpolationData):
                        // Whole replacements of FocusInterpolationData and FocusStackingData are
                        // assigned directly. Their single-field changes go through the dedicated
                        // methods below.
                        targetFocusSettings.FocusInterpolationData = sourceFocusSettings.FocusInterpolationData;
                        break;
                    case nameof(IFocusSettings.UseFocalPlane):
                        targetFocusSettings.UseFocalPlane = sourceFocusSettings.UseFocalPlane;
                        break;
                    case nameof(IFocusSettings.FixedFocusValue):
                        // The fixed focus value is copied only while the target's value is still
                        // Length.Empty. Example: the target is empty and the source is set to A,
                        // so the target gets A. If the source later changes to B, the target
                        // already holds A and keeps it.
                        if (!(targetFocusSettings.FixedFocusValue == Length.Empty))
                            break;
                        targetFocusSettings.FixedFocusValue = sourceFocusSettings.FixedFocusValue;
                        break;
                    case nameof(IFocusSettings.FixedFocusPosition):
                        // The position follows the same rule. It is copied only while the target's
                        // position equals default(Position), so a target that already has its own
                        // fixed position keeps it.
                        if (!(targetFocusSettings.FixedFocusPosition == default(Position)))
                            break;
                        targetFocusSettings.FixedFocusPosition = sourceFocusSettings.FixedFocusPosition;
                        break;
                    case nameof(IFocusSettings.FocusStackingData):
                        targetFocusSettings.FocusStackingData = sourceFocusSettings.FocusStackingData;
                        break;
                    default:
                        throw new ArgumentException($"updating for property {propertyChanged} is missing!");
                }
            }
            else
            {
                switch (subProperties[0])
                {
                    case nameof(IFocusSettings.FocusStackingData):
                        this.UpdateFocusStackingData(GetSubPropertyName(propertyChanged), sourceFocusSettings, targetFocusSettings);
                        break;
                    case nameof(IFocusSettings.FocusInterpolationData):
                        this.UpdateFocusInterpolationData(GetSubPropertyName(propertyChanged), sourceFocusSettings, targetFocusSettings);
                        break;
                    default:
                        throw new ArgumentException($"updating for sub property {subProperties[0]} is missing!");
                }
            }
        }

        /// <summary>
        /// Copies one focus-stacking field by name. The whole remaining string is compared, so a
        /// name with a further dot matches no case and throws.
        /// </summary>
        private void UpdateFocusStackingData(string propertyChanged, IFocusSettings source, IFocusSettings target)
        {
            IFocusStackingData sourceFocusStackingData = source.FocusStackingData;
            IFocusStackingData  targetFocusStackingData = target.FocusStackingData;
            switch (propertyChanged)
            {
                case nameof(IFocusStackingData.TotalStackDepth):
                    targetFocusStackingData.TotalStackDepth = sourceFocusStackingData.TotalStackDepth;
                    break;
                case nameof(IFocusStackingData.NumberOfPlanes):
                    targetFocusStackingData.NumberOfPlanes = sourceFocusStackingData.NumberOfPlanes;
                    break;
                case nameof(IFocusStackingData.IsFocusStackEnabled):
                    targetFocusStackingData.IsFocusStackEnabled = sourceFocusStackingData.IsFocusStackEnabled;
                    break;
                case nameof(IFocusStackingData.TopFocusPlane):
                    targetFocusStackingData.TopFocusPlane = sourceFocusStackingData.TopFocusPlane;
                    break;
                case nameof(IFocusStackingData.BottomFocusPlane):
                    targetFocusStackingData.BottomFocusPlane = sourceFocusStackingData.BottomFocusPlane;
                    break;
                case nameof(IFocusStackingData.IsFocusStrategyOrAutoFocusSelected):
                    targetFocusStackingData.IsFocusStrategyOrAutoFocusSelected = sourceFocusStackingData.IsFocusStrategyOrAutoFocusSelected;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// Each of the six values is copied on its own. A change to StageLocation1, for example,
        /// leaves WorkingDistance1 untouched.
        /// </summary>
        private void UpdateFocusInterpolationData(string propertyChanged, IFocusSettings source, IFocusSettings target)
        {
            IFocusInterpolationData sourceFocusInterpolationData = source.FocusInterpolationData;
            IFocusInterpolationData targetFocusInterpolationData = target.FocusInterpolationData;
            switch (propertyChanged)
            {
                case nameof(IFocusInterpolationData.StageLocation1):
                    targetFocusInterpolationData.StageLocation1 = sourceFocusInterpolationData.StageLocation1;
                    break;
                case nameof(IFocusInterpolationData.StageLocation2):
                    targetFocusInterpolationData.StageLocation2 = sourceFocusInterpolationData.StageLocation2;
                    break;
                case nameof(IFocusInterpolationData.StageLocation3):
                    targetFocusInterpolationData.StageLocation3 = sourceFocusInterpolationData.StageLocation3;
                    break;
                case nameof(IFocusInterpolationData.WorkingDistance1):
                    targetFocusInterpolationData.WorkingDistance1 = sourceFocusInterpolationData.WorkingDistance1;
                    break;
                case nameof(IFocusInterpolationData.WorkingDistance2):
                    targetFocusInterpolationData.WorkingDistance2 = sourceFocusInterpolationData.WorkingDistance2;
                    break;
                case nameof(IFocusInterpolationData.WorkingDistance3):
                    targetFocusInterpolationData.WorkingDistance3 = sourceFocusInterpolationData.WorkingDistance3;
                    break;
                default:
                    throw new ArgumentException($"updating for property {propertyChanged} is missing!");
            }
        }

        /// <summary>
        /// The single remaining name is applied at every index. For
        /// "AutofunctionsDefinitions.AlignSelected", the loop copies AlignSelected from source
        /// entry i to target entry i for each i below the target's count.
        /// </summary>
        private void UpdateAutofunctionsDefinitions(string propertyChanged, SemAcquisitionParameters source, SemAcquisitionParameters target)
        {
            var sourceAutofunctionDefinitions = source.AutofunctionsDefinitions;
            var targetAutofunctionDefinitions = target.AutofunctionsDefinitions;
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var index = 0; index < targetAutofunctionDefinitions.Count; index++)
            {
                IAutofunctionDefinition sourceAutofunctionDefinition = sourceAutofunctionDefinitions[index];
                IAutofunctionDefinition targetAutofunctionDefinition = targetAutofunctionDefinitions[index];
                switch (propertyChanged)
                {
                    // Each definition keeps its own ReducedAreaGuid.
                    case nameof(IAutofunctionDefinition.ReducedAreaGuid):
                        break;
                    case nameof(IAutofunctionDefinition.AutofunctionDescription):
                        targetAutofunctionDefinition.AutofunctionDescription = sourceAutofunctionDefinition.AutofunctionDescription;
                        break;
                    case nameof(IAutofunctionDefinition.AlignSelected):
                        targetAutofunctionDefinition.AlignSelected = sourceAutofunctionDefinition.AlignSelected;
                        break;
                    case nameof(IAutofunctionDefinition.BriefSelected):
                        targetAutofunctionDefinition.BriefSelected = sourceAutofunctionDefinition.BriefSelected;
                        break;
                    case nameof(IAutofunctionDefinition.LocalSelected):
                        targetAutofunctionDefinition.LocalSelected = sourceAutofunctionDefinition.LocalSelected;
                        break;
                    case nameof(IAutofunctionDefinition.OnceSelected):
                        targetAutofunctionDefinition.OnceSelected = sourceAutofunctionDefinition.OnceSelected;
                        break;
                    case nameof(IAutofunctionDefinition.SelectedTilesListGuid):
                        targetAutofunctionDefinition.SelectedTilesListGuid = sourceAutofunctionDefinition.SelectedTilesListGuid;
                        break;
                    case nameof(IAutofunctionDefinition.Settings):
                        // Settings are filled into the target's existing object with CopyFrom
                        // instead of being reassigned.
                        targetAutofunctionDefinition.Settings.CopyFrom(sourceAutofunctionDefinition.Settings);
                        break;
                    default:
                        throw new ArgumentException($"updating for property {propertyChanged} is missing!");
                }
            }
        }

        /// <summary>
        /// Reads the layer's current parameters and has the link resize and shift the layer's
        /// reduced areas to match them.
        /// </summary>
        private void UpdateReducedAreaLocation(ITileLayer tileLayer)
        {
            SemAcquisitionParameters parameters = tileLayerDataCache.GetParameters(tileLayer);
            layerToReducedAreaLink.ResizeAndShiftReducedAreaProportionally(tileLayer, parameters);
        }

        /// <summary>
        /// Reads the layer's current parameters and has the link move every reduced area of the
        /// layer.
        /// </summary>
        private void MoveAllReducedAreas(ITileLayer tileLayer)
        {
            SemAcquisitionParameters parameters = this.tileLayerDataCache.GetParameters(tileLayer);
            layerToReducedAreaLink.MoveAllReducedAreas(tileLayer, parameters);
        }

        /// <summary>
        /// get subproperty name for example someProperty.x.y = x.y
        /// can then use in generic update
        /// </summary>
        /// <param name="property"></param>
        private string GetSubPropertyName(string property)
        {
            // Example: "VsAcquisitionParameters.ReferenceQuad.Detector.Gain" splits into four
            // segments. The first is removed and the rest are rejoined as
            // "ReferenceQuad.Detector.Gain".
            List<string> wholeName = property.Split('.').ToList();
            // Every caller in this class reaches here only from a branch where its own split
            // already found more than one segment.
            if (wholeName.Count == 1)
                throw new InvalidOperationException("property passed must have a sub property to pull from");
            wholeName.RemoveAt(0);
            var subPropertyName = "";
            foreach (var str in wholeName) { subPropertyName += str + "."; }
            // TrimEnd drops the dot appended after the last segment. It also drops trailing dots
            // left by empty final segments, so "A.B." gives "B".
            return subPropertyName.TrimEnd('.');
        }
        #endregion
    }
}
