/*
 * Routes 512-byte DMX frames, keyed by an optional zone id and a cosmos id, to registered output
 * devices, and folds the devices' send statistics into a network health signal. Devices are
 * registered with SetOutput under increasing instance ids, and AddMapping links a (zone, cosmos
 * id) key to a device found by FindOutputMatch, rejecting duplicate output keys. SendDmx,
 * SendBlackout and SendLast all funnel into InternalSendDmx, which fans the frame out to each
 * mapped device and caches the last frame per key. That cache lets OptimizeSend skip unchanged
 * frames and lets SendLast repeat them, while SendSync sends sync packets per device and
 * destination. LogStatistics is meant to be called periodically to merge per-device histograms
 * into per-port-type totals, a rolling traffic-light window and the NetworkHealth observable; the
 * remaining members forward settings, triggers, scans and RDM requests to devices implementing the
 * matching interface.
 */
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using HdrHistogram;
using HdrHistogram.Iteration;
using Microsoft.Extensions.Logging;
using JalneTec.WelvaLio.Contract;
using JalneTec.WelvaLio.Contract.Rdm;
using JalneTec.WelvaLio.StreamIO;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace JalneTec.WelvaLio
{
    public class OutputManager : IOutputManager, ISchedulerOutputManager
    {
        /// <summary>
        /// Serves three roles: the number of traffic-light samples kept per port type in
        /// LogStatistics, the dropped or full-queue count above which a device is flagged red, and
        /// an argument passed to VirtualStream.AddOutput. With one LogStatistics call per second,
        /// ten samples cover about ten seconds, matching the "10 sec stat" text in the total log
        /// line.
        /// </summary>
        private const int NetworkHealthWindowSize = 10; // Window size for network health statistics based on seconds
        private readonly ILogger log;
        /// <summary>
        /// Taken only by LogStatistics, so the plain Dictionary and Queue statistics fields below
        /// are updated by one caller at a time.
        /// </summary>
        private readonly System.Threading.Lock lockObject = new();
        /// <summary>
        /// Last instance id handed out; SetOutput pre-increments it, so the first device gets 1 and
        /// 0 never names a device, which GetOutputStatus relies on.
        /// </summary>
        private int outputInstanceId;
        /// <summary>
        /// Mappings per (zone, cosmos id) key; a null zone id is its own key. The bag itself
        /// accepts duplicates, so uniqueness is enforced through usedOutputKeys in AddMapping.
        /// </summary>
        private readonly ConcurrentDictionary<(int? zoneId, int cosmosId), ConcurrentBag<StreamPortOutput>> outputMapPerCosmosId = new();
        /// <summary>
        /// Registered devices keyed by the instance id assigned in SetOutput; mappings store that
        /// id and resolve it here at send time.
        /// </summary>
        private readonly ConcurrentDictionary<int, IDmxCommunication> outputs = new();

        /// <summary>
        /// Last non-sync frame sent per key, created lazily by UpdateOutputData and read by
        /// SkipSending, SendBlackout, SendLast and GetOutputData.
        /// </summary>
        private readonly ConcurrentDictionary<(int? zoneId, int cosmosId), OutputData> outputDataPerCosmosId = new();
        /// <summary>
        /// Used as a concurrent set: InternalSendDmx adds the sync address of every mapping that
        /// carried a non-sync frame, and SendSync under OptimizeSend sends only to addresses
        /// present and then removes them.
        /// </summary>
        private readonly ConcurrentDictionary<int, bool> syncAddressesNeedSync = new();
        private readonly MemoryPool<byte> memoryPool = MemoryPool<byte>.Shared;
        /// <summary>
        /// All-zero frame used for blackouts and for the demo blackout period.
        /// </summary>
        private readonly byte[] emptyUniverse = new byte[512];

        /// <summary>
        /// Kept so devices registered later through SetOutput receive the current list.
        /// </summary>
        private readonly List<int> recordInputUniverseIds = new();
        private byte sendPriority = 0;
        private bool isInDemoBlackoutPeriod;

        /// <summary>
        /// These per-port-type histograms accumulate across LogStatistics calls and feed the
        /// "Final" dumps; SetOutput drops the send and age entries for the port type of a newly
        /// registered device, restarting them.
        /// </summary>
        private readonly Dictionary<StreamPortTypes, LongHistogram> sendStatistics = new();
        private readonly Dictionary<StreamPortTypes, LongHistogram> ageStatistics = new();
        private readonly Dictionary<StreamPortTypes, PacketStatistics> packetsStatistics = new();
        private readonly PacketStatistics totalPacketsStatistics = new();

        /// <summary>
        /// Starts with a null value until LogStatistics publishes its first composite health.
        /// </summary>
        private readonly ISubjectWithValue<NetworkHealth> networkHealthSubject = new SubjectWithValue<NetworkHealth>(null);
        /// <summary>
        /// The queue and count dictionary per port type are kept in step: each enqueued light
        /// increments its count and each dequeued light decrements it, so the counts always
        /// describe the last NetworkHealthWindowSize samples.
        /// </summary>
        private readonly Dictionary<StreamPortTypes, Queue<TrafficLights>> networkHealthQueue = new();
        private readonly Dictionary<StreamPortTypes, Dictionary<TrafficLights, int>> networkHealthCounts = new();

        /// <summary>
        /// Time since construction, which drives the demo blackout schedule in InternalSendDmx.
        /// </summary>
        private readonly Stopwatch runtime = Stopwatch.StartNew();
        /// <summary>
        /// A period of zero or less disables the periodic debug summaries in LogStatistics, which
        /// then report only when called with final set.
        /// </summary>
        public OutputManager(ILogger<OutputManager> logger, int reportSendStatisticsPeriodMS = 1000)
        {
            log = logger;
            this.reportSendStatisticsPeriodMS = Milliseconds.FromMS(reportSendStatisticsPeriodMS);
        }

        public IObservableWithValue<NetworkHealth> NetworkHealth =>
            networkHealthSubject.AsObservableWithValue();


        /// <summary>
        /// Maps each device-produced output key to the output id that claimed it; AddMapping
        /// rejects a second claim and GetOutputStatus searches the values.
        /// </summary>
        private readonly ConcurrentDictionary<string, int?> usedOutputKeys = new();
        /// <summary>
        /// Result of the most recent AddMapping per output id.
        /// </summary>
        private readonly Dictionary<int, OutputStatuses> outputStatuses = new();

        /// <summary>
        /// Removes mappings, claimed keys and statuses but keeps devices, cached frames and pending
        /// sync addresses, so a fresh series of AddMapping calls can rebuild the routing;
        /// SetupVirtualOutputs must be run again afterwards to rebuild virtual stream callbacks.
        /// </summary>
        public void ClearMapping()
        {
            outputMapPerCosmosId.Clear();
            usedOutputKeys.Clear();
            outputStatuses.Clear();
        }

        /// <summary>
        /// Read by the virtual output callbacks on every send rather than captured at setup, so it
        /// can be set or replaced after SetupVirtualOutputs; while null those callbacks report
        /// failure.
        /// </summary>
        public IMqttSender? MqttSender { private get; set; }

        /// <summary>
        /// When true, InternalSendDmx replaces frame data with zeros during the last minute of
        /// every sixteen minutes of runtime.
        /// </summary>
        public bool DemoLicense { get; set; }

        /// <summary>
        /// Returns true only when a device of the type exists, the device produces a key for the
        /// mapping and no earlier mapping claimed that key. Rejections record Skipped (no device or
        /// no key) or Conflict (key taken) for the output id when one is given; without an output
        /// id nothing is recorded.
        /// </summary>
        public bool AddMapping(int cosmosId, StreamPortTypes outputType, string? portId, string? deviceId, IPAddress? destination,
            int universeId, int subPort, OutputProtocols? outputProtocol, int channelOffset, string? destinationAddress,
            int? outputId = null, int? zoneId = null, bool sendSync = false)
        {
            log.LogInformation("Added output mapping for cosmos id {CosmosId} with type {OutputType} mapped to universe id {UniverseId}/{SubPort} dest: {Destination}", cosmosId, outputType, universeId, subPort, destination);
            // Runs after the log line, so an id below 1 is still logged before the exception.
            ArgumentOutOfRangeException.ThrowIfLessThan(cosmosId, 1, nameof(cosmosId));

            // The bag for the key is created before the checks below, so the key exists even if
            // this mapping is then rejected.
            if (!outputMapPerCosmosId.TryGetValue((zoneId, cosmosId), out var outputMap))
            {
                outputMap = [];
                outputMapPerCosmosId.TryAdd((zoneId, cosmosId), outputMap);
            }

            // Falls back from port id to device id to any device of the type, so a mapping can
            // bind to a device other than the one named.
            var match = FindOutputMatch(outputType, portId, deviceId);

            if (match.outputInstanceId == null || match.output == null)
            {
                log.LogInformation("Output type {OutputType} on port {PortId} and device {DeviceId} is not matching any output", outputType, portId, deviceId);
                if (outputId != null)
                {
                    outputStatuses[outputId.Value] = OutputStatuses.Skipped;
                }

                return false;
            }

            var outputKey = new StreamPortOutput
            {
                OutputId = outputId,
                OutputType = outputType,
                Destination = destination,
                UniverseId = universeId,
                SubPort = subPort,
                PortId = portId,
                DeviceId = deviceId,
                OutputProtocol = outputProtocol,
                ChannelOffset = channelOffset,
                DestinationAddress = destinationAddress,
                OutputInstanceId = match.outputInstanceId.Value,
                SendSync = sendSync
            };

            // The device decides what identifies this mapping; a null key means the device cannot
            // serve it.
            var outputKeyString = match.output.GetOutputKey(outputKey);

            if (outputKeyString == null)
            {
                log.LogWarning("Output {OutputType} on {DeviceId}:{PortId} and universe/port {UniverseId}/{SubPort} @ {Destination} has an invalid/unavailable configuration", outputType, deviceId, portId, universeId, subPort, destination);
                if (outputId != null)
                {
                    outputStatuses[outputId.Value] = OutputStatuses.Skipped;
                }

                return false;
            }

            if (usedOutputKeys.ContainsKey(outputKeyString))
            {
                log.LogWarning("Output {OutputType} on {DeviceId}:{PortId} and universe/port {UniverseId}/{SubPort} @ {Destination} has already been mapped. Key={OutputKey}", outputType, deviceId, portId, universeId, subPort, destination, outputKeyString);
                if (outputId != null)
                {
                    outputStatuses[outputId.Value] = OutputStatuses.Conflict;
                }

                return false;
            }

            // Claim the key before adding the mapping so a repeated call with the same destination
            // hits the Conflict branch.
            usedOutputKeys.TryAdd(outputKeyString, outputId);

            outputMap.Add(outputKey);

            if (outputId != null)
            {
                outputStatuses[outputId.Value] = OutputStatuses.Ok;
            }

            return true;
        }

        /// <summary>
        /// Iterates a snapshot so entries can be removed during the loop. Mappings pointing at a
        /// removed id stay in place and are skipped in InternalSendDmx because their id no longer
        /// resolves.
        /// </summary>
        private void DisposeNonOperationalOutputs()
        {
            foreach (var output in outputs.ToList())
            {
                if (!output.Value.Operational)
                {
                    log.LogWarning("Output {OutputName} is not operational", output.Value.Name);
                    output.Value.Dispose();
                    outputs.TryRemove(output.Key, out _);
                }
            }
        }

        /// <summary>
        /// Reading this property has a side effect: when any device is not operational, all such
        /// devices are disposed and unregistered before false is returned.
        /// </summary>
        public bool AllOutputsOperational
        {
            get
            {
                if (outputs.Any(x => !x.Value.Operational))
                {
                    DisposeNonOperationalOutputs();
                    return false;
                }

                return true;
            }
        }

        public bool AnyOutputReceivingSignal => outputs.Values.OfType<IHasPassthru>().Any(x => x.ReceivingSignal);

        /// <summary>
        /// True as soon as any key exists, including a key left with an empty bag by a rejected
        /// AddMapping.
        /// </summary>
        public bool HasAnyOutput => !outputMapPerCosmosId.IsEmpty;

        /// <summary>
        /// The setter pushes the value to devices registered at that moment.
        /// </summary>
        public byte SendPriority
        {
            get => sendPriority;
            set
            {
                sendPriority = value;
                foreach (var output in outputs.Values)
                {
                    output.DefaultSendPriority = value;
                }
            }
        }

        /// <summary>
        /// Enables SkipSending for unchanged frames and limits SendSync to sync addresses that
        /// carried data since the last sync.
        /// </summary>
        public bool OptimizeSend { get; set; } = false;

        /// <summary>
        /// Stored so SetOutput can apply the current value to devices registered later.
        /// </summary>
        private SerialPassthruFunctions serialPassthruFunction = SerialPassthruFunctions.Disabled;
        public SerialPassthruFunctions SerialPassthruFunction
        {
            get => serialPassthruFunction;
            set
            {
                serialPassthruFunction = value;
                foreach (var passthru in outputs.Values.OfType<IHasPassthru>())
                {
                    passthru.SerialPassthruFunction = value;
                }
            }
        }

        /// <summary>
        /// Returns true only when OptimizeSend is on, a frame is cached for the key, the cache is
        /// at most one second old and the overlapping bytes match. Only the shorter of the two
        /// lengths is compared, so an empty frame matches any cache. Because a skipped frame does
        /// not restart the cache age, identical frames every 25 ms are sent once, skipped for about
        /// a second, then sent again, giving roughly one refresh per second.
        /// </summary>
        private bool SkipSending(int? zoneId, int cosmosId, ReadOnlyMemory<byte> data)
        {
            if (!OptimizeSend)
            {
                return false;
            }

            if (!outputDataPerCosmosId.TryGetValue((zoneId, cosmosId), out var outputData) || outputData == null)
            {
                return false;
            }

            if (outputData.AgeMS > 1000) // 1 second
            {
                return false;
            }

            for (int i = 0; i < Math.Min(data.Length, outputData.SendData.Memory.Length); i++)
            {
                if (data.Span[i] != outputData.SendData.Memory.Span[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rents a buffer of at least 512 bytes from the shared pool on first use for the key;
        /// later calls reuse it. Restarting the stopwatch here is what SkipSending measures age
        /// from.
        /// </summary>
        private OutputData UpdateOutputData(int? zoneId, int cosmosId, byte? priority)
        {
            if (!outputDataPerCosmosId.TryGetValue((zoneId, cosmosId), out var outputData))
            {
                outputData = new OutputData(memoryPool.Rent(512));
                outputDataPerCosmosId.TryAdd((zoneId, cosmosId), outputData);
            }

            outputData.LastSent.Restart();
            outputData.LastPriority = priority;
        
            return outputData;
        }

        /// <summary>
        /// Each dispose is guarded so one failing device does not stop the rest. Mappings are kept,
        /// but their instance ids no longer resolve and new devices get fresh ids from the counter,
        /// so mappings have to be added again.
        /// </summary>
        public void DisposeAllOutputs()
        {
            foreach (var output in outputs.Values)
            {
                try
                {
                    output.Dispose();
                }
                catch (Exception ex)
                { 
                    log.LogWarning(ex, "Exception during dispose of output: {Message}", ex.Message);
                }
            }

            outputs.Clear();

            // Returns the cached frame buffers to the pool; the next send for a key rents a new
            // one.
            foreach (var data in outputDataPerCosmosId)
            {
                data.Value.Dispose();
            }

            outputDataPerCosmosId.Clear();
        }

        /// <summary>
        /// Progress clock value of the last total summary; null until the first device with samples
        /// is seen in LogStatistics, and shared by the per-device and total summaries as their
        /// reference time.
        /// </summary>
        private Milliseconds? lastTotalCapturedStatistics = null;
        private Milliseconds reportSendStatisticsPeriodMS;

        /// <summary>
        /// For each device with packets, merges its histograms into the per-port-type totals,
        /// classifies its 95th percentiles into a traffic light, updates that port type's rolling
        /// window and adds to a fresh NetworkHealth. The composite light is the worst seen: green
        /// is set only while still None, yellow replaces None or green, and red replaces anything,
        /// so green plus yellow devices give yellow. Debug summaries are emitted once the progress
        /// clock has advanced by the report period since the last total summary.
        /// </summary>
        public void LogStatistics(Milliseconds progressClockMS, bool final, bool reset = true)
        {
            using (lockObject.EnterScope())
            {
                var health = new NetworkHealth();

                foreach (var dmxCommunication in outputs.Values)
                {
                    // The reset argument is passed through to the device; whether its counters
                    // restart depends on it.
                    var stats = dmxCommunication.GetOutputStatistics(reset);
                    // Devices that sent nothing since the last call contribute neither to the
                    // health nor to any log line.
                    if (stats != null && stats.TotalPackets != 0)
                    {
                        TrafficLights currentLight = TrafficLights.None;

                        // Statistics can be null and zero length if we never sent frames, accumulate statistics only if we have positive values
                        if (stats.SendStats is {TotalCount: > 0} && stats.AgeStats is {TotalCount: > 0})
                        {
                            if (!sendStatistics.TryGetValue(dmxCommunication.PortType, out var sendHistogram))
                            {
                                // One-minute highest trackable value in timestamp units with three
                                // significant digits; samples above that range cannot be recorded.
                                sendHistogram = new LongHistogram(TimeStamp.Minutes(1), 3);
                                sendStatistics[dmxCommunication.PortType] = sendHistogram;
                            }

                            sendHistogram.Add(stats.SendStats);

                            if (!ageStatistics.TryGetValue(dmxCommunication.PortType, out var ageHistogram))
                            {
                                ageHistogram = new LongHistogram(TimeStamp.Minutes(1), 3);
                                ageStatistics[dmxCommunication.PortType] = ageHistogram;
                            }

                            ageHistogram.Add(stats.AgeStats);

                            if (!packetsStatistics.TryGetValue(dmxCommunication.PortType, out var sentStatistics))
                            {
                                sentStatistics = new PacketStatistics();
                                packetsStatistics.Add(dmxCommunication.PortType, sentStatistics);
                            }

                            sentStatistics.TotalSent += stats.TotalPackets;

                            totalPacketsStatistics.TotalSent += stats.TotalPackets;

                            health.UniverseCount += stats.UniverseCount;

                            // Histogram values are Stopwatch ticks; with a frequency of 10,000,000
                            // per second, a 95th percentile of 5,000 ticks becomes 0.5 ms.
                            var sendPct95ms = stats.SendStats.GetValueAtPercentile(95.0) / (double)Stopwatch.Frequency * 1000;
                            var agePct95ms = stats.AgeStats.GetValueAtPercentile(95.0) / (double)Stopwatch.Frequency * 1000;

                            long totalSent = 0;
                            // Sums value times count over all recorded values to get total send
                            // time in ticks; for example 100 sends at 2,000 ticks each give
                            // 200,000 ticks, which is 20 ms at 10,000,000 ticks per second.
                            foreach (var v in stats.SendStats.AllValues())
                            {
                                totalSent += v.ValueIteratedTo * v.CountAtValueIteratedTo;
                            }

                            var totalSentTimeMS = (double)totalSent / Stopwatch.Frequency * 1000;

                            health.TotalSendTimeMS += totalSentTimeMS;

                            // Thresholds: green below 1 ms send and 15 ms age, yellow below 2 ms
                            // send and 100 ms age, red otherwise; 1.5 ms send with 20 ms age is
                            // yellow.
                            if (sendPct95ms < 1 && agePct95ms < 15)
                            {
                                currentLight = TrafficLights.Green;
                                if (health.TrafficLight == TrafficLights.None)
                                {
                                    health.TrafficLight = TrafficLights.Green;
                                }
                            } 
                            else if (sendPct95ms < 2 && agePct95ms < 100)
                            {
                                currentLight = TrafficLights.Yellow;
                                if (health.TrafficLight != TrafficLights.Red)
                                {
                                    health.TrafficLight = TrafficLights.Yellow;
                                }
                            }
                            else
                            {
                                currentLight = TrafficLights.Red;
                                health.TrafficLight = TrafficLights.Red;
                            }

                            if (!networkHealthQueue.TryGetValue(dmxCommunication.PortType, out var queue))
                            {
                                queue = new Queue<TrafficLights>();
                                networkHealthQueue.Add(dmxCommunication.PortType, queue);
                            }
                            queue.Enqueue(currentLight);

                            if (!networkHealthCounts.TryGetValue(dmxCommunication.PortType, out var countDict))
                            {
                                countDict = new Dictionary<TrafficLights, int>();
                                networkHealthCounts.Add(dmxCommunication.PortType, countDict);
                            }
                            countDict.TryGetValue(currentLight, out var currentCount);
                            countDict[currentLight] = currentCount + 1;

                            // Trims the window to the newest NetworkHealthWindowSize samples; on
                            // the eleventh call the first sample is removed and its count
                            // decremented.
                            while (queue.Count > NetworkHealthWindowSize)
                            {
                                var removedLight = queue.Dequeue();
                                countDict[removedLight]--;
                            }

                
                            health.Update(countDict, sendPct95ms, agePct95ms, stats.ActiveDuration.TotalSeconds);
                            

                            // The first call with samples only sets the reference time, so the
                            // first summary comes one report period later.
                            if (!lastTotalCapturedStatistics.HasValue)
                            {
                                lastTotalCapturedStatistics = progressClockMS;
                            }

                            // The reference time is not advanced here; it moves only in the total
                            // summary below, so every device's line in one call measures the same
                            // interval.
                            if (reportSendStatisticsPeriodMS > Milliseconds.Zero || final)
                            {
                                var delta = lastTotalCapturedStatistics is {} lastTotalCaptured ? progressClockMS - lastTotalCaptured : (Milliseconds?)null;
                                if (delta >= reportSendStatisticsPeriodMS)
                                {
                                    var timeDelta = progressClockMS - lastTotalCapturedStatistics!.Value;
                                    if (timeDelta > Milliseconds.Zero)
                                    {
                                        // Packets since the previous report for this port type,
                                        // followed by a snapshot for the next interval.
                                        var totalSentAtTime = sentStatistics.TotalSent - sentStatistics.LastTotalSent;
                                        sentStatistics.ResetLast();

                                        // 4,000 packets over a 2,000 ms interval give 2,000
                                        // packets per second.
                                        var pktPerSec = Math.Round(totalSentAtTime / (timeDelta.InternalValue / 1000), 1);

                                        log.LogDebug(
                                            "{OutputType} 95th Send:{SendPct95:F3}ms  Age:{AgePct95:F1}ms = {NetworkHealth}  T:{SentPackets:N0} ({PktsPerSec:N1}p/s)  SendTime:{SendTime:N1}ms  Univ:{Universes}",
                                            dmxCommunication.PortType, sendPct95ms, agePct95ms, currentLight,
                                            totalSentAtTime, pktPerSec, Math.Round(totalSentTimeMS, 2), stats.UniverseCount);
                                    }
                                }
                            }
                        }

                        // Runs after the window and composite health were updated, so this red
                        // only affects the percentile dumps below, not the published health.
                        if (stats.DroppedPackets > NetworkHealthWindowSize || stats.FullQueue > NetworkHealthWindowSize)
                        {
                            currentLight = TrafficLights.Red;
                        }

                        if (stats.DroppedPackets > 0 || stats.FullQueue > 0 || final)
                        {
                            log.LogDebug("{OutputType}: Dropped:{DroppedPackets}   QueueLen:{QueueLen}   FullQueue:{FullQueue}   UniCount:{UniverseCount}   TotPkt:{TotalPackets:N0}", dmxCommunication.PortType, stats.DroppedPackets, stats.QueueLength, stats.FullQueue, stats.UniverseCount, stats.TotalPackets);
                        }

                        // Dumps this call's histograms at trace level whenever a device ends up
                        // red during normal running.
                        if (currentLight == TrafficLights.Red && !final)
                        {
                            if (stats.SendStats != null && stats.SendStats.TotalCount > 0)
                            {
                                LogPercentileStatistics(dmxCommunication.PortType, "Send", stats.SendStats);
                            }

                            if (stats.AgeStats != null && stats.AgeStats.TotalCount > 0)
                            {
                                LogPercentileStatistics(dmxCommunication.PortType, "Age", stats.AgeStats);
                            }
                        }

                        // On the final call, dumps the cumulative per-port-type histograms
                        // instead.
                        if (final)
                        {
                            if (sendStatistics.TryGetValue(dmxCommunication.PortType, out var finalSendStats))
                            {
                                LogPercentileStatistics(dmxCommunication.PortType, "Final Send", finalSendStats);
                            }

                            if (ageStatistics.TryGetValue(dmxCommunication.PortType, out var finalAgeStats))
                            {
                                LogPercentileStatistics(dmxCommunication.PortType, "Final Age", finalAgeStats);
                            }
                        }
                    }
                }

                // Publish and report this metric only if it contains data
                if (health.TrafficLightTotal > 0)
                {
                    // A new NetworkHealth is built on every call, so subscribers receive a
                    // separate object each time.
                    networkHealthSubject.OnNext(health);  // publish composite view for anything that wants it

                    if (reportSendStatisticsPeriodMS > Milliseconds.Zero || final)
                    {
                        // Subtracting from a null reference time yields null, so no summary is
                        // written before a reference exists.
                        if (progressClockMS - lastTotalCapturedStatistics is {} delta && delta >= reportSendStatisticsPeriodMS)
                        {
                            var timeDelta = progressClockMS - lastTotalCapturedStatistics ?? Milliseconds.Zero;

                            if (timeDelta > Milliseconds.Zero)
                            {
                                var totalSentAtTime = totalPacketsStatistics.TotalSent - totalPacketsStatistics.LastTotalSent;
                                totalPacketsStatistics.ResetLast();

                                var pktPerSec = Math.Round(totalSentAtTime / (timeDelta.InternalValue / 1000), 1);
                                // Total send time over elapsed time, shown as a percentage: 50 ms
                                // of sending in a 1,000 ms interval gives 0.05, printed as 5.0%.
                                var tsTimePct = Math.Round(health.TotalSendTimeMS / timeDelta.InternalValue, 2);

                                log.LogDebug(
                                    "Total: 95th Send:{TotalSendPct95:F3}ms  Age:{TotalAgePct95:F1}ms  10 sec stat: R:{TrafficLightRed10:P0}  Y:{TrafficLightYellow10:P0}  G:{TrafficLightGreen10:P0}  Tpkt:{TotalSentPackets:N0} ({TotalPktsPerSec:N1}p/s)  Univ:{UniCount}  TotSndTime:{TotalSendTimePct:P1}  Dur:{ActiveDuration:N0}s",
                                    health.SendDuration95pctMS, health.QueueAge95pctMS, health.TrafficLightRed,
                                    health.TrafficLightYellow, health.TrafficLightGreen, totalSentAtTime,
                                    pktPerSec, health.UniverseCount, tsTimePct, health.ActiveDurationS);
                            }

                            // Advances the shared reference time whenever the period has elapsed,
                            // even if the interval was zero and nothing was logged.
                            lastTotalCapturedStatistics = progressClockMS;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the full percentile distribution scaled from timestamp ticks to milliseconds,
        /// then logs it at trace level with its 95th percentile; callers pass only fixed titles,
        /// which become part of the message template.
        /// </summary>
        private void LogPercentileStatistics(StreamPortTypes portType, string title, HistogramBase histogram)
        {
            using (var sw = new StringWriter())
            {
                histogram.OutputPercentileDistribution(sw, 1, OutputScalingFactor.TimeStampToMilliseconds,
                    false);

                if (histogram.TotalCount > 0)
                {
                    var sendPct95ms = histogram.GetValueAtPercentile(95.0) / (double)Stopwatch.Frequency * 1000;

                    log.LogTrace(title + " statistics for {OutputType}   95pct: {Pct95DurationMS:F3} ms:\n{Statistics}",
                        portType, sendPct95ms, sw.ToString());
                }
            }
        }

        /// <summary>
        /// Cached last frame for one (zone, cosmos id) key: the pooled buffer, the time since it
        /// was last written and the priority it was sent with, which SendBlackout and SendLast
        /// reuse.
        /// </summary>
        public class OutputData : IDisposable
        {
            public Stopwatch LastSent;
            public IMemoryOwner<byte> SendData;

            public byte? LastPriority;

            public OutputData(IMemoryOwner<byte> sendData)
            {
                LastSent = Stopwatch.StartNew();
                SendData = sendData;
            }

            public double AgeMS => LastSent.Elapsed.TotalMilliseconds;

            public void Dispose()
            {
                SendData.Dispose();
            }
        }

        /// <summary>
        /// TotalSent only grows; LastTotalSent is its value at the last report, so their difference
        /// is the count for the current interval, for example 12,000 minus 10,000 gives 2,000.
        /// </summary>
        public class PacketStatistics
        {
            public long TotalSent { get; set; }
            public long LastTotalSent { get; private set; }

            internal void ResetLast()
            {
                LastTotalSent = TotalSent;
            }
        }

        /// <summary>
        /// Returns NotMapped for an unknown key and Skipped when SkipSending matches; otherwise
        /// sends to each mapping whose instance id still resolves and passes the predicate, and
        /// returns Ok even when no device received anything. Sync frames and frames carrying
        /// Terminate bypass the skip check. Devices are awaited one after another, so a slow device
        /// delays the rest.
        /// </summary>
        private async Task<SendResultTypes> InternalSendDmx(Milliseconds timestampMS, int cosmosId, ReadOnlyMemory<byte> data,
            byte? priority, OutputFrameTypes outputFrameType, Func<StreamPortTypes, int, bool>? predicate,
            DmxDebugData? debugData, int? zoneId)
        {
            if (!outputMapPerCosmosId.TryGetValue((zoneId, cosmosId), out var mappings))
            {
                return SendResultTypes.NotMapped;
            }

            if (outputFrameType != OutputFrameTypes.Sync && !outputFrameType.HasFlag(OutputFrameTypes.Terminate) &&
                SkipSending(zoneId, cosmosId, data))
            {
                return SendResultTypes.Skipped;
            }

            foreach (var output in mappings)
            {
                if (outputs.TryGetValue(output.OutputInstanceId, out var dmxCommunication))
                {
                    if (predicate != null)
                    {
                        if (!predicate(dmxCommunication.PortType, output.UniverseId))
                        {
                            continue;
                        }
                    }

                    // Devices that report a sub-port count are addressed by the mapping's SubPort;
                    // others receive the UniverseId in that argument.
                    var subPort = dmxCommunication.SubPortCount != null ? output.SubPort : output.UniverseId;

                    ReadOnlyMemory<byte> sendData = data;

                    // Whole minutes of runtime modulo 16: at 31.5 minutes, 31 % 16 is 15 and zeros
                    // are sent; at 32 minutes, 32 % 16 is 0 and normal data resumes.
                    if (DemoLicense && (int)runtime.Elapsed.TotalMinutes % 16 == 15)
                    {
                        if (!isInDemoBlackoutPeriod)
                        {
                            log.LogDebug("Entering demo license blackout period");
                            isInDemoBlackoutPeriod = true;
                        }

                        sendData = emptyUniverse;
                    }
                    else
                    {
                        if (isInDemoBlackoutPeriod)
                        {
                            log.LogDebug("Exiting demo license blackout period");
                            isInDemoBlackoutPeriod = false;
                        }
                    }

                    // Marks the address as needing a sync before the frame is sent, so a SendSync
                    // that follows includes it under OptimizeSend.
                    if (outputFrameType != OutputFrameTypes.Sync)
                    {
                        syncAddressesNeedSync.TryAdd(output.SyncAddress, false);
                    }

                    await dmxCommunication.SendDmx(timestampMS, output.Destination!, subPort, sendData, outputFrameType,
                        debugData, priority, output.SyncAddress, output.OutputProtocol);
                }
            }

            // Caches the caller's data, not the demo zeros, so SendLast later repeats the real
            // frame. Runs even when no mapping resolved a device. The frame must fit the rented
            // buffer of at least 512 bytes, because CopyTo throws when the destination is shorter.
            if (outputFrameType != OutputFrameTypes.Sync)
            {
                var outputData = UpdateOutputData(zoneId, cosmosId, priority);

                data.CopyTo(outputData.SendData.Memory);
            }

            return SendResultTypes.Ok;
        }

        /// <summary>
        /// Sends a plain data frame, which is subject to the OptimizeSend skip.
        /// </summary>
        public Task<SendResultTypes> SendDmx(Milliseconds timestampMS, int cosmosId, ReadOnlyMemory<byte> data, byte? priority = null,
            Func<StreamPortTypes, int, bool>? predicate = null, DmxDebugData? debugData = null, int? zoneId = null)
        {
            return InternalSendDmx(timestampMS, cosmosId, data, priority, OutputFrameTypes.Data, predicate, debugData, zoneId);
        }

        /// <summary>
        /// Sends zeros with the key's last priority. The first, non-repeat blackout also carries
        /// Terminate, which bypasses SkipSending; repeats are plain blackouts and can be skipped
        /// once the cached zeros match. The zeros become the cached frame, so a later SendLast
        /// repeats the blackout.
        /// </summary>
        public async Task SendBlackout(Milliseconds timestampMS, int cosmosId, bool repeat = false, int? zoneId = null)
        {
            byte? priority = null;

            if (outputDataPerCosmosId.TryGetValue((zoneId, cosmosId), out var outputData))
            {
                priority = outputData.LastPriority;
            }

            if (!repeat)
            {
                log.LogDebug("Sending blackout on cosmos id {CosmosId}", cosmosId);
            }

            var outputFrameType = OutputFrameTypes.Blackout;
            if (!repeat)
            {
                outputFrameType |= OutputFrameTypes.Terminate; // only ever send terminate on the first blackout packet
            }

            await InternalSendDmx(timestampMS, cosmosId, emptyUniverse, priority, outputFrameType, null, null, zoneId);
        }

        /// <summary>
        /// Does nothing if the key never sent a non-sync frame. Without terminate, the cached frame
        /// is resent as data; under OptimizeSend it matches itself and is skipped until the cache
        /// is more than a second old. With terminate, the type is Sync plus Terminate, which
        /// differs from plain Sync, so it bypasses the skip, marks sync addresses and refreshes the
        /// cache.
        /// </summary>
        public Task SendLast(Milliseconds timestampMS, int cosmosId, bool terminate = false, int? zoneId = null)
        {
            if (outputDataPerCosmosId.TryGetValue((zoneId, cosmosId), out var outputData) == false)
            {
                return Task.CompletedTask;
            }

            // repeat last send, but send to prevent senders timing out the sessions
            var outputFrameType = terminate ? OutputFrameTypes.Sync : OutputFrameTypes.Data;
            if (terminate)
            {
                outputFrameType |= OutputFrameTypes.Terminate;
            }
            return InternalSendDmx(timestampMS, cosmosId, outputData.SendData.Memory, outputData.LastPriority, outputFrameType, null, null, zoneId);
        }

        /// <summary>
        /// Groups every mapping by device and destination and sends one sync per distinct sync
        /// address in the group. Without AlwaysSendSync, a group needs at least one mapping added
        /// with sendSync set. Under OptimizeSend only addresses marked by a data frame are synced,
        /// and they are cleared after the whole pass, so an address shared by several groups is
        /// synced in each; without OptimizeSend every address is sent and none is cleared.
        /// </summary>
        public async Task SendSync(Milliseconds timestampMS, Func<StreamPortTypes, bool>? predicate = null)
        {
            var synced = new HashSet<int>();
            foreach (var group in outputMapPerCosmosId.Values.SelectMany(x => x).GroupBy(x => (x.OutputInstanceId, x.Destination)))
            {
                if (outputs.TryGetValue(group.Key.OutputInstanceId, out var dmxCommunication))
                {
                    if (predicate != null)
                    {
                        if (!predicate(dmxCommunication.PortType))
                        {
                            continue;
                        }
                    }

                    if (dmxCommunication is IDmxCommunicationSync syncOutput)
                    {
                        // only send sync if the output supports it and is mapped with sendSync=true or the output always sends sync
                        if (syncOutput.AlwaysSendSync == false)
                        {
                            if (!group.Any(b => b.SendSync))
                            {
                                continue;
                            }
                        }

                        foreach (var syncAddress in group.Select(b => b.SyncAddress).Distinct())
                        {
                            if (OptimizeSend == true)
                            {
                                if (!syncAddressesNeedSync.ContainsKey(syncAddress))
                                {
                                    continue;
                                }

                                synced.Add(syncAddress);
                            }

                            await syncOutput.SendSync(timestampMS, group.Key.Destination!, syncAddress);
                        }
                    }
                }
            }

            foreach (var syncAddress in synced)
            {
                syncAddressesNeedSync.TryRemove(syncAddress, out _);
            }
        }

        /// <summary>
        /// Re-adding an instance already registered leaves it as it is, under its id.
        /// </summary>
        public void SetOutput(IDmxCommunication output)
        {                
            // Compares references against a snapshot, so the same instance is never registered
            // under two ids.
            foreach (var pair in outputs.ToList())
            {
                if (pair.Value == output)
                {
                    return;
                }
            }

            // Pre-increment gives ids 1, 2, 3 in registration order; ids are not reused after
            // removal.
            outputs[++outputInstanceId] = output;

            if (output is IHasPassthru hasPassthru)
            {
                hasPassthru.SerialPassthruFunction = SerialPassthruFunction;
            }

            if (output is IDmxRecorder recorder)
            {
                // Applies the stored record settings so a recorder added after SetRecordInputType
                // or SetRecordInputUniverseIds starts in the same state as existing ones.
                recorder.InputActive = recordInputType == output.PortType;
                recorder.SetInputUniverseIds(recordInputUniverseIds);
            }

            if (output is IHasDigitalInput hasDigitalInput)
            {
                // These subscriptions only log changes; the returned subscriptions are not stored.
                hasDigitalInput.DigitalInput1.Subscribe(v => log.LogDebug("Digital input changed on {OutputName} port {Port}: {InternalValue}", output.Name, 1, v));
                hasDigitalInput.DigitalInput2.Subscribe(v => log.LogDebug("Digital input changed on {OutputName} port {Port}: {InternalValue}", output.Name, 2, v));
                hasDigitalInput.DigitalInput3.Subscribe(v => log.LogDebug("Digital input changed on {OutputName} port {Port}: {InternalValue}", output.Name, 3, v));
                hasDigitalInput.DigitalInput4.Subscribe(v => log.LogDebug("Digital input changed on {OutputName} port {Port}: {InternalValue}", output.Name, 4, v));
            }

            // Restarts the cumulative send and age histograms for this port type; the packet
            // counts and the health window are kept.
            sendStatistics.Remove(output.PortType);
            ageStatistics.Remove(output.PortType);
        }

        /// <summary>
        /// Asks each device to stop; devices remain registered and are not disposed.
        /// </summary>
        public void StopOutput()
        {
            foreach (var output in outputs.Values)
            {
                output.StopOutput();
            }
        }

        /// <summary>
        /// True if any device of the type is operational, even if others of that type are not.
        /// </summary>
        public bool IsOutputTypeOperational(StreamPortTypes outputType)
        {
            if (outputs.Values.Where(x => x.PortType == outputType).Any(x => x.Operational))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts from the status recorded by the last AddMapping, or the enum's default when none
        /// was recorded. If a mapping for the id resolves to a registered device, that device not
        /// being operational gives Unavailable, and the id no longer owning a claimed key gives
        /// Skipped. FirstOrDefault yields 0 when no mapping matches, which never names a device
        /// because ids start at 1.
        /// </summary>
        public OutputStatuses GetOutputStatus(int outputId)
        {
            outputStatuses.TryGetValue(outputId, out var status);
            
            int? outputInstanceId = outputMapPerCosmosId.Values.SelectMany(x => x).Where(x => x.OutputId == outputId).Select(x => x.OutputInstanceId).FirstOrDefault();
            if(outputInstanceId is null or 0)
            {
                return status;
            }
           
            if(!outputs.TryGetValue(outputInstanceId.Value, out var output))
            {
                return status;
            }

            // Output mapping validated but is not operational (for example removed while connected)
            if (!output.Operational)
            {
                return OutputStatuses.Unavailable;
            }

            if (!usedOutputKeys.Values.Any(x => x == outputId))
            {
                return OutputStatuses.Skipped;
            }

            return status;
        }

        public IList<IDmxCommunication> GetOutputs(StreamPortTypes outputType)
        {
            return outputs.Values.Where(x => x.PortType == outputType).ToList();
        }

        /// <summary>
        /// FixedOutputCount carries the device's sub-port count, null for devices without
        /// sub-ports.
        /// </summary>
        public IList<StreamPortInfo> ListOutputs()
        {
            var result = new List<StreamPortInfo>();

            foreach (var outputPair in outputs)
            {
                var output = outputPair.Value;
                result.Add(new StreamPortInfo
                {
                    OutputInstanceId = outputPair.Key,
                    PortType = output.PortType,
                    PortId = output.PortId,
                    DeviceId = output.DeviceId,
                    FixedOutputCount = output.SubPortCount
                });
            }

            return result;
        }

        /// <summary>
        /// For each port type with at least one device, the first device found decides universe id
        /// support, and the maximum universe id comes from the port type alone.
        /// </summary>
        public IDictionary<StreamPortTypes, (bool supportsUniverseId, int maxUniverseId)> ListPortTypes()
        {
            var result = new Dictionary<StreamPortTypes, (bool supportsUniverseId, int maxUniverseId)>();

            foreach (var portType in Enum.GetValues<StreamPortTypes>())
            {
                var          output = outputs.Values.FirstOrDefault(x => x.PortType == portType);
                if (output != null)
                {
                    result.Add(portType, (output.SupportsUniverseId, StreamPortOutput.GetMaxUniverseId(portType)));
                }
            }

            return result;
        }

        /// <summary>
        /// Prefers a device whose port id equals the given one (two nulls are equal), then one with
        /// the same device id, then any device of the type. ConcurrentDictionary enumeration order
        /// is unspecified, so when several devices qualify at the same step, which one is returned
        /// is not fixed.
        /// </summary>
        public (int? outputInstanceId, IDmxCommunication? output) FindOutputMatch(StreamPortTypes outputType, string? portId, string? deviceId)
        {
            var candidates = outputs.Where(x => x.Value.PortType == outputType).ToList();
            var match = candidates.FirstOrDefault(x => x.Value.PortId == portId);
            if(match.Value !=null)
            {
                return (match.Key, match.Value);
            }

            match = candidates.FirstOrDefault(x => x.Value.DeviceId == deviceId);
            if (match.Value != null)
            {
                return (match.Key, match.Value);
            }

            match = candidates.FirstOrDefault();
            if(match.Value != null)
            {
                return (match.Key, match.Value);
            }

            return (null, null);
        }

        /// <summary>
        /// Clears every virtual stream before re-adding outputs from the current mappings, so
        /// calling it again rebuilds instead of duplicating; it must run after AddMapping for the
        /// callbacks to exist.
        /// </summary>
        public void SetupVirtualOutputs()
        {
            foreach (var virtualStream in outputs.Values.OfType<VirtualStream>())
            {
                virtualStream.ClearOutputs();
            }

            foreach (var outputMap in outputMapPerCosmosId)
            {
                foreach (var output in outputMap.Value)
                {
                    if (outputs.ContainsKey(output.OutputInstanceId) && output.OutputType == StreamPortTypes.VirtualOutput)
                    {
                        SetupVirtualOutput(output.OutputInstanceId, output);
                    }
                }
            }
        }

        /// <summary>
        /// Only the three protocols below add an output, with 3, 4 or 5 channels read from
        /// ChannelOffset; other protocols leave the stream unchanged.
        /// </summary>
        private void SetupVirtualOutput(int outputInstanceId, StreamPortOutput mapping)
        {
            if (!outputs.TryGetValue(outputInstanceId, out var output))
            {
                return;
            }

            if (output is VirtualStream virtualStream)
            {
                var channelCount = mapping.OutputProtocol switch
                {
                    OutputProtocols.ShellyWhite => 3,
                    OutputProtocols.ShellyRGB => 4,
                    OutputProtocols.ShellyRGBW => 5,
                    _ => 0,
                };

                if (channelCount > 0)
                {
                    // The callback builds a JSON message from the channel bytes and publishes it
                    // through MqttSender to a topic built from DestinationAddress. It returns true
                    // only after a successful publish; no sender, an unhandled protocol or an
                    // exception from SendAsync all give false.
                    virtualStream.AddOutput(channelCount, mapping.ChannelOffset, NetworkHealthWindowSize, async (ReadOnlyMemory<byte> data) =>
                    {
                        var mqttSender = MqttSender;
                        if (mqttSender == null)
                        {
                            return false;
                        }

                        string? shellyMessage = null;
                        string? shellyTopic = null;

                        var dataSpan = data.Span;
                        switch (mapping.OutputProtocol)
                        {
                            case OutputProtocols.ShellyWhite: 
                                // In this three-channel form the white value is fixed at 0 and the
                                // gain at 100.
                                shellyMessage = $"{{\"mode\":\"color\",\"red\":{dataSpan[0]},\"green\":{dataSpan[1]},\"blue\":{dataSpan[2]},\"white\":0,\"gain\":100,\"effect\":0,\"turn\":\"on\"}}";
                                shellyTopic = $"shellies/{mapping.DestinationAddress}/color/0/set";
                                break;
                            case OutputProtocols.ShellyRGB: 
                                shellyMessage = $"{{\"mode\":\"color\",\"red\":{dataSpan[0]},\"green\":{dataSpan[1]},\"blue\":{dataSpan[2]},\"white\":{dataSpan[3]},\"gain\":100,\"effect\":0,\"turn\":\"on\"}}";
                                shellyTopic = $"shellies/{mapping.DestinationAddress}/color/0/set";
                                break;
                            case OutputProtocols.ShellyRGBW:
                                // The fifth channel is scaled from 0–255 to 0–100 and rounded: 255
                                // gives 100, 128 gives 50.
                                shellyMessage = $"{{\"mode\":\"color\",\"red\":{dataSpan[0]},\"green\":{dataSpan[1]},\"blue\":{dataSpan[2]},\"white\":{dataSpan[3]},\"gain\":{dataSpan[4]*100.0/255:F0},\"effect\":0,\"turn\":\"on\"}}";
                                shellyTopic = $"shellies/{mapping.DestinationAddress}/color/0/set";
                                break;
                        }

                        if (shellyMessage != null && shellyTopic != null)
                        {
                            try
                            {
                                await mqttSender.SendAsync(shellyTopic, shellyMessage);
                                return true;
                            }
                            catch { }
                        }
                        return false;
                    });
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown or unregistered instance id.
        /// </summary>
        public IDmxCommunication? GetOutput(int outputInstanceId)
        {
            if(outputs.TryGetValue(outputInstanceId, out var output))
            {
                return output;
            }
            return null;
        }

        public int? GetOutputSubPortCount(int outputInstanceId)
        {
            if (outputs.TryGetValue(outputInstanceId, out var output))
            {
                return output.SubPortCount;
            }
            return null;
        }

        /// <summary>
        /// A device with a non-null sub-port count is the case where InternalSendDmx addresses it
        /// by SubPort.
        /// </summary>
        public bool HasSubPorts(int outputInstanceId)
        {
            if (outputs.TryGetValue(outputInstanceId, out var output))
            {
                return output.SubPortCount != null;
            }
            return false;
        }

        public bool SupportsUniverseId(int outputInstanceId)
        {
            if (outputs.TryGetValue(outputInstanceId, out var output))
            {
                return output.SupportsUniverseId;
            }
            return false;
        }

        /// <summary>
        /// The first device of the type found decides; null means no device of that type is
        /// registered.
        /// </summary>
        public bool? SupportsUniverseId(StreamPortTypes outputType)
        {
            foreach(var output in outputs.Values)
            {
                if(output.PortType == outputType)
                {
                    return output.SupportsUniverseId;
                }
            }
            return null;
        }

        private StreamPortTypes recordInputType;
        /// <summary>
        /// Stored so SetOutput can activate recorders registered later; only recorders whose port
        /// type equals the input type become active.
        /// </summary>
        public void SetRecordInputType(StreamPortTypes inputType)
        {
            this.recordInputType = inputType;
            foreach(var output in outputs.Values.OfType<IDmxRecorder>())
            {
                output.InputActive = output.PortType == inputType;
            }
        }

        public void SetRecordInputUniverseIds(IEnumerable<int> universeIds)
        {
            // The list is cleared and refilled in place, then handed to every registered recorder.
            this.recordInputUniverseIds.Clear();
            this.recordInputUniverseIds.AddRange(universeIds);
            foreach (var output in outputs.Values.OfType<IDmxRecorder>())
            {
                output.SetInputUniverseIds(recordInputUniverseIds);
            }
        }

        public void ClearTriggers()
        {
            foreach (var output in outputs.Values.OfType<IDmxInputTrigger>())
            {
                output.ClearTriggers();
            }
        }

        /// <summary>
        /// Adds the trigger to every trigger-capable device of the given port type, so several
        /// devices of one type each get it.
        /// </summary>
        public void AddTrigger(StreamPortTypes portType, ITriggerInstance instance, 
            int universeId, int channel, byte threshold, DmxTriggerModes mode)
        {
            foreach (var output in outputs.Values.OfType<IDmxInputTrigger>().Where(x => x.PortType == portType))
            {
                output.AddTrigger(instance, universeId, channel, threshold, mode);
            }
        }

        /// <summary>
        /// Sets the port on every device with digital outputs.
        /// </summary>
        public void SetDigitalOutput(byte port, bool value)
        {
            foreach (var output in outputs.Values.OfType<IHasDigitalOutput>())
            {
                output.SetDigitalOutput(port, value);
            }
        }

        public void AddTriggerDigitalInput(ITriggerInstance instance, int subPort, byte threshold)
        {
            foreach (var output in outputs.Values.OfType<IHasDigitalInput>())
            {
                output.AddTriggerDigitalInput(instance, subPort, threshold);
            }
        }

        /// <summary>
        /// Merges the scan streams of all scan-capable devices into one; the merged stream
        /// completes only when every scan completes.
        /// </summary>
        public IObservable<DiscoverDevice> ScanDevices(CancellationToken cancellationToken = default)
        {
            return outputs.Values
                .OfType<IHasScanDevices>()
                .ToList()   // Dictionary operations may modify collection. So make a copy
                .Select(o => o.ScanDevices(cancellationToken))
                .Merge();
        }

        /// <summary>
        /// Polls devices one at a time and stops at the first that answers, so later devices are
        /// not polled after a success.
        /// </summary>
        public async Task<bool> PollDeviceAsync(IPAddress deviceIP, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var outputList = outputs.Values.OfType<IHasScanDevices>().ToList();  // Dictionary operations may modify collection. So make a copy
            foreach (var o in outputList)
            {
                if (await o.PollDeviceAsync(deviceIP, timeout, cancellationToken))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// With several RDM-capable devices, the one used depends on dictionary enumeration order.
        /// </summary>
        private IHasRdm? GetRdmController() => outputs.Values.OfType<IHasRdm>().FirstOrDefault();

        public bool SupportsRdm => GetRdmController() != null;

        /// <summary>
        /// Without an RDM controller, these RDM methods return empty or negative results instead of
        /// failing.
        /// </summary>
        public Task<IReadOnlyList<RdmUid>> DiscoverRdmAsync(IPAddress nodeIp, int universe, bool flush, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var rdmController = GetRdmController();
            if (rdmController == null)
            {
                return Task.FromResult<IReadOnlyList<RdmUid>>(Array.Empty<RdmUid>());
            }

            return rdmController.DiscoverRdmAsync(nodeIp, universe, flush, timeout, cancellationToken);
        }

        public Task<IReadOnlyDictionary<int, IReadOnlyList<RdmUid>>> DiscoverRdmAsync(IPAddress nodeIp, IReadOnlyCollection<int> universes, bool flush, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var rdmController = GetRdmController();
            if (rdmController == null)
            {
                return Task.FromResult<IReadOnlyDictionary<int, IReadOnlyList<RdmUid>>>(new Dictionary<int, IReadOnlyList<RdmUid>>());
            }

            return rdmController.DiscoverRdmAsync(nodeIp, universes, flush, timeout, cancellationToken);
        }

        public Task<RdmDeviceInfo?> ReadRdmDeviceAsync(IPAddress nodeIp, int universe, RdmUid uid, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var rdmController = GetRdmController();
            if (rdmController == null)
            {
                return Task.FromResult<RdmDeviceInfo?>(null);
            }

            return rdmController.ReadRdmDeviceAsync(nodeIp, universe, uid, timeout, cancellationToken);
        }

        public Task<IReadOnlyList<RdmSensorReading>> ReadRdmSensorsAsync(IPAddress nodeIp, int universe, RdmUid uid, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var rdmController = GetRdmController();
            if (rdmController == null)
            {
                return Task.FromResult<IReadOnlyList<RdmSensorReading>>(Array.Empty<RdmSensorReading>());
            }

            return rdmController.ReadRdmSensorsAsync(nodeIp, universe, uid, timeout, cancellationToken);
        }

        public Task<bool> SetRdmIdentifyAsync(IPAddress nodeIp, int universe, RdmUid uid, bool on, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var rdmController = GetRdmController();
            if (rdmController == null)
            {
                return Task.FromResult(false);
            }

            return rdmController.SetRdmIdentifyAsync(nodeIp, universe, uid, on, timeout, cancellationToken);
        }

        /// <summary>
        /// Returns null when no device supports the vendor request.
        /// </summary>
        public Task<byte[]?> ArtNetVendorRequestAsync(IPAddress nodeIp, ushort requestOpCode, byte[] requestPayload, ushort replyOpCode, TimeSpan timeout, CancellationToken cancellationToken = default)
        {
            var vendorQuery = outputs.Values.OfType<IHasArtNetVendorQuery>().FirstOrDefault();
            if (vendorQuery == null)
            {
                return Task.FromResult<byte[]?>(null);
            }

            return vendorQuery.ArtNetVendorRequestAsync(nodeIp, requestOpCode, requestPayload, replyOpCode, timeout, cancellationToken);
        }

        /// <summary>
        /// Reads only the un-zoned key and returns a copy of the first 512 bytes, so the caller
        /// cannot change the cache; null means nothing was sent for that cosmos id.
        /// </summary>
        public byte[]? GetOutputData(int cosmosId)
        {
            if (outputDataPerCosmosId.TryGetValue((null, cosmosId), out var data))
            {
                var result = new byte[512];

                data.SendData.Memory.Span.Slice(0, 512).CopyTo(result);

                return result;
            }

            return null;
        }

        /// <summary>
        /// Distinct cosmos ids across all zones in ascending order, including keys whose mapping
        /// bag is empty.
        /// </summary>
        public IList<int> GetMappedCosmosIds()
        {
            return outputMapPerCosmosId.Keys
                .Select(k => k.cosmosId)
                .Distinct()
                .OrderBy(x => x)
                .ToList();
        }

    }
}
