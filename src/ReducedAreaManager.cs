/*
 * Keeps the "reduced area" annotation layers of SEM tile layers in step with their tilesets. The
 * constructor subscribes to the layer manager's resize, property-change and reset events, and each
 * handler first checks CanServe, so only tile layers carrying this plugin's Guid are handled.
 * Acquisition parameters come from the shared tile-layer data cache. The reduced-area Guids stored
 * there, one for the data area and one per autofunction, are how area layers are found again, so
 * every create path writes the new layer's Guid back into those parameters.
 * ReducedArea_PreviewDragging rewrites drag deltas so an area stays inside tile (0,0), square
 * areas stay square, and one axis stays locked for single-row or single-column tilesets.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Services.Layers.DataCache;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using LengthValue = Maps.Plugins.DataTypes.PluginLength;
using PointLength = Rendario.Types.PointLength;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
  public class ReducedAreaManager : IPluginInteroperability, IPluginDescriptor, IAnnotationManager
  {
    #region members

    private readonly ILayersManagerService layerManagerService;
    /// <summary>
    /// Per-tile-layer SEM acquisition parameters; area locations and Guids are read from here, and
    /// GetParameters can return null before a layer is ready (see ResizeReducedAreaIfNeeded).
    /// </summary>
    private readonly ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache;
    /// <summary>
    /// Injected link used to compute area positions and look up area layers; some methods below
    /// construct their own LayerToReducedAreaLink instead.
    /// </summary>
    private readonly ILayerToReducedAreaLink layerToReducedAreaLink;

    #endregion members

    #region constructor

    public ReducedAreaManager(IServiceLocator serviceFactory, ILayersManagerService layerManagerService, ILayerDataCache<SemAcquisitionParameters> tileLayerDataCache,
      ILayerToReducedAreaLink layerToReducedAreaLink)
    {
      this.layerManagerService = layerManagerService;
      this.tileLayerDataCache = tileLayerDataCache;
      this.layerToReducedAreaLink = layerToReducedAreaLink;
      // These subscriptions drive all automatic updates; each handler filters with CanServe before
      // touching parameters.
      layerManagerService.TileLayerResized += LayerManagerService_TileLayerResized;
      layerManagerService.TileLayerPropertyChanged += LayerManagerService_TileLayerPropertyChanged;
      layerManagerService.TileLayerReset += LayerManagerService_TileLayerReset;
    }

    private void LayerManagerService_TileLayerReset(object sender, TileLayerEventArgs e)
    {
      if (CanServe(e.TileLayer))
        UpdateReducedAreaVisisbilityIfNeeded(e.TileLayer);
    }

    private void LayerManagerService_TileLayerPropertyChanged(object sender, TileLayerChangeEventArgs e)
    {
      // A tile pixel size change first rescales and shifts the area proportionally through the
      // link, then refits it to the row/column layout via ResizeReducedAreaIfNeeded.
      if(e.PropertyName == nameof(ITileLayer.TilePixelWidth) || e.PropertyName == nameof(ITileLayer.TilePixelHeight))
      {
        var tileLayer = e.TileLayer;
        if (CanServe(tileLayer))
        {
          var param = tileLayerDataCache.GetParameters(tileLayer);
          layerToReducedAreaLink.ResizeAndShiftReducedAreaProportionally(tileLayer, param);
          ResizeReducedAreaIfNeeded(tileLayer);
        }
      }
      else if (e.PropertyName == nameof(ITileLayer.HasAcquiredTiles))
      {
        // Acquiring tiles hides the data reduced area, and losing them can show it again.
        if (CanServe(e.TileLayer))
          UpdateReducedAreaVisisbilityIfNeeded(e.TileLayer);
      }
    }

    #endregion constructor

    #region IAnnotationManager

    public string AnnotationDefaultName => "ReducedArea";

    public bool CanServe(IAnnotationLayer layer)
    {
      // Unlike the ITileLayer overload, a null layer here throws NullReferenceException instead of
      // returning false.
      return layer.PluginGuid == PluginGuid;// Can handle only this layer types
    }

    public string DisplayName => "ReducedAreaManager";

    public bool OnCreateNewAnnotationLayer(IAnnotationLayer layer)
    {
      // Accepts only layers tagged with this plugin's Guid.
      if (layer.PluginGuid != PluginGuid)
        return false;
      return true;
    }

    #endregion IAnnotationManager

    #region IPluginDescriptor

    public Guid PluginGuid => PluginGuidHolder.Guid;

    #endregion IPluginDescriptor

    public void FixReducedAreaGuids(ITileLayer srcLayer, ISemAcquisitionParameters srcParams, ITileLayer destLayer, ISemAcquisitionParameters destParams)
    {
      // Flattens the grandchildren of each tile layer (children of its child groups), so src and
      // dest lists pair up by index only when both layers have the same structure.
      var srcAnnoLayers = ((ILayerGroup)srcLayer).Layers.OfType<ILayerGroup>().SelectMany(x => x.Layers).ToList();
      var destAnnoLayers = ((ILayerGroup)destLayer).Layers.OfType<ILayerGroup>().SelectMany(x => x.Layers).ToList();

      // Assumes dest has at least as many annotation layers as src and the same autofunction
      // order; otherwise indexing dest throws.
      for (var i = 0; i < srcAnnoLayers.Count; i++)
      {
        // The data reduced area takes precedence; a layer matching it is not also searched among
        // the autofunctions.
        if (srcParams.ReducedAreaParameters.ReducedAreaGuid == srcAnnoLayers[i].Guid)
        {
          destParams.ReducedAreaParameters.ReducedAreaGuid = destAnnoLayers[i].Guid;
        }        
        else
        {
          // Only the first autofunction with a matching Guid is remapped, then the search stops.
          for (var j = 0; j < srcParams.AutofunctionsDefinitions.Count; j++)
          {
            if (srcParams.AutofunctionsDefinitions[j].ReducedAreaGuid == srcAnnoLayers[i].Guid)
            {
              destParams.AutofunctionsDefinitions[j].ReducedAreaGuid = destAnnoLayers[i].Guid;
              break;
            }
          }
        }        
      }
    }

    public void WatchReducedAreasForAF(ITileLayer tileLayer)
    {
      Log.Trace(this, "WatchReducedAreasForAF  Tilelayer: " + tileLayer.DisplayName);

      var param = tileLayerDataCache.GetParameters(tileLayer);
      var autofunctions = param.AutofunctionsDefinitions;

      foreach (var autofunction in autofunctions)
      {
        // Autofunctions without a Guid have no area and are skipped.
        if (autofunction.ReducedAreaGuid.HasValue)
        {
            // Annotation might be deleted
          var annoLayer = layerManagerService.FindLayer(autofunction.ReducedAreaGuid.Value) as IAnnotationLayer;
          // Each call adds another PreviewDragging subscription to every area still found.
          if (annoLayer != null)
            annoLayer.PreviewDragging += ReducedArea_PreviewDragging;
        }
      }
    }

    public void FixReducedAreaForData_CreateIfNot(ITileLayer tilelayer)
    {
      if (tilelayer == null) return;

      Log.Trace(this, "FixReducedAreaForData_CreateIfNot  Tilelayer: " + tilelayer.DisplayName);

      var param = tileLayerDataCache.GetParameters(tilelayer);
      var layerToReducedAreaLink = new LayerToReducedAreaLink();
      // Looks the data area up by the Guid saved in the parameters; a missing area (null Guid
      // match) triggers creation.
      var reducedAreaLayer = layerToReducedAreaLink.GetReducedArea(tilelayer, param.ReducedAreaParameters.ReducedAreaGuid);
      if (reducedAreaLayer == null)
        reducedAreaLayer = CreateReducedAreaForData(tilelayer, param);

      // Existing and newly created areas both get the drag constraint handler.
      reducedAreaLayer.PreviewDragging += ReducedArea_PreviewDragging;
    }

    public void UpdateReducedAreaVisisbilityIfNeeded(ITileLayer tileLayer)
    {
      Log.Trace(this, "UpdateReducedAreaVisisbilityIfNeeded  Tilelayer: " + tileLayer.DisplayName);

      var param = tileLayerDataCache.GetParameters(tileLayer);
      var reducedAreaLayer = layerToReducedAreaLink.GetReducedArea(tileLayer, param.ReducedAreaParameters.ReducedAreaGuid);
      // Hidden while tiles exist; e.g. IsUsed true with HasAcquiredTiles true leaves it invisible.
      if (reducedAreaLayer != null)
        reducedAreaLayer.Visible = param.ReducedAreaParameters.IsUsed && !tileLayer.HasAcquiredTiles; // Need to be able to the reduced area with the mouse when not tiles when adding three-tile tileset          
    }

    private void LayerManagerService_TileLayerResized(object sender, TileLayerResizedEventArgs e)
    {
      if (CanServe(e.TileLayer))
      {
        // Only a resized layer that is itself an ITileLayer is refitted.
        if(e.Layer is ITileLayer tileLayer)
          ResizeReducedAreaIfNeeded(tileLayer);
      }
    }

    /// <summary>
    /// Can serve means that this manager will handle the tileLayer, and gives this manager focus on events and commands (only should avoid if not CanServe).
    /// </summary>    
    public bool CanServe(ITileLayer layer)
    {
      // Null-conditional: a null layer gives null, which never equals the Guid, so the result is
      // false.
      return layer?.PluginGuid == PluginGuid;
    }

    public void ResizeReducedAreaIfNeeded(ITileLayer tileLayer)
    {
      var param = tileLayerDataCache.GetParameters(tileLayer);
      if (param == null)// Can happen, initially when saving multiple shared canvas in cts, resize called before the link and param are ready.
        return;

      var layerToReducedAreaLink = new LayerToReducedAreaLink();
      // One row with several columns pins the horizontal extent; one column with several rows pins
      // the vertical; a 1x1 or multi-row, multi-column grid pins neither.
      var isOnlyKeepHorizontalAxis = tileLayer.Rows == 1 && tileLayer.Columns > 1;
      var isOnlyKeepVerticalAxis = tileLayer.Rows > 1 && tileLayer.Columns == 1;

      // Top 0 and bottom 1 stretch the location over the whole vertical range; e.g. Rows 4,
      // Columns 1 ends here, and the drag handler then refuses height changes for it.
      if (isOnlyKeepVerticalAxis)
      {
        param.ReducedAreaParameters.Location.SetTop(0);
        param.ReducedAreaParameters.Location.SetBottom(1);
      }
      if (isOnlyKeepHorizontalAxis)
      {
        param.ReducedAreaParameters.Location.SetLeft(0);
        param.ReducedAreaParameters.Location.SetRight(1);
      }

      // The edited location is turned into a centre position plus width and height for the current
      // tile geometry.
      Position newReducedAreaPosition = this.layerToReducedAreaLink.GetReducedAreaPosition(tileLayer, param.ReducedAreaParameters.Location, out Length reducedAreaWidth, out Length reducedAreaHeight);

      var reducedAreaLayer = layerToReducedAreaLink.GetReducedArea(tileLayer, param.ReducedAreaParameters.ReducedAreaGuid);
      // Without a layer only the parameters' location changes, so a later lookup still sees the
      // pinned axis.
      if (reducedAreaLayer != null)
      {
        reducedAreaLayer.Origin = newReducedAreaPosition;
        reducedAreaLayer.Width = reducedAreaWidth;
        reducedAreaLayer.Height = reducedAreaHeight;
      }    
    }

    public IAnnotationLayer CreateReducedAreaForData(ITileLayer tileLayer, ISemAcquisitionParameters semAcquisitionParameters)
    {
      // Area lives in its own group under the tile layer; Permissions None keeps that group from
      // being edited directly.
      var tileLayerGroup = this.layerManagerService.CreateLayerGroup("tilesetsReducedAreas", (ILayerGroup)tileLayer);
      tileLayerGroup.Permissions = LayerPermission.None;

      var reducedAreaLoc = semAcquisitionParameters.ReducedAreaParameters.Location;
      Position newReducedAreaPosition = layerToReducedAreaLink.GetReducedAreaPosition(tileLayer, reducedAreaLoc, out Length reducedAreaWidth, out Length reducedAreaHeight);

      // Named after the tile layer and rotated by its scan rotation so it lines up with the tiles.
      var reducedAreaLayer = this.layerManagerService.CreateAnnotationLayer("Reduced Area (" + tileLayer.DisplayName + ")", tileLayerGroup,
        newReducedAreaPosition, tileLayer.ScanRotation.ToBaseType(), reducedAreaWidth, reducedAreaHeight,
        this, true, true, false, true);
      reducedAreaLayer.Color = System.Drawing.Color.Gold;
      reducedAreaLayer.FillOpacity = 0.3;
      reducedAreaLayer.Visible = false;// The reduced area is shown only if no tiles are acquired, see UpdateReducedAreaVisisbilityIfNeeded
      reducedAreaLayer.Permissions = LayerPermission.ContentAccess | LayerPermission.Copy | LayerPermission.Rotate;

      // Writing the Guid back is what lets GetReducedArea find this layer later.
      semAcquisitionParameters.ReducedAreaParameters.ReducedAreaGuid = reducedAreaLayer.Guid;
      return reducedAreaLayer;
    }

    public void ReducedArea_PreviewDragging(object sender, PreviewLayerDraggingEventArgs args)
    {
      var area = sender as IAnnotationLayer;
      // An area with no tile layer ancestor is left to drag unconstrained.
      var tileset = layerManagerService.FindNearestParentOfType<ITileLayer>(area.Guid);
      if (tileset == null)
        return;
      // Overlaps are multiplied by 100 for Percentage, so 0.15 becomes 15 %.
      var positioning = new StagePositioning(tileset.Origin.ToBaseType().ToPointLength(),
              tileset.Columns, tileset.Rows, tileset.TileHfw.ToRendarioType(), tileset.TileVfw.ToRendarioType(),
              new Percentage(tileset.HorizontalOverlap * 100), new Percentage(tileset.VerticalOverlap * 100), false,
              PointD.NULL, PointD.NULL, tileset.ScanRotation.ToRendarioType());

      var param = tileLayerDataCache.GetParameters(tileset);
      // Finds the autofunction owning this area; its type decides whether width and height must
      // stay equal.
      var autofunctionDef = param.AutofunctionsDefinitions.FirstOrDefault(a => a.ReducedAreaGuid == area.Guid);
      var isSquareReducedArea = false;
      if (autofunctionDef != null)
        isSquareReducedArea = autofunctionDef.AutofunctionDescription.Type.IsSquareAspectRatio();

      bool isOnlyKeepHorizontalAxis = false,
        isOnlyKeepVerticalAxis = false;
      // Locking and axis pinning apply only to the data reduced area, not to autofunction areas.
      if (param.ReducedAreaParameters.ReducedAreaGuid == area.Guid)//Only applied on the rectangle 
      {
        // With tiles acquired every delta is zeroed, so the checks below can only pull back an
        // area that already lies outside the tile.
        if (tileset.HasAcquiredTiles)// Can't change surroundings 
          args.WDelta = args.HDelta = args.XDelta = args.YDelta = new LengthValue();
        isOnlyKeepHorizontalAxis = tileset.Rows == 1 && tileset.Columns > 1;
        isOnlyKeepVerticalAxis = tileset.Rows > 1 && tileset.Columns == 1;
      }

      // Origin is treated as the area centre; rotating it back into the tile-grid frame lets edges
      // be compared as plain X/Y bounds.
      var unrotatedCenter = positioning.RotateAgainstScanRotation(area.Origin.ToPointLength()).ToBaseType();
      var newareaLeft = unrotatedCenter.X.Value - area.Width / 2;
      var newareaRight = unrotatedCenter.X.Value + area.Width / 2;
      var newareaTop = unrotatedCenter.Y.Value - area.Height / 2;
      var newareaBottom = unrotatedCenter.Y.Value + area.Height / 2;

      // Tile (0,0) spans X from its left-top X to X + TileHfw and Y from its left-top Y - TileVfw
      // up to its left-top Y.
      var originTileLeftTop = positioning.GetTopLeftPositionOfTile_IgnoreScanRotation(0, 0).ToBaseType();
      // The drag shift is brought into the same unrotated frame; it is rotated forward again only
      // if something gets corrected.
      var rotatedDelta = StagePositioning.RotateAgainstScanRotation(PointLength.Empty, tileset.ScanRotation.ToRendarioType(),
        new PointLength(args.XDelta.ToRendarioType(), args.YDelta.ToRendarioType())).ToBaseType();
      var xDeltaDegRotate = rotatedDelta.X.Value;
      var yDeltaDegRotate = rotatedDelta.Y.Value;

      // limitShift is zero, so any positive overshoot counts; isAlreadyFixed decides whether
      // X/YDelta are written back.
      var isAlreadyFixed = false;
      var limitShift = Length.FromMicrometers(0);

      if (isSquareReducedArea)
      {
        if (args.WDelta.ToBaseType() != Length.Empty || args.HDelta.ToBaseType() != Length.Empty)
        {
          // The larger resize wins: width 10, height 10, WDelta +4, HDelta +1 gives side 14,
          // HDelta becomes +4 and the centre moves 2 along Y.
          if (Math.Abs(ToMicro(args.WDelta.Meters)) >= Math.Abs(ToMicro(args.HDelta.Meters)))
          {
            var side = area.Width + args.WDelta.ToBaseType();
            var heightDelta = side - area.Height;
            var deltaHfixed = heightDelta - args.HDelta.ToBaseType();
            if (Math.Abs(deltaHfixed.Micrometers) > limitShift.Micrometers)
            {
              // Centre shift is zero for no height drag, +half the growth when drag and shift
              // share a sign, otherwise -half.
              if (Math.Sign(ToMicro(args.HDelta.Meters)) == 0)
                yDeltaDegRotate = Length.Empty;
              else if (Math.Sign(ToMicro(args.HDelta.Meters)) == Math.Sign(yDeltaDegRotate.Micrometers))
                yDeltaDegRotate = (side - area.Height) / 2;
              else
                yDeltaDegRotate = (area.Height - side) / 2;

              args.HDelta = heightDelta.ToPluginType();
              isAlreadyFixed = true;
            }
          }
          else
          {
            // Mirror case: height dominates and width is forced to match it.
            var side = area.Height + args.HDelta.ToBaseType();
            var widthDelta = side - area.Width;
            var deltaWfixed = widthDelta - args.WDelta.ToBaseType();
            if (Math.Abs(deltaWfixed.Micrometers) > limitShift.Micrometers)
            {
              if (Math.Sign(ToMicro(args.WDelta.Meters)) == 0)
                xDeltaDegRotate = Length.Empty;
              else if (Math.Sign(ToMicro(args.WDelta.Meters)) == Math.Sign(xDeltaDegRotate.Micrometers))
                xDeltaDegRotate = (side - area.Width) / 2;
              else
                xDeltaDegRotate = (area.Width - side) / 2;
              args.WDelta = widthDelta.ToPluginType();
              isAlreadyFixed = true;
            }
          }
        }
      }
      // Right edge check: deviation is how far the new right edge (edge + shift + half width
      // change) passes the tile's right edge.
      if (xDeltaDegRotate.Meters >= 0)
      {
        var rightHDeviation = newareaRight + xDeltaDegRotate + args.WDelta.ToBaseType() / 2 - (originTileLeftTop.X.Value + tileset.TileHfw.ToBaseType());
        if (rightHDeviation > limitShift)
        {
          // Overshoot of at least half the width is treated as a move: resize is cancelled and the
          // right edge snapped to the tile edge.
          if (rightHDeviation >= area.Width / 2)
          {
            xDeltaDegRotate = originTileLeftTop.X.Value + tileset.TileHfw.ToBaseType() - newareaRight;
            args.WDelta = Length.Empty.ToPluginType();
          }
          else if (args.WDelta.ToBaseType() != Length.Empty)
          {
            // Width growth is limited to the remaining gap; a centred resize grows both sides, so
            // the gap is doubled. E.g. right at 95, tile edge 100, WDelta 8, shift 4: WDelta
            // becomes 5, shift 2.5, new right edge 100.
            args.WDelta = (originTileLeftTop.X.Value + tileset.TileHfw.ToBaseType() - newareaRight).ToPluginType();
            if (xDeltaDegRotate.Micrometers == 0)//Fix to avoid center move, restore the default center move scheme
              args.WDelta = (args.WDelta.ToBaseType() * 2).ToPluginType();

            // Keeps the centre moving in the original direction by half the allowed growth.
            xDeltaDegRotate = Length.FromMicrometers(Math.Sign(xDeltaDegRotate.Micrometers) * ToMicro(args.WDelta.Meters) / 2);
          }
          else
            xDeltaDegRotate = originTileLeftTop.X.Value + tileset.TileHfw.ToBaseType() - newareaRight;

          isAlreadyFixed = true;
        }
      }
      // Also runs when the shift is exactly zero, so a centred resize is checked against both
      // sides.
      if (xDeltaDegRotate.Meters <= 0)
      {
        // Left deviation is how far the new left edge falls short of the tile's left edge.
        var leftHDeviation = originTileLeftTop.X.Value - (newareaLeft - args.WDelta.ToBaseType() / 2 + xDeltaDegRotate);

        if (leftHDeviation > limitShift)
        {
          if (leftHDeviation >= area.Width / 2)
          {
            xDeltaDegRotate = originTileLeftTop.X.Value - newareaLeft;
            args.WDelta = Length.Empty.ToPluginType();
          }
          else if (args.WDelta.ToBaseType() != Length.Empty)
          {
            args.WDelta = (newareaLeft - originTileLeftTop.X.Value).ToPluginType();
            if (xDeltaDegRotate.Micrometers == 0)//Fix to avoid center move, restore the default center move scheme
              args.WDelta = (args.WDelta.ToBaseType() * 2).ToPluginType();
            xDeltaDegRotate = Length.FromMicrometers(Math.Sign(xDeltaDegRotate.Micrometers) * ToMicro(args.WDelta.Meters) / 2);
          }
          else
            xDeltaDegRotate = originTileLeftTop.X.Value - newareaLeft;

          isAlreadyFixed = true;
        }
      }
      // Bottom here is the larger Y, bounded by the tile's left-top Y.
      if (yDeltaDegRotate.Meters >= 0)
      {
        var bottomVDeviation = newareaBottom + yDeltaDegRotate + args.HDelta.ToBaseType() / 2 - originTileLeftTop.Y.Value;
        if (bottomVDeviation > limitShift)
        {
          if (bottomVDeviation >= area.Height / 2)
          {
            args.HDelta = Length.Empty.ToPluginType();
            yDeltaDegRotate = originTileLeftTop.Y.Value - newareaBottom;
          }
          else if (args.HDelta.ToBaseType() != Length.Empty)
          {
            args.HDelta = (originTileLeftTop.Y.Value - newareaBottom).ToPluginType();
            if (yDeltaDegRotate.Micrometers == 0)//Fix to avoid center move, restore the default center move scheme
              args.HDelta = (args.HDelta.ToBaseType() * 2).ToPluginType();

            yDeltaDegRotate = Length.FromMicrometers(Math.Sign(yDeltaDegRotate.Micrometers) * ToMicro(args.HDelta.Meters) / 2);
          }
          else
            yDeltaDegRotate = originTileLeftTop.Y.Value - newareaBottom;

          isAlreadyFixed = true;
        }
      }
      if (yDeltaDegRotate.Meters <= 0)
      {
        // Top is bounded by the tile's left-top Y minus TileVfw.
        var topVDeviation = originTileLeftTop.Y.Value - tileset.TileVfw.ToBaseType() - (newareaTop - args.HDelta.ToBaseType() / 2 + yDeltaDegRotate);
        if (topVDeviation > limitShift)
        {
          if (topVDeviation >= area.Height / 2)
          {
            args.HDelta = Length.Empty.ToPluginType();
            yDeltaDegRotate = originTileLeftTop.Y.Value - tileset.TileVfw.ToBaseType() - newareaTop;
          }
          else if (args.HDelta.ToBaseType() != Length.Empty)
          {
            args.HDelta = (newareaTop - (originTileLeftTop.Y.Value - tileset.TileVfw.ToBaseType())).ToPluginType();
            if (yDeltaDegRotate.Micrometers == 0)//Fix to avoid center move, restore the default center move scheme
              args.HDelta = (args.HDelta.ToBaseType() * 2).ToPluginType();

            yDeltaDegRotate = Length.FromMicrometers(Math.Sign(yDeltaDegRotate.Micrometers) * ToMicro(args.HDelta.Meters) / 2);
          }
          else
            yDeltaDegRotate = originTileLeftTop.Y.Value - tileset.TileVfw.ToBaseType() - newareaTop;

          isAlreadyFixed = true;
        }
      }

      // Square corection when dragging mostly in one direction
      if (isSquareReducedArea)
      {
        // Clamping may have shrunk one side only, so squareness is restored by cutting the larger
        // side to the smaller.
        if (args.WDelta.ToBaseType() != Length.Empty || args.HDelta.ToBaseType() != Length.Empty)
        {
          var newWidth = area.Width + args.WDelta.ToBaseType();
          var newHeight = area.Height + args.HDelta.ToBaseType();
          var deltaHfixed = newHeight - newWidth;
          if (Math.Abs(deltaHfixed.Micrometers) > limitShift.Micrometers)
          {
            if (newHeight < newWidth)
            {
              // E.g. width 14, height 12: width drops to 12 and the X shift is pulled back by 1 so
              // the opposite edge stays put.
              xDeltaDegRotate -= Length.FromMicrometers(Math.Sign(xDeltaDegRotate.Micrometers) * (newWidth - newHeight).Micrometers / 2);
              newWidth = newHeight;
            }
            else
            {
              yDeltaDegRotate -= Length.FromMicrometers(Math.Sign(yDeltaDegRotate.Micrometers) * (newHeight - newWidth).Micrometers / 2);
              newHeight = newWidth;
            }
            args.HDelta = (newHeight - area.Height).ToPluginType();
            args.WDelta = (newWidth - area.Width).ToPluginType();
            isAlreadyFixed = true;
          }
        }
      }

      // Pinned axes never resize, even if earlier steps set a delta on them.
      if (isOnlyKeepHorizontalAxis || isOnlyKeepVerticalAxis)
      {
        args.WDelta = (isOnlyKeepHorizontalAxis ? default(Length) : args.WDelta.ToBaseType()).ToPluginType();
        args.HDelta = (isOnlyKeepVerticalAxis ? default(Length) : args.HDelta.ToBaseType()).ToPluginType();
      }

      // Unchanged X/YDelta are left as the user dragged them; corrected ones are rotated back into
      // the scene frame.
      if (isAlreadyFixed)
      {
        var finalDelta = StagePositioning.RotateForScanRotation(PointLength.Empty, tileset.ScanRotation.ToRendarioType(),
          new PointLength(xDeltaDegRotate.ToRendarioType(), yDeltaDegRotate.ToRendarioType())).ToBaseType();
        args.XDelta = finalDelta.X.Value.ToPluginType();
        args.YDelta = finalDelta.Y.Value.ToPluginType();
      }
    }

    public void FixPositionOfAllReducedAreasAfterCreationFromTemplate(ITileLayer tilelayer)
    {
      if (tilelayer == null) return;

      Log.Info(this, "FixPositionOfAllReducedAreasAfterCreationgFromTemplate  Tilelayer: " + tilelayer.DisplayName);

      var param = tileLayerDataCache.GetParameters(tilelayer);
      var layerToReducedAreaLink = new LayerToReducedAreaLink();
      // Data area is positioned first, then the autofunction areas.
      layerToReducedAreaLink.FixPositionOfDataReducedAreaAfterCreation(tilelayer, param);
      layerToReducedAreaLink.FixPositionOfReducedAreasAfterCreation(tilelayer, param);
    }

    /// <param name="reducedArea">In SemStorage coordinate system (memory or file location).</param>
    public IAnnotationLayer CreateReducedAreaForAutofunctionIfNotPresent(ITileLayer tileLayer, ILayerGroup newgroup, 
      IAutofunctionDefinition autofunction, AutoFunctionLibrarySem.Interfaces.Structures.IReducedAreaLocation reducedArea,
      System.Drawing.Color color, bool isCircular = false)
    {
      // Storage-space location is converted first; the position is computed even when the area
      // already exists.
      Position newReducedAreaPosition = layerToReducedAreaLink.GetReducedAreaPosition(tileLayer, layerToReducedAreaLink.Convert(reducedArea), out Length reducedAreaWidth, out Length reducedAreaHeight);

      var reducedAreaLayer = layerToReducedAreaLink.GetReducedArea(tileLayer, autofunction.ReducedAreaGuid);

      // An existing area is returned as is; color and isCircular apply only on creation.
      if (reducedAreaLayer == null)
      {
        reducedAreaLayer = layerManagerService.CreateAnnotationLayer(autofunction.Name, newgroup,
          newReducedAreaPosition, tileLayer.ScanRotation.ToBaseType(), reducedAreaWidth, reducedAreaHeight,
          this, true, true, false, true);
        reducedAreaLayer.Color = color;
        reducedAreaLayer.IsEllipse = isCircular;
        SetupLayer(reducedAreaLayer, autofunction);
      }

      return reducedAreaLayer;
    }

    private void SetupLayer(ILayer layer, IAutofunctionDefinition autofunctionDefinition)
    {
      // Starts hidden like the data area; the Guid write links the layer to its autofunction.
      layer.Visible = false;
      layer.Permissions = LayerPermission.ContentAccess | LayerPermission.Copy | LayerPermission.Rotate;
      autofunctionDefinition.ReducedAreaGuid = layer.Guid;
    }

    /// <summary>
    /// Meters to micrometers, e.g. 0.000002 becomes 2, so signs and magnitudes can be compared as
    /// plain doubles.
    /// </summary>
    private double ToMicro(double original)
    {
      return original * 1_000_000;
    }

    #region constants

    //id long term save, never ever ever change the names below, not the values, since it will render previously created projects bad!!! Long term save!
    public const string ReducedAreaName = "Reduced Area";
    #endregion constants

  }
}
