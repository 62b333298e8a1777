namespace Plugin.SEM.Interfaces
{
    using System;
    using AutoFunctionLibrarySem.Interfaces.Structures;
    using Maps.Plugins.Interfaces;
    using Rendario.Applications.Perseus.Base.Types;

    /// <summary>Keeps a tile layer's reduced areas, as annotation layers, in step with the layer and its parameters.</summary>
    public interface ILayerToReducedAreaLink
    {
        IReducedAreaLoc Convert(IReducedAreaLocation ra);
        IAnnotationLayer GetReducedArea(ITileLayer tileLayer, Guid? layerGuid);
        Position GetReducedAreaPosition(ITileLayer tileLayer, IReducedAreaLoc reducedAreaLocation, out Length newHfw, out Length newVfw);
        void ResizeAndShiftReducedAreaProportionally(ITileLayer tileLayerForReducedArea, ISemAcquisitionParameters sourceParams);
        void MoveAllReducedAreas(ITileLayer tileLayer, ISemAcquisitionParameters semAcquisitionParameters);
    }
}
