/*
 * Adapts an ISemAcquisitionParameters object to ISemApiAcquisitionParameters, converting the scan
 * resolution and dwell time. The frame count is routed either to the first used energy level or to
 * the reference value. The constructor subscribes to the wrapped object's PropertyChanged and
 * re-raises changes under this class's property names. Dispose removes that subscription, so the
 * wrapped object holds this adapter until it is disposed.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Base.Types;
using Maps.Common.Extensions;
using Maps.Plugin.SEM.API.Services.Interfaces;
using Plugin.SEM.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager;

public class SemApiAcquisitionParameters :  ISemApiAcquisitionParameters, INotifyPropertyChanged, IDisposable
{
   private readonly ISemAcquisitionParameters semAcquisitionParameters;
   
   public SemApiAcquisitionParameters(ISemAcquisitionParameters semAcquisitionParameters)
   {
      this.semAcquisitionParameters = semAcquisitionParameters;
      this.semAcquisitionParameters.PropertyChanged += SemAcquisitionParameters_PropertyChanged;
   }

   /// <summary>
   /// Changes to MEA settings arrive as dotted names such as MeaSettings.ReferenceNumberOfFrames,
   /// so both frame-related names map to NumberOfFrames. Any other name is ignored.
   /// </summary>
   private void SemAcquisitionParameters_PropertyChanged(object? sender, PropertyChangedEventArgs e)
   {
      switch(e.PropertyName)
      {
         case nameof(semAcquisitionParameters.DwellTime):
         OnPropertyChanged(nameof(DwellTimeInSeconds));
         break;
         
         case $"{nameof(ISemAcquisitionParameters.MeaSettings)}.{nameof(ISemAcquisitionParameters.MeaSettings.ReferenceNumberOfFrames)}":
         case $"{nameof(ISemAcquisitionParameters.MeaSettings)}.{nameof(ISemAcquisitionParameters.MeaSettings.NumberOfFramesString)}":
         OnPropertyChanged(nameof(NumberOfFrames));
         break;
         
         case nameof(semAcquisitionParameters.ScanResolution):
         OnPropertyChanged(nameof(ScanResolution));
         break;
      }
   }

   
   private bool disposedValue;

   public event PropertyChangedEventHandler? PropertyChanged;

   /// <summary>
   /// Every call in this class passes the property name explicitly rather than relying on the
   /// caller name.
   /// </summary>
   private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
   {
      this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   } 
   /// <summary>
   /// Allow to set Scan resolution used for acquiring the tileset being created by the ISemApiTileSetCreator.
   /// </summary>
   public ScanResolution ScanResolution
   {
      get => semAcquisitionParameters.ScanResolution.ToBaseType();
      set => semAcquisitionParameters.ScanResolution = value.ToSal();
   }

   /// <summary>
   /// Allow to set Scan dwell time used for acquiring the tileset being created by the ISemApiTileSetCreator. Value is expressed as seconds.
   /// </summary>
   public double DwellTimeInSeconds
   {
      // Dwell time is read and written in seconds through the Rendario.Types dwell value.
      get => semAcquisitionParameters.DwellTime.GetValue(Rendario.Types.TimeUnit.Seconds);
      set => semAcquisitionParameters.DwellTime = new Rendario.Types.Dwell(value, Rendario.Types.TimeUnit.Seconds);
   }
   
   /// <summary>
   ///  Allow to set the number of frames used for acquiring the tileset being created by the ISemApiTileSetCreator.
   /// </summary>
   public uint NumberOfFrames
   {
      // When any energy level is used, the frame count is read from the first used level;
      // otherwise it comes from ReferenceNumberOfFrames.
      get
      {
         if (semAcquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
         {
            return (uint)semAcquisitionParameters.MeaSettings.UsedEnergyLevels.First().NumberOfFrames;
         }

         return (uint) semAcquisitionParameters.MeaSettings.ReferenceNumberOfFrames;
      }
      // Writes to the same place the getter reads from, so a value set here is returned by the
      // next get.
      set
      {
         if (semAcquisitionParameters.MeaSettings.NumberOfUsedEnergyLevels > 0)
         {
            semAcquisitionParameters.MeaSettings.UsedEnergyLevels.First().NumberOfFrames = (int)value;
         }
         else
         {
            semAcquisitionParameters.MeaSettings.ReferenceNumberOfFrames = (int)value;
         }
      }
   }
   
   
   /// <summary>
   /// disposedValue makes repeated calls do nothing, and the subscription is removed only when
   /// disposing is true.
   /// </summary>
   protected virtual void Dispose(bool disposing)
   {
      if (!disposedValue)
      {
         if (disposing)
         {
            semAcquisitionParameters.PropertyChanged -= SemAcquisitionParameters_PropertyChanged;
         }
         disposedValue = true;
      }
   }

   public void Dispose()
   {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
   }
}
