/*
 * Drives the preview and record states over PortOperationManager. Enter binds the recorder, resets
 * the counters and activates recording, then returns a disposable that deactivates it again.
 * Preview, RecordFromPreview, Stop and FinishRecord move the state. The input progress
 * subscription updates the clock and counts and makes the transitions driven by incoming data. One
 * lock guards those transitions and RecordFromPreview, and SetState publishes only changes.
 */
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio;

/// <summary>
/// Input for preview and recording through PortOperationManager, from the output's recorder of the
/// record port type (Art-Net by default). While recording, the state is WaitingForData until input
/// arrives, Recording while it flows and RecordReady once it has been silent for over a second.
/// </summary>
public class RecordManager : IRecordManager
{
    private readonly PortOperationManager portOperationManager;
    private readonly IOutputManager outputManager;
    private readonly object lockObject = new();
    /// <summary>
    /// Starts Inactive and is the value that CurrentState exposes.
    /// </summary>
    private readonly SubjectWithValue<RecordStates> stateSubject = new(RecordStates.Inactive, false);
    private readonly Subject<bool> recorderFinishedSubject = new();
    /// <summary>
    /// Time since the received count last changed, used to detect silence.
    /// </summary>
    private readonly Stopwatch lastInput = new();
    private FileOutputOptions fileOutputOption;
    private Guid acnSourceId;
    private string acnSourceName;

    public RecordManager(PortOperationManager portOperationManager, IOutputManager outputManager)
    {
        this.portOperationManager = portOperationManager;
        this.outputManager = outputManager;
        portOperationManager.InputProgress.Subscribe(p =>
        {
            lock (lockObject)
            {
                // New input is marked by a change in the count, not by a non-zero count, so
                // repeated progress with the same count lets the silence timer run.
                var received = p.ReceivedItems != SamplesReceived;
                (RecorderClock, SamplesReceived, SequenceErrors) = p;
                if (received)
                    lastInput.Restart();
                var state = stateSubject.Value;
                if (state == RecordStates.Preview && p.ReceivedItems > 0)
                    SetState(RecordStates.PreviewWithData);
                else if (received && p.ReceivedItems > 0 && state is RecordStates.WaitingForData or RecordStates.RecordReady)
                    SetState(RecordStates.Recording);
                else if (state == RecordStates.Recording && lastInput.ElapsedMilliseconds > 1000)
                    SetState(RecordStates.RecordReady);
            }
        });
    }

    private void SetState(RecordStates state)
    {
        // Suppresses repeated notifications of the same state.
        if (stateSubject.Value != state)
            stateSubject.OnNext(state);
    }

    private IDmxRecorder FindRecorder() =>
        outputManager.GetOutputs(RecordPortType ?? StreamPortTypes.ArtNet).OfType<IDmxRecorder>().FirstOrDefault();

    public IObservableWithValue<RecordStates> CurrentState => stateSubject.AsObservableWithValue();

    public IDisposable Enter(bool isLocal, FileOutputOptions fileOutputOption, Guid acnSourceId, string acnSourceName, Action releaseAction)
    {
        // Kept for RecordFromPreview, which is called later without them.
        this.fileOutputOption = fileOutputOption;
        this.acnSourceId = acnSourceId;
        this.acnSourceName = acnSourceName;
        var recorder = FindRecorder();
        // With no recorder the call is skipped; recording is still activated.
        if (recorder != null)
            portOperationManager.SetDmxRecorder(recorder);
        Reset();
        portOperationManager.SetRecorderActive(true, isLocal);
        IsRecorderActive = true;
        // Undoes Enter in reverse order, then runs releaseAction.
        return Disposable.Create(() =>
        {
            portOperationManager.StopRecord();
            portOperationManager.SetRecorderActive(false, isLocal);
            IsRecorderActive = false;
            SetState(RecordStates.Inactive);
            releaseAction?.Invoke();
        });
    }

    public void Preview(IDictionary<int, int> universeToCosmosMapping)
    {
        portOperationManager.StartPreview(universeToCosmosMapping, MonitorInputTriggerId);
        // The state changes only when the port manager has an output processor to preview into.
        if (portOperationManager.OutputProcessor != null)
            SetState(RecordStates.Preview);
    }

    public void Stop()
    {
        portOperationManager.StopRecord();
        SetState(RecordStates.Stopped);
    }

    public void RecordFromPreview()
    {
        lock (lockObject)
        {
            portOperationManager.RecordFromPreview(fileOutputOption, acnSourceId, acnSourceName);
            // WaitingForData is set only when a data writer exists to record into; the lock keeps
            // the input callback from changing the state in between.
            if (portOperationManager.OutputProcessor?.DataWriter != null)
                SetState(RecordStates.WaitingForData);
        }
    }

    public void Reset()
    {
        portOperationManager.StopRecord();
        (RecorderClock, SamplesReceived, SequenceErrors) = (null, 0, 0);
        RecordedFilename = null;
        RecordedDurationMS = null;
        SetState(RecordStates.Idle);
    }

    public void FinishRecord()
    {
        portOperationManager.FinishRecord(out var filename, out var durationMS);
        RecordedFilename = filename;
        RecordedDurationMS = durationMS;
        // The clock then shows the finished length.
        RecorderClock = durationMS;
        SetState(RecordStates.Stopped);
        // Emits true when a file was produced.
        recorderFinishedSubject.OnNext(filename != null);
    }

    public IDictionary<int, IOutputProcessor.UniverseInfo> CaptureSnapshot() =>
        portOperationManager.OutputProcessor?.GetCurrentUniverseData() ?? new Dictionary<int, IOutputProcessor.UniverseInfo>();

    public IDictionary<int, byte[]> GetSnapshotData() =>
        portOperationManager.OutputProcessor?.GetSnapshotData(CaptureSnapshot()) ?? new Dictionary<int, byte[]>();

    public string RecordedFilename { get; private set; }

    public Milliseconds? RecordedDurationMS { get; private set; }

    public long SamplesReceived { get; private set; }

    public int SequenceErrors { get; private set; }

    /// <summary>
    /// Each read takes a fresh snapshot.
    /// </summary>
    public int UniverseCount => CaptureSnapshot().Count;

    public IReadOnlyDictionary<int, InputUniverseData> ActiveUniverseData =>
        CaptureSnapshot().ToDictionary(x => x.Key, x => new InputUniverseData(x.Value));

    public Milliseconds? RecorderClock { get; private set; }

    public IObservable<(Milliseconds?, long, int)> InputProgress => portOperationManager.InputProgress;

    public IObservable<bool> RecorderFinished => recorderFinishedSubject.AsObservable();

    /// <summary>
    /// True while the engine is playing a cue.
    /// </summary>
    public bool IsPlayerBusy => portOperationManager.OperationStatus.Value.Status == OperationStatuses.Cue;

    public bool IsRecorderAvailable => FindRecorder() != null;

    public bool IsRecorderActive { get; private set; }

    public StreamPortTypes? RecordPortType { get; set; }

    public bool LivePreview
    {
        get => portOperationManager.LivePreview;
        set => portOperationManager.LivePreview = value;
    }

    public int? MonitorInputTriggerId { get; set; }
}
