// Stand-in for the host's linking of tile layers (Maps.Plugins.Services.TileLayerSyncService):
// the base of a plug-in's synchronizer, which keeps the layers of each linked collection in step.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.TileLayerSyncService
{
    /// <summary>Copies the change named by its dotted path from the source layer's parameters to the target's.</summary>
    public delegate void UpdateAction(string propertyChanged, ITileLayer source, ITileLayer target);

    /// <summary>
    /// Keeps the tile layers of each linked collection in step. A change queued on one layer is
    /// copied to the other layers of its collection at once, through the update action for the
    /// type of the changed parameters, unless its path or a path above it is blacked out; copies
    /// do not queue changes of their own. A layer's move and resize are told to the subclass.
    /// </summary>
    public abstract class BaseTileLayerCollectionSynchronizer
    {
        static readonly string[] sizeProperties = { nameof(ITileLayer.Rows), nameof(ITileLayer.Columns), nameof(ITileLayer.TileHfw) };
        readonly Dictionary<Guid, List<ITileLayer>> collections = new Dictionary<Guid, List<ITileLayer>>();
        bool copying;

        /// <summary>The plug-in whose tile layers this synchronizer serves.</summary>
        public abstract Guid pluginGuid { get; }

        protected Dictionary<Type, UpdateAction> UpdateActionForTypeDictionary { get; } = new Dictionary<Type, UpdateAction>();

        protected List<string> PropertyBlackOutList { get; } = new List<string>();

        /// <summary>The host links a tile layer of this plug-in into a collection.</summary>
        public void AddToCollection(ITileLayer tileLayer, Guid collectionId)
        {
            if (tileLayer.PluginGuid != pluginGuid)
            {
                return;
            }
            if (!collections.TryGetValue(collectionId, out var layers))
            {
                collections[collectionId] = layers = new List<ITileLayer>();
            }
            layers.Add(tileLayer);
            SetupTileLayer(tileLayer, collectionId);
            InitialSetupForTileset(tileLayer);
        }

        protected virtual void SetupTileLayer(ITileLayer tileLayer, Guid collectionId)
        {
            if (tileLayer is INotifyPropertyChanged notifying)
            {
                notifying.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "AggregatedTransform")
                    {
                        PositionChanged(tileLayer);
                    }
                    else if (sizeProperties.Contains(e.PropertyName))
                    {
                        PhysicalDimensionChanged(tileLayer);
                    }
                };
            }
        }

        protected abstract void PositionChanged(ITileLayer tileLayer);

        protected abstract void InitialSetupForTileset(ITileLayer tileLayer);

        protected abstract void PhysicalDimensionChanged(ITileLayer tileLayer);

        protected void QueueChange(ITileLayer source, Guid collectionId, Type parametersType, string propertyName)
        {
            if (copying || PropertyBlackOutList.Any(p => propertyName == p || propertyName.StartsWith(p + ".")))
            {
                return;
            }
            copying = true;
            try
            {
                foreach (var target in collections[collectionId].Where(l => l != source))
                {
                    UpdateActionForTypeDictionary[parametersType](propertyName, source, target);
                }
            }
            finally
            {
                copying = false;
            }
        }
    }
}
