/*
 * Runs the background loop that pushes player status and background job progress to SignalR web
 * clients, and saves uploaded cue content. Each pass gathers operation, device, schedule, recorder
 * and fixture state into the shared webStatusModel, broadcasts it when Populate reports true or
 * forceWebClientUpdate is set, and updates the front panel LED. Job status updates are copied from
 * backgroundJobs under lockObject and sent after the lock is released. The loop runs until cts is
 * cancelled and sleeps up to 500 ms, waking early on cancellation, a forced update or a fixture
 * control change. File cues are analysed into a temporary index before SaveCueContent is called;
 * video and snapshot cues are copied straight into CueFolder.
 */
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Interfaces;
using JalneTec.RalriTia.Models;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using JalneTec.RalriTia.WebModel;
using Path = System.IO.Path;

namespace JalneTec.RalriTia.Services
{
    public partial class StorageManager : IStorageManager, IAsyncDisposable
    {
        /// <summary>
        /// Loops until cts is cancelled, so it is expected to run as a long-lived background task;
        /// the locals below persist across iterations.
        /// </summary>
        private async Task PlayerStatusSenderCallback()
        {
            // Device status is fetched at most about every 10 seconds and reused in between,
            // keeping the 500 ms loop from querying ioManager on every pass.
            DateTime? lastStatusUpdate = null;
            DeviceStatus? cachedDeviceStatus = null;

            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // The check is strictly greater than 10 seconds, so a status fetched at t=0 is
                    // reused at t=10.0 s and refetched on the first pass after that.
                    if (cachedDeviceStatus == null || !lastStatusUpdate.HasValue || (DateTime.UtcNow - lastStatusUpdate.Value).TotalSeconds > 10)
                    {
                        cachedDeviceStatus = await ioManager.GetDeviceStatus();
                        lastStatusUpdate = DateTime.UtcNow;
                    }

                    var operationStatus = portOperationManager.OperationStatus.Value;

                    var outputDetails = operationStatus.GetOutputDetails(
                        configManager.CurrentHostConfig.DisplayNameInsteadOfCode,
                        out PlayingData playingData);

                    var tempCodes = fixtureManager.GetActiveTempPresetCodes();

                    // Clients receive the model only when Populate returns true or a forced update
                    // was requested; otherwise nothing is sent this pass.
                    if (webStatusModel.Populate(
                            operationStatus,
                            audioManager.Available,
                            portOperationManager.OutputType.Value,
                            ScheduleInfo.Value,
                            recordManager.IsRecorderActive,
                            CurrentRecorderToken,
                            configManager,
                            cachedDeviceStatus,
                            outputDetails,
                            playingData,
                            portOperationManager.GetPlayerPositionMS,
                            tempCodes)
                        || forceWebClientUpdate)
                    {
                        // Send the status to the web clients
                        await hubContext.Clients.All.SendAsync("PlayerStatus", webStatusModel);
                        // Cleared only after a successful send, so a forced request whose send
                        // throws is retried on the next pass.
                        forceWebClientUpdate = false;
                    }

                    // Priority order: an active player shows blue, otherwise active fixture
                    // control shows purple, otherwise green.
                    var ledColor = webStatusModel.PlayerActive ? System.Drawing.Color.Blue :
                        fixtureManager.HasActiveFixtureControl() ? System.Drawing.Color.Purple :
                        System.Drawing.Color.Green;

                    // Only a colour change is written to the hardware, so a steady state causes no
                    // repeated LED calls.
                    if (ledColor != lastFrontPanelLedColor)
                    {
                        ioManager.SetFrontpanelLed(ledColor);
                        lastFrontPanelLedColor = ledColor;
                    }

                    // Payloads are collected under the lock and sent afterwards, because C# does
                    // not allow await inside a lock block.
                    var jobs = new List<(string? ConnId, JobStatusModel Payload)>();
                    lock (lockObject)
                    {
                        foreach (var job in backgroundJobs)
                        {
                            // Each job is reported at most once every 2000 ms; a job with no
                            // LastNotify is reported on the first pass that sees it.
                            if (job.LastNotify == null || job.LastNotify.ElapsedMilliseconds >= 2000)
                            {
                                jobs.Add((job.SignalConnectionId, new JobStatusModel
                                {
                                    JobId = job.JobId,
                                    JobType = job.Type.ToString(),
                                    JobStatus = job.Status.ToString(),
                                    Result = job.Result
                                }));
                                // The stopwatch is created on the first report, and Restart then
                                // starts the next 2000 ms window from now.
                                job.LastNotify ??= System.Diagnostics.Stopwatch.StartNew();
                                job.LastNotify.Restart();
                            }
                        }
                    }
                    foreach (var (connId, payload) in jobs)
                    {
                        // Jobs without a SignalR connection id are broadcast to every client;
                        // others go only to their own connection.
                        if (string.IsNullOrEmpty(connId))
                            await hubContext.Clients.All.SendAsync("JobStatus", payload);
                        else
                            await hubContext.Clients.Client(connId).SendAsync("JobStatus", payload);
                    }

                    // Wait until next loop. We can force update if something happens
                    // or the cancellation token is triggered
                    WaitHandle.WaitAny([cts.Token.WaitHandle, playerStatusForcedUpdate, fixtureManager.FixtureControlChangedHandle], 500);
                }
                catch (Exception ex)
                {
                    // The exception is logged and the while loop goes straight to its next
                    // iteration.
                    log.LogError(ex, "Error in PlayerStatusSenderCallback: {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Captures (File cues) are analysed and indexed before saving; video and snapshot cues are
        /// copied as they are.
        /// </summary>
        private async Task SaveCueContentAfterAnalysis(string tempFilename, Cue cue, bool checkContentHash)
        {
            log.LogDebug("Saving cue content from file {File}", tempFilename);

            // Create an index file with all needed info. Needed when sending the cue to the client
            if (cue.CueType == CueTypes.File)
            {
                var file = FileFormatProber.ProbeAndOpenFile(tempFilename);
                if (file == null)
                {
                    // A capture that no prober recognises is rejected before any analysis or index
                    // file is created.
                    throw new ArgumentException("Unknown file format");
                }

                // Do the analysis
                Analyzer analyzer = new(loggerFactory);

                // The index file is placed in the system temp folder under the same file name as
                // the uploaded temp file.
                var indexFilename = Path.Combine(Path.GetTempPath(), Path.GetFileName(tempFilename));

                IndexBuilder indexBuilder = new(indexFilename);

                using (var reader = new InputReader(
                    loggerFactory.CreateLogger<InputReader>(),
                    file))
                {
                    reader.Rewind(true);

                    try
                    {
                        // The analyzer passes each frame it reads to indexBuilder.WriteFrame,
                        // building the index as the analysis proceeds.
                        await analyzer.Analyze(reader, indexBuilder.WriteFrame);
                    }
                    catch
                    {
                        // On any analysis failure, the partial index is closed and deleted before
                        // the exception is rethrown to the caller.
                        indexBuilder.Close();
                        File.Delete(indexBuilder.IndexFilename);
                        throw;
                    }

                    // The index is closed before SaveCueContent runs, so that call receives a
                    // completed index file.
                    indexBuilder.Close();

                    log.LogTrace("Cue has {MisalignedTimestamps} misaligned timestamps", analyzer.MisalignedTimestamps);
                }

                await SaveCueContent(cue, tempFilename, analyzer, indexBuilder.IndexFilename, checkContentHash);
            }
            else if (cue.CueType is CueTypes.Video or CueTypes.Snapshot)
            {
                // Any cue type other than File, Video or Snapshot falls through both branches, and
                // nothing is saved.
                var dest = Path.Combine(CueFolder, Cue.GetCueFileName(cue.CueId, cue.CueType));
                // An existing cue file with the same name is overwritten.
                File.Copy(tempFilename, dest, true);
                log.LogInformation("Saved cue {CueId} to file {Filename} with {Bytes:N0} bytes, code {PlayerCode}",
                    cue.CueId, dest, cue.Bytes, cue.Code);
            }
        }
    }
}
