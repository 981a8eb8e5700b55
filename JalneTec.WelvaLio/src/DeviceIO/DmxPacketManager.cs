/*
 * Splits the byte stream from the base PacketManager into labelled packets. GetContentSize reads a
 * three-byte header: a label byte, then a little-endian 16-bit payload length. It also stores the
 * label. The handler for the base event then drops the header and raises this class's own
 * PacketReceived with the label, the payload and the elapsed time from a restartable stopwatch.
 */
using System;
using System.Diagnostics;
using JalneTec.WelvaLio.FileIO;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.DeviceIO;

public class DmxPacketManager : PacketManager
{
	public class DmxPacketReceivedEventArgs : EventArgs
	{
		public byte Label { get; private set; }
		public byte[] PacketData { get; private set; }
		public Milliseconds TimestampMS { get; private set; }

		public DmxPacketReceivedEventArgs(byte label, byte[] packetData, Milliseconds timestampMS)
		{
			Label = label;
			PacketData = packetData;
			TimestampMS = timestampMS;
		}
	}

	private byte? label;
	private readonly Stopwatch clock = Stopwatch.StartNew();

	public new event EventHandler<DmxPacketReceivedEventArgs> PacketReceived;

	public DmxPacketManager()
		: base(new byte[] { 0x7e }, new byte[] { 0xe7 })
	{
		base.PacketReceived += DmxPacketManager_PacketReceived;
	}

	protected void DmxPacketManager_PacketReceived(object sender, PacketManager.PacketReceivedEventArgs e)
	{
		// ContentSize counts the three header bytes added in GetContentSize, so the payload is
		// ContentSize minus 3; for example, 515 gives 512 bytes.
		byte[] buf = new byte[e.ContentSize - 3];
		Buffer.BlockCopy(e.Buffer, 3, buf, 0, buf.Length);
		// Only GetContentSize sets label and Reset clears it, so a packet whose header was not
		// read here raises no event.
		if (label.HasValue)
		{
			PacketReceived?.Invoke(this, new DmxPacketReceivedEventArgs(label.Value, buf, clock.Elapsed));
		}
	}

	public void RestartClock()
	{
		clock.Restart();
	}

	public Milliseconds ReceiveClock => clock.Elapsed;

	protected override int? GetContentSize(byte[] buf, int size)
	{
		// Returns null until all three header bytes are present.
		if (size < 3)
		{
			return null;
		}
		label = buf[0];
		// The length is stored low byte first: buf[1]=0x00 and buf[2]=0x02 give 512, plus 3 for
		// the header, so 515.
		return buf[1] + (buf[2] << 8) + 3;
	}

	protected override void Reset()
	{
		base.Reset();
		label = null;
	}
}
