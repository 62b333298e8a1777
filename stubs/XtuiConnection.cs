// Stand-in for the connection to the instrument's user interface (XTUI_MAPS.Interfaces,
// WCFBidirectionalConnection.Interfaces) and its parameter vectors (pvector_csharp): the
// connection is available, keeps the values it is sent, hands them back when asked and raises its
// change events when the user interface changes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Maps.Plugins.Interfaces.Services;

namespace WCFBidirectionalConnection.Interfaces
{
    public enum AvailabilityState
    {
        Unavailable,
        Available
    }

    public class AvailabilityEventArgs : EventArgs
    {
        public AvailabilityEventArgs(AvailabilityState state)
        {
            State = state;
        }

        public AvailabilityState State { get; }
    }

    /// <summary>A message of text from the other side.</summary>
    public class Message_EventArgs : EventArgs
    {
        public string Command { get; set; }
        public string Data { get; set; }
    }

    /// <summary>A message with a parameter vector from the other side.</summary>
    public class MessageData_EventArgs : EventArgs
    {
        public string Command { get; set; }
        public byte[] Data { get; set; }
    }
}

namespace XTUI_MAPS.Interfaces
{
    using WCFBidirectionalConnection.Interfaces;

    public class SampleSlicingStatus
    {
        public int PerformedSlices { get; set; }
        public double LastCuttingPosition { get; set; }
        public double TotalDepth { get; set; }
    }

    public class PolishingUsecaseParameters
    {
        public double CuttingVelocity { get; set; }
        public int NumberOfSlices { get; set; }
        public double SliceThickness { get; set; }
        public bool TakeImage { get; set; }
        public int TakeImageEveryNSlices { get; set; }
    }

    public class PolishingUsecaseState
    {
        public TaskState ExecutionState { get; set; }
    }

    public class SlicerCuttingParameters
    {
        public double KnifeBeforeSlice { get; set; }
        public double KnifeAfterSlice { get; set; }
        public double KnifeCameraCenter { get; set; }
        public double KnifeParkPosition { get; set; }
    }

    public class ColumnPresetID
    {
        public ColumnPresetID(string useCase, string beamType, string id)
        {
            UseCase = useCase;
            BeamType = beamType;
            Id = id;
        }

        public string UseCase { get; }
        public string BeamType { get; }
        public string Id { get; }

        public override string ToString() => $"{UseCase}/{BeamType}/{Id}";
    }

    /// <summary>The column presets of a use case and beam, as XML.</summary>
    public class PresetsGroup
    {
    }

    public class OperationIssue
    {
        public string Message { get; set; }
    }

    public class OperationResult
    {
        public bool Result { get; set; }
        public List<OperationIssue> Issues { get; set; }
    }

    public class SampleSlicingStatus_EventArgs : EventArgs
    {
        public SampleSlicingStatus SampleSlicingStatus { get; set; }
    }

    public class PolishingUsecaseState_EventArgs : EventArgs
    {
        public PolishingUsecaseState PolishingUsecaseState { get; set; }
    }

    public class PolishingUsecaseParameters_EventArgs : EventArgs
    {
        public PolishingUsecaseParameters PolishingUsecaseParameters { get; set; }
    }

    public class ColumnPresetID_EventArgs : EventArgs
    {
        public ColumnPresetID ColumnPresetID { get; set; }
    }

    public class SlicerCuttingParameters_EventArgs : EventArgs
    {
        public SlicerCuttingParameters SlicerCuttingParameters { get; set; }
    }

    /// <summary>The connection to the instrument's user interface.</summary>
    public interface IXTUIAPI_Connection
    {
        event EventHandler<AvailabilityEventArgs> AvailabilityChanged;
        event EventHandler<ColumnPresetID_EventArgs> ColumnPresetChanged;
        event EventHandler<PolishingUsecaseParameters_EventArgs> PolishingUsecaseParametersChanged;
        event EventHandler<PolishingUsecaseState_EventArgs> PolishingUsecaseStateChanged;
        event EventHandler<SampleSlicingStatus_EventArgs> SampleSlicingStatusChanged;
        event EventHandler<SlicerCuttingParameters_EventArgs> SlicerCuttingParametersChanged;
        event EventHandler<Message_EventArgs> MessageArrived;
        event EventHandler<MessageData_EventArgs> MessageDataArrived;

        bool IsAvailable();
        void SendMessageData(string messageId, byte[] data);
        void NotifyApplicationStateChange(string state);
        void NotifyAllPossibleApplicationStates(string[] states);
        void SetSlicerCuttingParameters(SlicerCuttingParameters parameters);
        SlicerCuttingParameters GetSlicerCuttingParameters();
        void SetSampleSlicingStatus(SampleSlicingStatus status);
        SampleSlicingStatus GetSampleSlicingStatus();
        void SetPolishingUsecaseParameters(PolishingUsecaseParameters parameters);
        PolishingUsecaseParameters GetPolishingUsecaseParameters();
        string GetColumnPresets(string usecase, string beamtype);
        void SetColumnPreset(ColumnPresetID id, string xml);
        OperationResult ShowUserGuidance(string userGuidance, int page);
        void LockSlicerControls();
        void UnlockSlicerControls();
    }

    /// <summary>The simulated user interface: what it is sent it keeps, and the user's changes are told.</summary>
    public class XTUIAPI_Connection : IXTUIAPI_Connection
    {
        public event EventHandler<AvailabilityEventArgs> AvailabilityChanged;
        public event EventHandler<ColumnPresetID_EventArgs> ColumnPresetChanged;
        public event EventHandler<PolishingUsecaseParameters_EventArgs> PolishingUsecaseParametersChanged;
        public event EventHandler<PolishingUsecaseState_EventArgs> PolishingUsecaseStateChanged;
        public event EventHandler<SampleSlicingStatus_EventArgs> SampleSlicingStatusChanged;
        public event EventHandler<SlicerCuttingParameters_EventArgs> SlicerCuttingParametersChanged;
        public event EventHandler<Message_EventArgs> MessageArrived;
        public event EventHandler<MessageData_EventArgs> MessageDataArrived;

        public bool Available { get; private set; } = true;
        public List<(string Id, byte[] Data)> Messages { get; } = new List<(string, byte[])>();
        public string State { get; private set; }
        public string[] PossibleStates { get; private set; }
        public SlicerCuttingParameters SlicerCuttingParameters { get; private set; } = new SlicerCuttingParameters();
        public SampleSlicingStatus SampleSlicingStatus { get; private set; } = new SampleSlicingStatus();
        public PolishingUsecaseParameters PolishingUsecaseParameters { get; private set; } = new PolishingUsecaseParameters();
        public Dictionary<string, string> ColumnPresets { get; } = new Dictionary<string, string>();
        public string UserGuidance { get; private set; }
        public bool SlicerControlsLocked { get; private set; }

        public bool IsAvailable() => Available;

        public void SendMessageData(string messageId, byte[] data)
        {
            lock (Messages)
            {
                Messages.Add((messageId, data));
            }
        }

        public void NotifyApplicationStateChange(string state) => State = state;
        public void NotifyAllPossibleApplicationStates(string[] states) => PossibleStates = states;
        public void SetSlicerCuttingParameters(SlicerCuttingParameters parameters) => SlicerCuttingParameters = parameters;
        public SlicerCuttingParameters GetSlicerCuttingParameters() => SlicerCuttingParameters;
        public void SetSampleSlicingStatus(SampleSlicingStatus status) => SampleSlicingStatus = status;
        public SampleSlicingStatus GetSampleSlicingStatus() => SampleSlicingStatus;
        public void SetPolishingUsecaseParameters(PolishingUsecaseParameters parameters) => PolishingUsecaseParameters = parameters;
        public PolishingUsecaseParameters GetPolishingUsecaseParameters() => PolishingUsecaseParameters;
        public string GetColumnPresets(string usecase, string beamtype) => ColumnPresets.TryGetValue(usecase + "/" + beamtype, out var xml) ? xml : "<PresetsGroup />";
        public void SetColumnPreset(ColumnPresetID id, string xml) => ColumnPresets[id.UseCase + "/" + id.BeamType] = xml;

        public OperationResult ShowUserGuidance(string userGuidance, int page)
        {
            UserGuidance = userGuidance;
            return new OperationResult { Result = true };
        }

        public void LockSlicerControls() => SlicerControlsLocked = true;
        public void UnlockSlicerControls() => SlicerControlsLocked = false;

        /// <summary>The user interface comes up or goes down.</summary>
        public void SetAvailable(bool available)
        {
            Available = available;
            AvailabilityChanged?.Invoke(this, new AvailabilityEventArgs(available ? AvailabilityState.Available : AvailabilityState.Unavailable));
        }

        /// <summary>The user changes the slicing status, the cutting parameters, the polishing or sends a message there.</summary>
        public void ChangeSampleSlicingStatus(SampleSlicingStatus status) =>
            SampleSlicingStatusChanged?.Invoke(this, new SampleSlicingStatus_EventArgs { SampleSlicingStatus = SampleSlicingStatus = status });

        public void ChangeSlicerCuttingParameters(SlicerCuttingParameters parameters) =>
            SlicerCuttingParametersChanged?.Invoke(this, new SlicerCuttingParameters_EventArgs { SlicerCuttingParameters = SlicerCuttingParameters = parameters });

        public void ChangePolishingState(TaskState state) =>
            PolishingUsecaseStateChanged?.Invoke(this, new PolishingUsecaseState_EventArgs { PolishingUsecaseState = new PolishingUsecaseState { ExecutionState = state } });

        public void ChangePolishingParameters(PolishingUsecaseParameters parameters) =>
            PolishingUsecaseParametersChanged?.Invoke(this, new PolishingUsecaseParameters_EventArgs { PolishingUsecaseParameters = PolishingUsecaseParameters = parameters });

        public void SendMessage(string command, byte[] data) => MessageDataArrived?.Invoke(this, new MessageData_EventArgs { Command = command, Data = data });
    }
}

namespace pvector_csharp
{
    /// <summary>Named values sent between the applications, as UTF-8 "name=value" lines.</summary>
    public class PVector
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public void SetString(string name, string value) => values[name] = value;

        public string GetString(string name) => values.TryGetValue(name, out var value) ? value : null;

        public byte[] SerializeToByteArray() => Encoding.UTF8.GetBytes(string.Join("\n", values.Select(v => v.Key + "=" + v.Value)));

        public static PVector CreateFromByteArray(byte[] data)
        {
            var vector = new PVector();
            foreach (var line in Encoding.UTF8.GetString(data).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = line.IndexOf('=');
                vector.values[line.Substring(0, separator)] = line.Substring(separator + 1);
            }
            return vector;
        }

        public override string ToString() => string.Join(", ", values.Select(v => v.Key + "=" + v.Value));
    }
}
