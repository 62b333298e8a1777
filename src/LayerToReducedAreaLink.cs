/*
 * Keeps annotation layers that mark reduced areas, which are rectangles given as fractions of a
 * single tile, in step with the tile layer and with the acquisition parameters that store those
 * fractions. The forward direction turns fractions into a layer origin, rotation and size: the
 * area's centre is offset from the centre of tile (0,0), rotated by the scan rotation and then
 * added back. GetNewReducedArea does the reverse and turns a moved layer back into fractions.
 * Every public mutating method shares one busy flag, so a call that arrives while another is
 * running returns without doing anything.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common;
using Maps.Common.Extensions;
using Maps.Common.TilingMath;
using Maps.LoggingService;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Plugin.SEM.Interfaces;
using Plugin.SEM.Model.Project;
using AutoFunctionLibrarySem.Interfaces.Structures;
using AutoFunctionLibrarySem.Interfaces.Types;
using Rendario.Types;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using PointD = Rendario.Types.PointD;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// Converts between fractional reduced-area locations and annotation layers placed on a tile
    /// layer, in both directions.
    /// </summary>
    public class LayerToReducedAreaLink : ILayerToReducedAreaLink
    {
        /// <summary>
        /// Busy flag set for the length of each mutating call. While it is true, every guarded
        /// method skips its work, so a nested call made during an update has no effect.
        /// SelectedLayerChanged clears it unconditionally.
        /// </summary>
        private bool ReducedAreaPositionIsChanging;


        /// <summary>
        /// Re-places every reduced-area layer from the stored fractions after the tile layer
        /// changed. The data area is moved but not resized, while autofunction areas are moved and
        /// resized. Tile00Center is refreshed at the end.
        /// </summary>
        public void MoveAllReducedAreas(ITileLayer tileLayer, ISemAcquisitionParameters semAcquisitionParameters)
        {
            // Either argument being null ends the call before the busy flag is touched.
            if (tileLayer == null || semAcquisitionParameters == null) return;

            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // data RA
                var annotationLayerForParamReducedArea = GetReducedArea(tileLayer, semAcquisitionParameters.ReducedAreaParameters.ReducedAreaGuid);
                if (annotationLayerForParamReducedArea != null)
                {
                    // Passing resize=false keeps the data area layer's current width and height
                    // and updates only its origin and rotation.
                    SetAnnotationLayerOriginAndSize(annotationLayerForParamReducedArea, semAcquisitionParameters.ReducedAreaParameters.Location, tileLayer, false, true);
                }

                // AF RAs
                foreach (var autofunction in semAcquisitionParameters.AutofunctionsDefinitions
                    .Where(a => a.ReducedAreaGuid != null)
                    .GroupBy(f => f.ReducedAreaGuid)
                    .Select(g => g.First()))
                {
                    // The query above keeps only the first autofunction for each distinct guid, so
                    // an area shared by several autofunctions is placed once, using that first
                    // definition's location.
                    var annotationLayer = GetReducedArea(tileLayer, autofunction.ReducedAreaGuid);
                    // GetReducedAreaLoc returns null for autofunction types it does not handle,
                    // and Convert passes that null on, so such areas are skipped by the check
                    // below.
                    var newReducedAreaLoc = Convert(GetReducedAreaLoc(autofunction));

                    if (annotationLayer != null && newReducedAreaLoc != null)
                    {

                        // preserve AR only for square ones
                        var preserveAR = autofunction.AutofunctionDescription.Type.IsSquareAspectRatio();


                        // Square-type autofunctions get a square layer whose side is the larger of
                        // the computed width and height.
                        SetAnnotationLayerOriginAndSize(annotationLayer, newReducedAreaLoc, tileLayer, true, true, preserveAR);
                    }
                }

                // Recomputed from the current tile grid, so the stored centre matches the geometry
                // just used to place the layers.
                semAcquisitionParameters.Tile00Center = GetTile00XY(tileLayer);

                ReducedAreaPositionIsChanging = false;
            }
        }

        /// <summary>
        /// Copies the four edge fractions into a new ReducedAreaLoc. A null input gives null.
        /// </summary>
        public IReducedAreaLoc Convert(IReducedAreaLocation ra)
        {
            if (ra == null) return null;
            return new ReducedAreaLoc(ra.Left, ra.Top, ra.Right, ra.Bottom);
        }


        /// <summary>
        /// Places the data reduced-area layer after it is created. Unlike MoveAllReducedAreas, this
        /// call resizes as well as moves, and it stores Tile00Center before placing the layer.
        /// </summary>
        public void FixPositionOfDataReducedAreaAfterCreation(ITileLayer tileLayer, ISemAcquisitionParameters semAcquisitionParameters)
        {
            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // fix center
                semAcquisitionParameters.Tile00Center = GetTile00XY(tileLayer);

                // fix reduced area position
                var annotationLayer = GetReducedArea(tileLayer, semAcquisitionParameters.ReducedAreaParameters.ReducedAreaGuid);
                if (annotationLayer != null)
                {
                    SetAnnotationLayerOriginAndSize(annotationLayer, semAcquisitionParameters.ReducedAreaParameters.Location, tileLayer, true, true);
                    Log.Info(this, "    change position of data RA layer: " + annotationLayer.DisplayName, nameof(FixPositionOfDataReducedAreaAfterCreation));
                }

                ReducedAreaPositionIsChanging = false;
            }
        }


        /// <summary>
        /// Same as the data-area variant, but for every autofunction area, placing each distinct
        /// guid once with resize and move both on.
        /// </summary>
        public void FixPositionOfReducedAreasAfterCreation(ITileLayer tileLayer, ISemAcquisitionParameters semAcquisitionParameters)
        {
            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // fix center
                semAcquisitionParameters.Tile00Center = GetTile00XY(tileLayer);

                foreach (var autofunction in semAcquisitionParameters.AutofunctionsDefinitions
                    .Where(a => a.ReducedAreaGuid != null)
                    .GroupBy(f => f.ReducedAreaGuid)
                    .Select(g => g.First()))
                {
                    var annotationLayer = GetReducedArea(tileLayer, autofunction.ReducedAreaGuid);
                    var newReducedAreaLoc = Convert(GetReducedAreaLoc(autofunction));

                    if (annotationLayer != null && newReducedAreaLoc != null)
                    {
                        SetAnnotationLayerOriginAndSize(annotationLayer, newReducedAreaLoc, tileLayer, true, true, autofunction.AutofunctionDescription.Type.IsSquareAspectRatio());
                        Log.Info(this, "    change position of af layer: " + annotationLayer.DisplayName, nameof(FixPositionOfReducedAreasAfterCreation));
                    }
                }

                ReducedAreaPositionIsChanging = false;
            }
        }

        /// <summary>
        /// Handles the user moving or resizing a reduced-area layer on the map. It reads the
        /// layer's geometry back into fractions of tile (0,0) and writes them to either the data
        /// area or to each autofunction that references this layer.
        /// </summary>
        public void RecalculateReducedArea(IAnnotationLayer reducedArea, ITileLayer layer, ISemAcquisitionParameters parameters)
        {
            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // This is null when the layer extends past the tile edges, and then no parameters
                // change.
                var newReducedAreaLoc = GetNewReducedArea(reducedArea, layer);

                if(newReducedAreaLoc != null)
                {
                    // check if data RA changed or some AF RA
                    if (reducedArea.Guid == parameters.ReducedAreaParameters.ReducedAreaGuid)
                    {
                        // updates updated reduced area location
                        parameters.ReducedAreaParameters.Location = newReducedAreaLoc;
                    }
                    else
                    {
                        // A layer that matches neither the data area nor any autofunction is
                        // ignored.
                        if (parameters.AutofunctionsDefinitions.Any(a => a.ReducedAreaGuid == reducedArea.Guid))
                        {
                            UpdateRelatedAutofunctions(reducedArea, parameters, newReducedAreaLoc);
                        }
                    }

                }

                ReducedAreaPositionIsChanging = false;
            }
        }

        /// <summary>
        /// Writes one location into every autofunction whose area guid matches the layer, not only
        /// the first as in the placement methods.
        /// </summary>
        private void UpdateRelatedAutofunctions(IAnnotationLayer reducedArea, ISemAcquisitionParameters parameters, IReducedAreaLoc location)
        {
            // update all linked autofunctions
            foreach (var autofunction in parameters.AutofunctionsDefinitions.Where(a => a.ReducedAreaGuid == reducedArea.Guid))
            {
                // The returned object is changed in place, so the autofunction's settings see the
                // new values without any reassignment.
                var currentLocInAf = GetReducedAreaLoc(autofunction);


                // Set the new value using the 'Set' method
                currentLocInAf.Set(location.Left, location.Top, location.Right, location.Bottom);
                // After Set, each edge is also written through component-model property
                // descriptors looked up by name on the runtime type. The indexer gives null when a
                // property with that exact name is missing.
                var locationType = currentLocInAf.GetType();
                var propertyDescriptorCollection = System.ComponentModel.TypeDescriptor.GetProperties(locationType);

                // Access user defined type properties through descriptors
                propertyDescriptorCollection["Left"].SetValue(currentLocInAf, location.Left);
                propertyDescriptorCollection["Right"].SetValue(currentLocInAf, location.Right);
                propertyDescriptorCollection["Top"].SetValue(currentLocInAf, location.Top);
                propertyDescriptorCollection["Bottom"].SetValue(currentLocInAf, location.Bottom);
            }
        }

        /// <summary>
        /// Pushes a location into every linked autofunction and, unless updateRelatedOnly is set,
        /// also moves and resizes the layer to match.
        /// </summary>
        public void SetAllAnnotationLayersOriginAndSize(IAnnotationLayer reducedArea, ITileLayer tileLayerForReducedArea, ISemAcquisitionParameters sourceParams, AutoFunctionType autofunctionType, IReducedAreaLocation newReducedAreaLoc, bool updateRelatedOnly)
        {
            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // ToAutofunctionsLoc converts the location into the IReducedAreaLoc form that
                // UpdateRelatedAutofunctions takes.
                UpdateRelatedAutofunctions(reducedArea, sourceParams, newReducedAreaLoc.ToAutofunctionsLoc());

                // do not change position of RA because it was changed
                if (!updateRelatedOnly)
                {
                    var reducedLoc = Convert(newReducedAreaLoc);
                    SetAnnotationLayerOriginAndSize(reducedArea, reducedLoc, tileLayerForReducedArea, true, true);
                }

                ReducedAreaPositionIsChanging = false;
            }
        }

        /// <summary>
        /// Searches only one level deep, among the children of the ILayerGroup entries in the tile
        /// layer. It returns null when the guid is null, when no child matches, or when the match
        /// is not an annotation layer.
        /// </summary>
        public IAnnotationLayer GetReducedArea(ITileLayer tileLayer, Guid? layerGuid)
        {
            if (layerGuid != null)
            {
                return tileLayer.Layers.OfType<ILayerGroup>().SelectMany(x => x.Layers)
                    .FirstOrDefault(l => l.Guid == layerGuid) as IAnnotationLayer;
            }

            return null;
        }

        /// <summary>
        /// Gives the stage centre and the field widths of a reduced area in tile (0,0), ignoring
        /// scan rotation. The width and height come back through newHfw and newVfw.
        /// </summary>
        public Position GetReducedAreaPosition(ITileLayer tileLayer, IReducedAreaLoc reducedAreaLocation, out Length newHfw, out Length newVfw)
        {
            double l1 = tileLayer.TileHfw.Meters;
            double l2 = tileLayer.TileVfw.Meters;

            PointD c = this.GetTile00XY(tileLayer);

            double x0 = (Double)(c.X);
            double y0 = (Double)(c.Y);
            // Here w0 is the left edge of the tile and h0 its top edge. Y grows upward, so
            // fractions measured from the top are subtracted.
            double w0 = (x0 - l1 / 2);
            double h0 = (y0 + l2 / 2);
            // Example: with a 10 m by 8 m tile centred at (0,0) and Left .2, Right .6, Top .25,
            // Bottom .75, we get w0 = -5 and h0 = 4. That gives x = -3, x2 = 1, y = 2 and y2 = -2.
            double x = w0 + l1 * reducedAreaLocation.Left;
            double x2 = w0 + l1 * reducedAreaLocation.Right;
            double y = h0 - l2 * reducedAreaLocation.Top;
            double y2 = h0 - l2 * reducedAreaLocation.Bottom;
            double w = x2 - x;
            // Continuing the example, w = 4 and h = 4, which puts the centre at (-1, 0).
            double h = y - y2;
            double cx = x + w / 2;
            double cy = y - h / 2;

            newHfw = new Length(w, Length.LengthUnit.m);
            newVfw = new Length(h, Length.LengthUnit.m);

            // Only the rotation is taken from the tile layer origin. Z and the remaining axes are
            // left null.
            return new Position(new Length(cx, Length.LengthUnit.m), new Length(cy, Length.LengthUnit.m), null, tileLayer.Origin.ToBaseType().R, null, null);
        }

        /// <summary>
        /// The X and Y of the tile centre come from the stage positioning grid, while Z, R, AT and
        /// BT are copied from the tile layer origin.
        /// </summary>
        public Position GetTileCenterPosition(uint row, uint col, ITileLayer tilelayer)
        {
            var centerPos = CreateStagePositionCalculator(tilelayer).GetCenterPositionOfTile(row, col).ToBaseType();

            var origin = tilelayer.Origin.ToBaseType();

            return new Position(centerPos.X, centerPos.Y, origin.Z, origin.R, origin.AT, origin.BT);
        }


        /// <summary>
        /// Clears the busy flag without condition, which frees the guarded methods again even if an
        /// earlier call never reached its reset.
        /// </summary>
        public void SelectedLayerChanged()
        {
            this.ReducedAreaPositionIsChanging = false;
        }


        /// <summary>
        /// Re-applies the stored fractions after the field width changes. The ResizeOnHFWChange and
        /// MoveOnHFWChange settings decide whether layers are resized, moved, both or neither.
        /// </summary>
        public void ResizeAndShiftReducedAreaProportionally(ITileLayer tileLayerForReducedArea, ISemAcquisitionParameters sourceParams)
        {
            if (!ReducedAreaPositionIsChanging)
            {
                ReducedAreaPositionIsChanging = true;

                // Cast requires every direct child of the tile layer to be an ILayerGroup, and the
                // foreach requires each grouped layer to be an IAnnotationLayer; otherwise an
                // InvalidCastException is thrown. GetReducedArea instead filters with OfType.
                foreach (IAnnotationLayer annotationLayer in tileLayerForReducedArea.Layers.Cast<ILayerGroup>().SelectMany(x => x.Layers))
                {
                    // Only the first autofunction that references a layer determines where it
                    // goes.
                    var af = sourceParams.AutofunctionsDefinitions.FirstOrDefault(x => x.ReducedAreaGuid == annotationLayer.Guid);

                    if (af != null)
                    {
                        var reducedAreaLocation = GetReducedAreaLoc(af);

                        if (reducedAreaLocation != null)
                        {

                            var preserveAR = af.AutofunctionDescription.Type.IsSquareAspectRatio();


                            ResizeAndShiftReducedAreaProportionally(tileLayerForReducedArea, annotationLayer, reducedAreaLocation, sourceParams.ReducedAreaParameters.ResizeOnHFWChange, sourceParams.ReducedAreaParameters.MoveOnHFWChange, preserveAR);
                        }
                    }                    
                }

                var annotationLayerForParamReducedArea = GetReducedArea(tileLayerForReducedArea, sourceParams.ReducedAreaParameters.ReducedAreaGuid);
                if (annotationLayerForParamReducedArea != null)
                {
                    // This changes the stored data-area location itself, not just the layer drawn
                    // from it.
                    StretchReduceAreaWhenMoreRows(sourceParams.ReducedAreaParameters.Location, tileLayerForReducedArea);

                    SetAnnotationLayerOriginAndSize(annotationLayerForParamReducedArea, sourceParams.ReducedAreaParameters.Location, tileLayerForReducedArea, sourceParams.ReducedAreaParameters.ResizeOnHFWChange, sourceParams.ReducedAreaParameters.MoveOnHFWChange);
                }

                ReducedAreaPositionIsChanging = false;
            }
        }
        /// <summary>
        /// When the grid has more than one row, the data area is stretched to cover the tile's full
        /// height (Top 0, Bottom 1) while its Left and Right stay as they were.
        /// </summary>
        private void StretchReduceAreaWhenMoreRows(IReducedAreaLoc location, ITileLayer tileLayerForReducedArea)
        {
            if (tileLayerForReducedArea.Rows > 1)
            {
                location.SetBottom(1.0);
                location.SetTop(0.0);
            }
        }

        /// <summary>
        /// Converts the autofunction's location type and forwards it to
        /// SetAnnotationLayerOriginAndSize with the given flags.
        /// </summary>
        private void ResizeAndShiftReducedAreaProportionally(ITileLayer tileLayerForReducedArea, IAnnotationLayer annotationLayer, IReducedAreaLocation reducedAreaLocation, bool resize, bool move, bool preserveAspectRatio = false)
        {
            SetAnnotationLayerOriginAndSize(annotationLayer, reducedAreaLocation.ToAutofunctionsLoc(), tileLayerForReducedArea, resize, move, preserveAspectRatio);
        }


        /// <summary>
        /// Returns the centre of the tile at row 0, column 0 in metres. All fractional locations
        /// are measured from this centre.
        /// </summary>
        private PointD GetTile00XY(ITileLayer tileLayer)
        {
            var centerPos = GetTileCenterPosition(0, 0, tileLayer);

            var x = centerPos.X.Value.Meters;
            var y = centerPos.Y.Value.Meters;

            return new PointD(x, y);
        }


        /// <summary>
        /// Moves a point into a new frame. It is translated so that ref_origin becomes zero,
        /// rotated counterclockwise by deltaRotation_RAD, and then offset by newref_origin.
        /// Example: the point (2,0) with ref (1,0), a rotation of π/2 and a new ref of (5,5) gives
        /// (1,0), then (0,1), then (5,6). Z, R, AT and BT come from parent_position.
        /// </summary>
        private static Rendario.Applications.Perseus.Base.Types.Position RotateAndShift(Rendario.Applications.Perseus.Base.Types.Position object_position, Rendario.Applications.Perseus.Base.Types.Position parent_position, PointD ref_origin, PointD newref_origin, double deltaRotation_RAD)
        {
            // rotate around origin
            double s = Math.Sin(deltaRotation_RAD);
            double c = Math.Cos(deltaRotation_RAD);

            // translate reference pont to origin
            double x_trans = object_position.X.Value.Meters - ref_origin.X;
            double y_trans = object_position.Y.Value.Meters - ref_origin.Y;


            // rotate around origin
            double x_rot = c * x_trans - s * y_trans;
            double y_rot = s * x_trans + c * y_trans;

            // translate back to origin
            double x_shift = x_rot + newref_origin.X;
            double y_shift = y_rot + newref_origin.Y;

            return new Rendario.Applications.Perseus.Base.Types.Position(
                Length.FromMeters(x_shift),
                Length.FromMeters(y_shift),
                parent_position.Z, parent_position.R, parent_position.AT, parent_position.BT);
        }

        /// <summary>
        /// Builds the tile grid calculator from the layer's origin, column and row counts, tile
        /// field widths, overlaps and scan rotation. The rotation is passed in degrees.
        /// </summary>
        private StagePositioning CreateStagePositionCalculator(ITileLayer tilayer)
        {
            var origin = tilayer.Origin.ToBaseType().ToPointLength();
            var columns = tilayer.Columns;
            var rows = tilayer.Rows;
            var hfw = tilayer.TileHfw.ToRendarioType();
            var vfw = tilayer.TileVfw.ToRendarioType();
            var overlapX = tilayer.HorizontalOverlap.ToRendarioType();
            var overlapY = tilayer.VerticalOverlap.ToRendarioType();
            var tilecenter = new Rendario.Types.PointD();
            var scanRotation = tilayer.ScanRotation.ToBaseType();

            return new StagePositioning(origin, columns, rows, hfw, vfw, overlapX, overlapY, true, tilecenter, tilecenter, new Rendario.Types.Angle(scanRotation.Degrees, AngleUnit.Degrees));
        }

        /// <summary>
        /// The inverse of SetAnnotationLayerOriginAndSize. It turns the layer's origin and size
        /// into edge fractions of tile (0,0), rounded to four decimals, and returns null when any
        /// edge falls outside the tile.
        /// </summary>
        private IReducedAreaLoc GetNewReducedArea(IAnnotationLayer reducedArea, ITileLayer layer)
        {
            var tile00Coords = GetTile00XY(layer);

            // convert doubles to length
            var x1 = new Length(tile00Coords.X, Length.LengthUnit.m);
            var y1 = new Length(tile00Coords.Y, Length.LengthUnit.m);

            // The vector from the tile (0,0) centre to the layer centre, in stage coordinates.
            var xdif = reducedArea.Origin.X - x1;
            var ydif = reducedArea.Origin.Y - y1;
            // Rotating by the negative scan rotation undoes the rotation that the forward
            // placement applied, which brings the vector into the unrotated tile frame.
            var rotationRad = -layer.ScanRotation.Radians;

            // rotate center and shift vector
            Length? rotatedX  = xdif * Math.Cos(rotationRad);
            Length? rotatedY = xdif * Math.Sin(rotationRad);
            Length? vectorX = rotatedX - ydif * Math.Sin(rotationRad);
            Length? vectorY = rotatedY + ydif * Math.Cos(rotationRad);

            // The tile's edges relative to its centre, with Y increasing upward.
            Length? xLeft = (-layer.TileHfw.ToBaseType() / 2);
            Length? yTop = (layer.TileVfw.ToBaseType() / 2);
            Length? xRight = (layer.TileHfw.ToBaseType() / 2);
            Length? yBottom = (-layer.TileVfw.ToBaseType() / 2);

            Length? xLeftAdded = vectorX - reducedArea.Width / 2;
            Length? yTopAdded = vectorY + reducedArea.Height / 2;
            Length? xRightAdded = vectorX + reducedArea.Width / 2;
            Length? yBottomAdded = vectorY - reducedArea.Height / 2;

            // The distance from each tile edge inward to the matching edge of the area, so each
            // value is zero when the two edges coincide.
            Length? reducedAreaLeft = xLeftAdded - xLeft;
            Length? reducedAreaTop = yTop - yTopAdded;
            Length? reducedAreaRight = xRight - xRightAdded;
            Length? reducedAreaBottom = yBottomAdded - yBottom;

            // Example, the reverse of the one above: a 10 m by 8 m tile, a vector of (-1, 0) and a
            // 4 m by 4 m area give left = (-3+5)/10 = .2 and top = (4-2)/8 = .25.
            var left = Math.Round((double)(reducedAreaLeft / layer.TileHfw.ToBaseType()), 4);
            var top = Math.Round((double)(reducedAreaTop / layer.TileVfw.ToBaseType()), 4);
            // Right and bottom are measured from the left and top, so the same example gives right
            // = 1-(5-1)/10 = .6 and bottom = 1-(-2+4)/8 = .75.
            var right = Math.Round((double)(1 - reducedAreaRight / layer.TileHfw.ToBaseType()), 4);
            var bottom = Math.Round((double)(1 - reducedAreaBottom / layer.TileVfw.ToBaseType()), 4);

            // Rounding happens before this check, so an area that pokes out of the tile by less
            // than 0.00005 of its size is still accepted.
            if (left < 0 || top < 0 || right > 1 || bottom > 1) return null;


            return new ReducedAreaLoc(left, top, right, bottom);
        }


        /// <summary>
        /// Gets the reduced area from the autofunctions.
        /// </summary>
        /// <param name="autofunction">The autofunction.</param>
        /// <returns>reduced area location structure</returns>
        private IReducedAreaLocation GetReducedAreaLoc(IAutofunctionDefinition autofunction)
        {
            // Stays null for autofunction types other than the four below.
            IReducedAreaLocation reducedAreaLoc = null;
            // Each case casts the settings to its own interface with as. If the cast fails, the
            // property access throws.
            switch (autofunction.Settings.Type.As<AutoFunctionType>())
            {
                case AutoFunctionType.AutoFocus:
                    reducedAreaLoc = (autofunction.Settings as AutoFunctionLibrarySem.Interfaces.Settings.IAutoFocusSettings).ReducedAreaLocation;
                    break;
                case AutoFunctionType.AutoLensAlignment:
                    reducedAreaLoc = (autofunction.Settings as AutoFunctionLibrarySem.Interfaces.Settings.IAutoLensAlignmentSettings).ReducedAreaLocation;
                    break;
                case AutoFunctionType.AutoStigmator:
                    reducedAreaLoc = (autofunction.Settings as AutoFunctionLibrarySem.Interfaces.Settings.IAutoStigmatorSettings).ReducedAreaLocation;
                    break;
                case AutoFunctionType.AutoStigmatorCentering:
                    reducedAreaLoc = (autofunction.Settings as AutoFunctionLibrarySem.Interfaces.Settings.IAutoStigmatorCenteringSettings).ReducedAreaLocation;
                    break;
            }

            return reducedAreaLoc;
        }

        /// <summary>
        /// Positions and sizes a layer from edge fractions. The offset of the area centre from the
        /// tile centre is scaled to metres, rotated by the scan rotation around the centre of tile
        /// (0,0), and then added to that centre. The move and resize flags choose which of origin
        /// and size are written.
        /// </summary>
        private void SetAnnotationLayerOriginAndSize(IAnnotationLayer reducedArea, IReducedAreaLoc reducedAreaLocation, ITileLayer tileLayer, bool resize, bool move, bool preserveAspectRatio = false)
        {

            var reducedAreaOrigin = reducedArea.Origin;


            // data RA dimensions
            Length raWidth = (reducedAreaLocation.Right - reducedAreaLocation.Left) * (tileLayer.TileHfw.ToBaseType());
            Length raHeight = (reducedAreaLocation.Bottom - reducedAreaLocation.Top) * (tileLayer.TileVfw.ToBaseType());


            // data RA origin
            var tile00Center = GetTile00XY(tileLayer);
            var tile00X = new Length(tile00Center.X, Length.LengthUnit.m);
            var tile00Y = new Length(tile00Center.Y, Length.LengthUnit.m);


            // data RA x offset - cartesian origin is in the middle of data RA
            var x1 = (reducedAreaLocation.Right - reducedAreaLocation.Left) / 2 + reducedAreaLocation.Left - 0.5;
            var y1 = .5 - ((reducedAreaLocation.Bottom - reducedAreaLocation.Top) / 2 + reducedAreaLocation.Top);
            var x2 = x1 * tileLayer.TileHfw.ToBaseType();
            var y2 = y1 * tileLayer.TileVfw.ToBaseType();


            // need to rotate about tile 00 - data RA 0 dont rotate
            var sin = Math.Sin(tileLayer.ScanRotation.Radians);
            var cos = Math.Cos(tileLayer.ScanRotation.Radians);
            var x3 = cos * x2 - sin * y2;
            var y3 = sin * x2 + cos * y2;


            // shift to chendge x, y coords
            var x4 = tile00X + x3;
            var y4 = tile00Y + y3;


            //write it                       
            if (move)
            {
                
                // The Z of the layer is kept, while R, AT and BT are taken from the tile layer
                // origin.
                var tileLayerOrigin = tileLayer.Origin.ToBaseType();
                reducedArea.Origin = new Position(x4, y4, reducedAreaOrigin.Z, tileLayerOrigin.R, tileLayerOrigin.AT, tileLayerOrigin.BT);
                // The layer rotation follows the scan rotation only when moving, so a resize-only
                // call leaves the rotation unchanged.
                reducedArea.Rotation = tileLayer.ScanRotation.ToBaseType();
            }

            if (resize)
            {
                // A square is used so that square-type autofunction areas keep equal sides.
                if (preserveAspectRatio)
                {
                    // The larger side is chosen, so the square covers the whole computed
                    // rectangle.
                    var size = (raWidth < raHeight) ? raHeight : raWidth;
                    reducedArea.Width = size;
                    reducedArea.Height = size;

                }
                else
                {
                    reducedArea.Width = raWidth;
                    reducedArea.Height = raHeight;
                }
            }

        }

    }
}
