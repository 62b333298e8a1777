#pragma warning disable 1591, 4014
using System;
using Maps.LoggingService;
using LoggingService = Maps.LoggingService;
using WCFBidirectionalConnection.Interfaces;
using XTUI_MAPS.Interfaces;
using System.Threading.Tasks;
using Plugin.SEM.Infrastructure;
using pvector_csharp;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using Maps.Plugins.Interfaces.Services;
using Plugin.SEM.Interfaces;
using Plugin.SEM.XTUIInteroperability;

namespace Rendario.Applications.Perseus.Plugin.SEM.Manager
{
    /// <summary>
    /// This class is responsible for synchronizing XTUIs and MAPS parameters
    /// </summary>
    public class XtuiParametersSynchronizer : IXtuiParametersSynchronizer
    {
        /// <summary>
        /// Current knowledge of MAPS project
        /// </summary>
        private readonly ISemProjectHelper semProjectHelper;

        /// <summary>
        /// Wcf communication client
        /// </summary>
        private readonly IXTUIAPI_Connection xtuiApiClient;

        public event EventHandler AvailabilityChanged;

        /// <summary>
        /// Maps a remote method name to its state: 1 once it has been checked, -1 once a call to it
        /// has thrown. Only NotifyApplicationStateChange and NotifyAllPossibleApplicationStates are
        /// checked before calling; the slicer lock methods are marked here but not checked. It is a
        /// concurrent map, as it is reached from thread-pool tasks.
        /// </summary>
        private   System.Collections.Concurrent.ConcurrentDictionary<string, int> methodStates = new System.Collections.Concurrent.ConcurrentDictionary<string, int>();

        #region  Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="XtuiParametersSynchronizer"/> class.
        /// </summary>
        /// <param name="semProjectHelper">Container for info about SEM  project stuff</param>
        /// <param name="xtuiApiClient">Communication tool for exchange information with XTUI</param>
        public XtuiParametersSynchronizer(ISemProjectHelper semProjectHelper, IXTUIAPI_Connection xtuiApiClient)
        {
            this.semProjectHelper = semProjectHelper;

            this.xtuiApiClient = xtuiApiClient;
            // All subscriptions are made here and never removed, so this instance stays alive as
            // long as the client and the application service do.
            this.xtuiApiClient.AvailabilityChanged                += XtuiApiClient_AvailabilityChanged;
            this.xtuiApiClient.ColumnPresetChanged                += Callbacks_ColumnPresetChanged;
            this.xtuiApiClient.PolishingUsecaseParametersChanged  += Callbacks_PolishingUsecaseParametersChanged;
            this.xtuiApiClient.PolishingUsecaseStateChanged       += Callbacks_PolishingUsecaseStateChanged;
            this.xtuiApiClient.SampleSlicingStatusChanged         += Callbacks_SampleSlicingStatusChanged;
            this.xtuiApiClient.SlicerCuttingParametersChanged     += Callbacks_SlicerCuttingParametersChanged;
            this.xtuiApiClient.MessageArrived                     += Callbacks_MessageArrived;
            this.xtuiApiClient.MessageDataArrived                 += Callbacks_MessageDataArrived;

            // Any project switch is reported to XTUI, provided it is available.
            semProjectHelper.ApplicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
        }

        #endregion


     
        void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            ReportCurrentProject();
        }


        /// <summary>
        /// Handler for when avaliability of the service changes (for example starts up or shuts down).
        /// </summary>
        void XtuiApiClient_AvailabilityChanged(object sender, AvailabilityEventArgs e)
        {
            try
            {
                LoggingService.Log.Trace(this, string.Format("XTUI availability Changed : {0}", e.State));
                // The public flag is set before the follow-up reports, so it reflects the new
                // state even if one of them throws.
                PublicStates.S.XTUIConnected.Set(e.State == AvailabilityState.Available);
                if (e.State == AvailabilityState.Available)
                {
                    // Order matters: the connection message goes first so XTUI knows the
                    // application before the project and the possible states arrive. The possible
                    // states are sent on a background task, so they may reach XTUI after other
                    // messages.
                    ReportApplicationConnected();
                    ReportCurrentProject();

                    ReportPossibleStatesAsync();
                }
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }

            // Raised outside the try, so listeners are told of the change even when the reports
            // above fail.
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// Handler for when the SampleSlicingStatus parameter changes in XTUI.
        /// </summary>
        void Callbacks_SampleSlicingStatusChanged(object sender, SampleSlicingStatus_EventArgs e)
        {
            try
            {
                LoggingService.Log.Trace(this, string.Format("Callbacks_SampleSlicingStatusChanged: {0}", e.SampleSlicingStatus));
                // Unlike the other callbacks, this one checks SemProjectSettings for null, so a
                // missing project here just skips the update.
                if (semProjectHelper.SemProjectSettings == null)
                    return;

                IVsJobSettings settings = semProjectHelper.SemProjectSettings.VsJobSettings;
                if (settings == null)
                    return;

                settings.FeedLastCuttingPosition = e.SampleSlicingStatus.LastCuttingPosition;
                settings.UserNumberOfSlicesPerformed = e.SampleSlicingStatus.PerformedSlices;
                settings.UserDepthOfCuts = e.SampleSlicingStatus.TotalDepth;
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }


        /// <summary>
        /// Handler for when the parameter PolishingUsecaseState changes in XTUI.
        /// </summary>
        void Callbacks_PolishingUsecaseStateChanged(object sender, PolishingUsecaseState_EventArgs e)
        {
            try
            {
                LoggingService.Log.Trace(this, string.Format("Callbacks_PolishingUsecaseStateChanged: {0}", e.PolishingUsecaseState));

                // Only Active counts as running; every other execution state clears the flag.
                PublicStates.S.PolishingIsRunning.Set(e.PolishingUsecaseState.ExecutionState == TaskState.Active);
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }


        /// <summary>
        /// Handler for when the PolishingUsecaseParameters parameter changes in XTUI.
        /// </summary>
        void Callbacks_PolishingUsecaseParametersChanged(object sender, PolishingUsecaseParameters_EventArgs e)
        {
            try
            {
                LoggingService.Log.Trace(this, string.Format("Callbacks_PolishingUsecaseParametersChanged: {0}", e.PolishingUsecaseParameters));
                // A null SemProjectSettings throws here and ends in the catch.
                IVsJobSettings settings = semProjectHelper.SemProjectSettings.VsJobSettings;
                if (settings == null || settings.PolishingParameters == null)
                    return;

                PolishingUsecaseParameters received = e.PolishingUsecaseParameters;
                IPolishingParameters polishingParameters = settings.PolishingParameters;

                polishingParameters.CuttingVelocity = received.CuttingVelocity;
                polishingParameters.NumberOfSlices = received.NumberOfSlices;
                polishingParameters.SliceThickness = received.SliceThickness;
                polishingParameters.TakeImage = received.TakeImage;
                polishingParameters.TakeImageEveryNSlices = received.TakeImageEveryNSlices;
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }


        /// <summary>
        /// Handler for when the ColumnPreset parameter changes in XTUI.
        /// </summary>
        void Callbacks_ColumnPresetChanged(object sender, ColumnPresetID_EventArgs e)
        {
            try
            {
                // The new preset is only logged; the local settings are not changed.
                LoggingService.Log.Trace(this, string.Format("Callbacks_ColumnPresetChanged: {0}", e.ColumnPresetID));
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }


        /// <summary>
        /// Handler for when the parameter SlicerCuttingParameters is changed in XTUI
        /// </summary>
        void Callbacks_SlicerCuttingParametersChanged(object sender, SlicerCuttingParameters_EventArgs e)
        {
            try
            {
                LoggingService.Log.Trace(this, string.Format("Callbacks_SlicerCuttingParametersChanged : {0}", e.SlicerCuttingParameters));
                // The ?. only guards the helper itself; a null SemProjectSettings still throws and
                // is logged by the catch.
                IVsJobSettings settings = semProjectHelper?.SemProjectSettings.VsJobSettings;
                if (settings == null)
                    return;

                settings.KnifeBeforeSlice = e.SlicerCuttingParameters.KnifeBeforeSlice;
                settings.KnifeAfterSlice = e.SlicerCuttingParameters.KnifeAfterSlice;
                settings.KnifeCameraCenter = e.SlicerCuttingParameters.KnifeCameraCenter;
                settings.KnifeParkPosition = e.SlicerCuttingParameters.KnifeParkPosition;
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }


        /// <summary>
        /// Handler for when processing message arrived.
        /// </summary>
        void Callbacks_MessageArrived(object sender, Message_EventArgs e)
        {
            // Plain-text messages are only logged and never acted on.
            LoggingService.Log.Trace(this, "FROM-XTUI-MESSAGE: " + e.Command + "  " + e.Data);
        }


        /// <summary>
        /// Handler for when processing message arrived.
        /// </summary>
        void Callbacks_MessageDataArrived(object sender, MessageData_EventArgs e)
        {
            try
            {
                // The payload is parsed before the command is checked, so bad data for any command
                // ends in the catch and is only logged.
                PVector pv = PVector.CreateFromByteArray(e.Data);
                LoggingService.Log.Trace(this, string.Format("FROM-XTUI-MESSAGE-DATA: {0}  {1}", e.Command, pv));

                // Only the "synchronize" command triggers a full pull of the parameters. It runs
                // on a background task so the callback thread does not wait on the three remote
                // queries.
                if (e.Command == "synchronize")
                    Task.Run(() => { GetAllInfoFromXtui(); });
            }
            catch (Exception ex)
            {
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }

    

        #region  Message sending

        private string ApplicationIdentification()
        {
            // This fixed name is sent to XTUI as the application name in every report.
            return "MAPS";
        }

        private string ApplicationVersion()
        {
            // Version comes from the application service and is sent with the connection message.
            return semProjectHelper.ApplicationService.Version.ToString();
        }

        /// <summary>
        /// Reports the current project to XTUI.
        /// </summary>
        private void ReportCurrentProject()
        {
            // Without an open project nothing is sent, including the Idle state report.
            if (semProjectHelper.CurrentProject == null)
                return;
            if (!xtuiApiClient.IsAvailable())
                return;

            string msgid = "application_project_changed";
            var pv = new PVector();
            pv.SetString("applicationname", this.ApplicationIdentification());
            pv.SetString("projectid", semProjectHelper.CurrentProject.DisplayName);
            pv.SetString("projectpath", semProjectHelper.CurrentProject.FileSystemLocation);

            LoggingService.Log.Info(this, "SENDING-TO-XTUI ---> " + msgid);
            xtuiApiClient.SendMessageData(msgid, pv.SerializeToByteArray());

            // Every project report is followed by an Idle state report on a background task.
            // NotifyState checks availability again before it sends.
            this.NotifyStateAsync(SemPluginState.Idle);
        }

        /// <summary>
        /// Reports to XTUI that the application is connected.
        /// </summary>
        private void ReportApplicationConnected()
        {
            if (!xtuiApiClient.IsAvailable())
                return;

            string msgid = "application_connected";
            var pv = new PVector();

            pv.SetString("applicationname", ApplicationIdentification());
            pv.SetString("version", ApplicationVersion());

            LoggingService.Log.Trace(this, "SENDING-TO-XTUI ---> " + msgid);

            xtuiApiClient.SendMessageData(msgid, pv.SerializeToByteArray());
        }

        /// <summary>
        /// Notifies XTUI about parameters changes in the SemProjectSettings.
        /// </summary>
        private void Update_SlicerCuttingParameters()
        {
            // Fire-and-forget: exceptions inside this task, such as missing project settings, are
            // logged when the task ends.
            Task.Run(() =>
            {
                if (!xtuiApiClient.IsAvailable())
                    return;

                SlicerCuttingParameters cuttingParameters = new SlicerCuttingParameters();
                IVsJobSettings settings = semProjectHelper.SemProjectSettings.VsJobSettings;
                cuttingParameters.KnifeBeforeSlice = settings.KnifeBeforeSlice;
                cuttingParameters.KnifeAfterSlice = settings.KnifeAfterSlice;
                cuttingParameters.KnifeCameraCenter = settings.KnifeCameraCenter;
                cuttingParameters.KnifeParkPosition = settings.KnifeParkPosition;
                xtuiApiClient.SetSlicerCuttingParameters(cuttingParameters);
            }).ContinueWith(LogFailure, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Notifies XTUI about parameters changes in the SemProjectSettings.
        /// </summary>
        public void Update_SampleSlicingStatus()
        {
            // Same as above: the caller does not wait for this, and failures inside the task are
            // logged.
            Task.Run(() =>
            {
                if (!xtuiApiClient.IsAvailable())
                    return;

                SampleSlicingStatus slicingStatus = new SampleSlicingStatus();
                IVsJobSettings settings = semProjectHelper.SemProjectSettings.VsJobSettings;
                slicingStatus.PerformedSlices = settings.UserNumberOfSlicesPerformed;
                slicingStatus.LastCuttingPosition = settings.FeedLastCuttingPosition;
                slicingStatus.TotalDepth = settings.UserDepthOfCuts;
                xtuiApiClient.SetSampleSlicingStatus(slicingStatus);
            }).ContinueWith(LogFailure, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Notifies XTUI about parameters changes in the SemProjectSettings.PolishingParameters.
        /// </summary>
        private void Update_PolishingUsecaseParameters()
        {
            // Same as above, and a null PolishingParameters throws inside the task and is logged.
            Task.Run(() =>
            {
                if (!xtuiApiClient.IsAvailable())
                    return;

                PolishingUsecaseParameters values = new PolishingUsecaseParameters();
                IPolishingParameters polishingParameters = semProjectHelper.SemProjectSettings.VsJobSettings.PolishingParameters;
                values.SliceThickness = polishingParameters.SliceThickness;
                values.CuttingVelocity = polishingParameters.CuttingVelocity;
                values.NumberOfSlices = polishingParameters.NumberOfSlices;
                values.TakeImage = polishingParameters.TakeImage;
                values.TakeImageEveryNSlices = polishingParameters.TakeImageEveryNSlices;
                xtuiApiClient.SetPolishingUsecaseParameters(values);
            }).ContinueWith(LogFailure, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Asks XTUI for parameters PolishingUsecaseParameters, SampleSlicingStatus and SlicerCuttingParameters
        /// and updates data in the SemProjectSettings.
        /// </summary>
        private void GetAllInfoFromXtui()
        {
            try
            {
                // Same limit as above: only a null helper gives a null result here.
                IVsJobSettings settings = semProjectHelper?.SemProjectSettings.VsJobSettings;
                if (settings == null)
                    return;

                if (!xtuiApiClient.IsAvailable())
                    return;

                LoggingService.Log.Trace(this, "GetAllInfoFromXTUI");

                // The three queries run in sequence. If one throws, the settings already copied
                // stay applied and the later ones are skipped.
                PolishingUsecaseParameters values = xtuiApiClient.GetPolishingUsecaseParameters();
                IPolishingParameters polishingParameters = settings.PolishingParameters;
                polishingParameters.CuttingVelocity = values.CuttingVelocity;
                polishingParameters.NumberOfSlices = values.NumberOfSlices;
                polishingParameters.SliceThickness = values.SliceThickness;
                polishingParameters.TakeImage = values.TakeImage;
                polishingParameters.TakeImageEveryNSlices = values.TakeImageEveryNSlices;


                SampleSlicingStatus slicingStatus = xtuiApiClient.GetSampleSlicingStatus();
                settings.FeedLastCuttingPosition = slicingStatus.LastCuttingPosition;
                settings.UserNumberOfSlicesPerformed = slicingStatus.PerformedSlices;
                settings.UserDepthOfCuts = slicingStatus.TotalDepth;


                SlicerCuttingParameters cuttingParameters = xtuiApiClient.GetSlicerCuttingParameters();
                settings.KnifeBeforeSlice = cuttingParameters.KnifeBeforeSlice;
                settings.KnifeAfterSlice = cuttingParameters.KnifeAfterSlice;
                settings.KnifeCameraCenter = cuttingParameters.KnifeCameraCenter;
                settings.KnifeParkPosition = cuttingParameters.KnifeParkPosition;
            }
            catch (Exception e)
            {
                LoggingService.Log.Error(this, e.Message, e);
            }
        }

        /// <summary>
        /// Returns ColumnPresets for provided usecase and beam type
        /// </summary>
        public PresetsGroup GetColumnPresets(string usecase, string beamtype)
        {
            if (!xtuiApiClient.IsAvailable())
                return null;

            LoggingService.Log.Trace(this, "ColumnPresets from XTUI [" + usecase + ", " + beamtype + "]:");
            // A null reply is logged as empty and gives no presets.
            string presetsXml = xtuiApiClient.GetColumnPresets(usecase, beamtype);
            LoggingService.Log.Trace(this, presetsXml ?? "");
            if (presetsXml == null)
                return null;
            // The returned XML must match the PresetsGroup layout, or Deserialize throws to the
            // caller.
            XmlSerializer serializer = new XmlSerializer(typeof(PresetsGroup));
            PresetsGroup presets;
            using (var reader = new StringReader(presetsXml))
            {
                presets = (PresetsGroup)serializer.Deserialize(reader);
                reader.Close();
            }
            return presets;
        }

        /// <summary>
        /// Does not use real ColumnPresets, but presets which were converted to fake for single uc and beam
        /// Send column preset defined by provided parameters to XTUI
        /// </summary>
        public void SetColumnPreset(FakeColumnPreset cp)
        {
            if (!xtuiApiClient.IsAvailable())
                return;

            // The id is sent alongside the XML, and both are built from the same preset fields.
            ColumnPresetID id = new ColumnPresetID(cp.UseCaseName, cp.BeamType, cp.Id);
            string xml = cp.SerializeToXml();
            LoggingService.Log.Trace(this, "ColumnPreset To XTUI [" + cp.UseCaseName + ", " + cp.BeamType + ", " + cp.Id + "]:");
            LoggingService.Log.Trace(this, xml ?? "");
            xtuiApiClient.SetColumnPreset(id, xml);
        }

        public void ShowUserGuidance(string userGuidance, int page)
        {
            if (!xtuiApiClient.IsAvailable())
                return;

            try
            {   //we don't want to end up in timeout because xtui just waits for message freeze before response
                // The remote call runs on a background task, so this method returns before XTUI
                // answers. Errors thrown inside the task are logged when it ends.
                Task.Run(() =>
                {
                    LoggingService.Log.Trace(this, string.Format("SENDING-TO-XTUI ---> ShowUserGuidance ('{0}', {1})", userGuidance, page));
                    OperationResult result = xtuiApiClient.ShowUserGuidance(userGuidance, page);
                    // A failed result is logged as warnings only; the caller never sees it.
                    if (!result.Result && result.Issues != null)
                    {
                        foreach (OperationIssue issue in result.Issues)
                            LoggingService.Log.Warning(this, issue.Message);
                    }
                }).ContinueWith(LogFailure, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                LoggingService.Log.Error(this, e.Message, e);
            }
        }

        public bool IsAvailable()
        {
            // Unlike the other methods, this checks for a null client. Elsewhere the client from
            // the constructor is used as it is.
            return xtuiApiClient != null && xtuiApiClient.IsAvailable();
        }



        /// <summary>
        /// Does not wait for the report to finish. NotifyState handles its own errors, so the task
        /// does not fault.
        /// </summary>
        public void NotifyStateAsync(SemPluginState reportedState)
        {
            Task.Run(() => { NotifyState(reportedState); });
        }


        /// <summary>
        /// Reports the plugin state to XTUI.
        /// </summary>
        public void NotifyState(SemPluginState reportedState)
        {
            if (!xtuiApiClient.IsAvailable())
                return;
            
            try
            {
                LoggingService.Log.Trace(this, string.Format("SENDING-TO-XTUI ---> NotifyApplicationStateChange ('{0}')", reportedState));
                // If this call throws, the catch below marks the method, and later state reports
                // skip it.
                if (MethodIsOk("NotifyApplicationStateChange"))
                    xtuiApiClient.NotifyApplicationStateChange(reportedState.ToString());
            }
            catch (Exception ex)
            {
                MarkMethodAsFailing("NotifyApplicationStateChange");
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }

      

        /// <summary>
        /// Async version; Report to XTUI the full list of possible states.
        /// </summary>
        private void ReportPossibleStatesAsync()
        {
            Task.Run(() => { ReportPossibleStates(); });
        }

        private void ReportPossibleStates()
        {
            if (!xtuiApiClient.IsAvailable())
                return;
            
            try
            {
                var states = SemPluginStateStates.GetPossibleStates();
                LoggingService.Log.Trace(this, string.Format("SENDING-TO-XTUI ---> NotifyAllPossibleApplicationStates ('{0}')", string.Join(", ", states)));
                if (MethodIsOk("NotifyAllPossibleApplicationStates"))
                    xtuiApiClient.NotifyAllPossibleApplicationStates(states);
            }
            catch (Exception ex)
            {
                MarkMethodAsFailing("NotifyAllPossibleApplicationStates");
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }
        #endregion



        /// <summary>
        /// Locks slicer controls. (Other controls remains unlocked - right out of microtome HMI.)
        /// Intended for durint slicing / polishing.
        /// Does not throw exceptions.
        /// </summary>
        public void LockSlicerControls()
        {
            if (!xtuiApiClient.IsAvailable())
                return;
            
            try
            {
                LoggingService.Log.Trace(this, "SENDING-TO-XTUI ---> LockSlicerControls()");
                xtuiApiClient.LockSlicerControls();
            }
            catch (Exception ex)
            {
                MarkMethodAsFailing("LockSlicerControls");
                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }

        /// <summary>
        /// Unlocks slicer controls. (and most probably locks some other as a part of Microtome mode.)
        /// Does not throw exceptions.
        /// </summary>
        public void UnlockSlicerControls()
        {
            if (!xtuiApiClient.IsAvailable())
                return;

            try
            {
                LoggingService.Log.Trace(this, "SENDING-TO-XTUI ---> UnLockSlicerControls()");
                xtuiApiClient.UnlockSlicerControls();
            }
            catch (Exception ex)
            {
                // This key is spelled differently from the method called above. It is written
                // only, never read back.
                MarkMethodAsFailing("UnLockSlicerControls");

                LoggingService.Log.Error(this, ex.Message, ex);
            }
        }



        /// <summary>
        /// Logs the error of a background call to XTUI that failed.
        /// </summary>
        private void LogFailure(Task task)
        {
            LoggingService.Log.Error(this, task.Exception.InnerException.Message, task.Exception.InnerException);
        }

        private bool MethodIsOk(string name)
        {
            // The first query for a name records it and allows the call. Nothing removes an entry,
            // so a method that failed once stays blocked for the life of this instance, even after
            // the connection comes back.
            if (!methodStates.TryGetValue(name, out int val))
            {
                methodStates.TryAdd(name, 1);
                return true;
            }
            else
            {
                // An entry of -1 means the method was marked failing and is never called again;
                // any other value, including the 1 stored on first use, lets the call go ahead.
                if (val == -1)
                    return false;
            }
            return true;
        }
        private void MarkMethodAsFailing(string name)
        {
            // Overwrites or creates the entry, so this works whether or not MethodIsOk has seen
            // the name before.
            methodStates[name] = -1;
            LoggingService.Log.Error(this, "Method '" + name + "' is failing, i'll not call it again. (probably version on XTUI has older APP_INTERFACES baseline)");
        }
    }
}
