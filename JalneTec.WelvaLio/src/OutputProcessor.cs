/*
 * Takes in DMX samples, maps each universe to a cosmos number, republishes the samples as an
 * observable stream, keeps the latest frame per universe for snapshots, and sends packets to an
 * optional file writer. WriteDmxData first passes each sample through AddData. A sample with no
 * data buffer then becomes a sync packet. Otherwise its buffer is copied into the shared
 * per-universe table under a lock before a full frame is written. A long-running background task
 * publishes the received count about every 150 ms and logs the counters until Dispose sets the
 * cancel event.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using JalneTec.WelvaLio.Contract;
using Microsoft.Extensions.Logging;

namespace JalneTec.WelvaLio
{
	public class OutputProcessor : IOutputProcessor, IStreamOutputProcessor, IDisposable
	{
		readonly ILogger					log;
		IFileWriter							dataWriter;
		readonly IDictionary<int, int>		universeToCosmosMapping;
		long								samplesReceived;
		long								samplesWritten;
		int									reportingCount;

        readonly object						lockObject = new object();
        readonly Dictionary<int, IOutputProcessor.UniverseInfo>  universeData = new Dictionary<int, IOutputProcessor.UniverseInfo>();
        readonly ISubject<long>				progressSubject = new Subject<long>();
		readonly ISubject<RawDmxData>		receivedDataSubject = new Subject<RawDmxData>();
		/// <summary>
		/// Set only by Dispose; the background loop waits on it with a 150 ms timeout, so the wait
		/// also sets the loop's pace.
		/// </summary>
		readonly ManualResetEvent			cancelRequested = new ManualResetEvent(false);
		readonly Stopwatch					lastSampleLogging = Stopwatch.StartNew();
		int 								reportingIntervalMS = 1000;

		public					OutputProcessor(ILoggerFactory loggerFactory, IDictionary<int, int> universeToCosmosMapping)
		{
			log = loggerFactory.CreateLogger<OutputProcessor>();
			this.universeToCosmosMapping = universeToCosmosMapping;

			Task.Factory.StartNew(() =>
				{
					while (true)
					{
						if (cancelRequested.WaitOne(150))
							break;

						progressSubject.OnNext(samplesReceived);

						if (lastSampleLogging.ElapsedMilliseconds >= reportingIntervalMS)
						{
							lastSampleLogging.Restart();
							// After 600 reports, which is about ten minutes at the starting 1000
							// ms interval, logging drops to once a minute.
							if (++reportingCount > 600)
								reportingIntervalMS = 60000;

							// When GetStatistics is unset, the shorter message is logged without
							// sequence errors or queue sizes.
							var stats = GetStatistics?.Invoke();

							if (stats != null)
							{
								log.LogTrace("Received {ReceivedCount:N0}, written {WrittenCount:N0} samples, {SeqErr} seq.errors   Queue1: {ObjectsInQueue1}  Queue2: {ObjectsInQueue2}", samplesReceived, samplesWritten, stats.SequenceErrors, stats.ObjectsInQueue1, stats.ObjectsInQueue2);
							}
							else
								log.LogTrace("Received {ReceivedCount:N0}, written {WrittenCount:N0} samples", samplesReceived, samplesWritten);
						}
					}
				}, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
		}

		/// <summary>
		/// Returns copies of frames stamped within the last 5 seconds, keyed by cosmos number and
		/// capped at 512 bytes each. Universes without a mapping, or every universe when no mapping
		/// was given, are left out. Example: a 600-byte frame stamped 2 s ago for universe 3,
		/// mapped to 7, yields entry 7 holding its first 512 bytes.
		/// </summary>
		public IDictionary<int, byte[]> GetSnapshotData(IDictionary<int, JalneTec.WelvaLio.Contract.IOutputProcessor.UniverseInfo> data)
		{
			var now = DateTime.UtcNow;

			var result = new Dictionary<int, byte[]>();

			foreach (var kvp in data)
			{
				if ((now - kvp.Value.Timestamp).TotalMilliseconds > 5000)
					continue;

				if (kvp.Value.Data != null)
				{
					var copy = new byte[Math.Min(512, kvp.Value.Data.Length)];
					Array.Copy(kvp.Value.Data, copy, copy.Length);

					if (universeToCosmosMapping?.TryGetValue(kvp.Key, out int cosmos) ?? false)
						result.Add(cosmos, copy);
				}
			}

			return result;
		}

		public void WriteDmxData(RawDmxData dmxData)
		{
			AddData(dmxData);

			// A sample without a data owner is handled as a sync message and produces only a sync
			// packet.
			if (dmxData.DataOwner == null)
			{
				dataWriter?.Output(DmxDataOutputPacket.CreateSync(0, dmxData.TimestampMS, dmxData.Sequence, dmxData.SyncAddress, dmxData.Destination?.Address));

				if (dataWriter != null)
					samplesWritten++;
			}
			else
			{
				JalneTec.WelvaLio.Contract.IOutputProcessor.UniverseInfo uni;

				// The lock covers only finding, creating or resizing the entry; the byte copy and
				// Update run outside it.
				lock (lockObject)
				{
					var dataLength = dmxData.DataOwner.Memory.Length;

					if (!universeData.TryGetValue(dmxData.UniverseId, out uni) || uni == null)
					{
						uni = new JalneTec.WelvaLio.Contract.IOutputProcessor.UniverseInfo { Data = new byte[dataLength] };
						universeData.Add(dmxData.UniverseId, uni);
					}

					// The array is replaced when the frame length changes, so the CopyTo below
					// gets a target of the same length.
					if (uni.Data.Length != dataLength)
						uni.Data = new byte[dataLength];
				}

				dmxData.DataOwner.Memory.CopyTo(uni.Data);

				if (dataWriter != null)
				{
					dataWriter.Output(DmxDataOutputPacket.CreateFullFrame(0, dmxData.TimestampMS, dmxData.Sequence, dmxData.CosmosId, dmxData.Destination?.Address, dmxData.DataOwner.Memory.ToArray(), dmxData.SyncAddress, 100));
				}

				uni.Update(dmxData);

				if (dataWriter != null)
					samplesWritten++;
			}
		}

		/// <summary>
		/// None yields null, which leaves the processor without a writer; any value not listed
		/// throws ArgumentException.
		/// </summary>
		public static IFileWriter CreateDataWriter(FileOutputOptions fileFormat, string filename, Guid acnSourceId, string acnSourceName)
		{
			switch (fileFormat)
			{
				case FileOutputOptions.None:
					return null;

				case FileOutputOptions.PcapAcn:
					return new FileIO.PCapAcnFileWriter(filename, acnSourceId, acnSourceName, 100);

				// Cue files are kept as Art-Net captures, which FileFormatProber opens again
				case FileOutputOptions.PcapArtNet:
				case FileOutputOptions.ArtNet:
				case FileOutputOptions.Binary:
				case FileOutputOptions.PdControlWithTransfers:
					return new FileIO.PCapArtNetFileWriter(filename, null);

				default:
					throw new ArgumentException("Invalid/unsupported File Format");
			}
		}

		public IFileWriter DataWriter
        {
			get => dataWriter;
			// Assigning disposes the previous writer if it is disposable, so callers must not keep
			// using the old instance.
			set
			{
				(dataWriter as IDisposable)?.Dispose();
				dataWriter = value;
            }
        }

		public IDictionary<int, JalneTec.WelvaLio.Contract.IOutputProcessor.UniverseInfo> GetCurrentUniverseData()
		{
			lock (lockObject)
				return universeData.ToDictionary(x => x.Key, x => x.Value);
		}

		/// <summary>
		/// Header and footer calls reach the writer per universe and do nothing while no writer is
		/// set.
		/// </summary>
		public void AddUniverse(int universeId)
		{
			dataWriter?.Header(universeId);
		}

		public void CompleteUniverse(int universeId)
		{
			dataWriter?.Footer(universeId);
		}

		/// <summary>
		/// Counts only samples written while a writer was attached.
		/// </summary>
		public bool HasWrittenData => samplesWritten > 0;

		public void AddData(RawDmxData dmxData)
		{
			samplesReceived++;

			// CosmosId defaults to the universe id. With mapping {1→5}, a data sample for universe
			// 1 is published as cosmos 5, while one for universe 2 returns before publishing,
			// after already being counted. Returning here stops only publication; WriteDmxData
			// still stores and writes the sample.
			dmxData.CosmosId = dmxData.UniverseId;

			if (dmxData.DataOwner != null && universeToCosmosMapping != null)
			{
				if (!universeToCosmosMapping.TryGetValue(dmxData.UniverseId, out var cosmosMapping) || cosmosMapping < 1)
					return;

				dmxData.CosmosId = cosmosMapping;
			}

			receivedDataSubject.OnNext(dmxData);
		}

		public IObservable<long> Progress => progressSubject.AsObservable();

		public IObservable<RawDmxData> ReceivedData => receivedDataSubject.AsObservable();


		public Func<ReceiveStatistics> GetStatistics { get; set; }

		public void ResetCounters()
		{
			samplesReceived = 0;
			samplesWritten = 0;
			lastSampleLogging.Restart();
			// Publishing 0 resets progress subscribers at once instead of at the next 150 ms tick.
			progressSubject.OnNext(0);
		}

		public void Dispose()
		{
			// Stops the background loop, logs the final totals and disposes the writer.
			cancelRequested.Set();
			var stats = GetStatistics?.Invoke();
			log.LogInformation("Received {ReceivedCount} samples, {SeqErrors} sequence errors", samplesReceived, stats?.SequenceErrors);
			(dataWriter as IDisposable)?.Dispose();
		}

		public void StartRecord(IDmxRecorder dmxRecorder)
		{
			// Restarts the logging timer and clears suspension before handing this processor to
			// the recorder.
			lastSampleLogging.Restart();
			dmxRecorder.RecordWritingSuspended = false;
			dmxRecorder.StartRecord(this);
		}
	}
}
