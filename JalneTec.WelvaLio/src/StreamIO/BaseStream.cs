/*
 * Abstract output port: derived ports implement SendDmx to send one frame of DMX data to a
 * destination and universe or sub-port, and may override StopOutput, which does nothing here.
 */
using System.Net;
using JalneTec.WelvaLio.Contract;

namespace JalneTec.WelvaLio.StreamIO;

/// <summary>
/// Base of the output ports.
/// </summary>
public abstract class BaseStream
{
    public abstract Task SendDmx(Milliseconds timestampMS, IPAddress? destination, int universeIdOrSubPort, ReadOnlyMemory<byte> data,
        OutputFrameTypes outputFrameType, DmxDebugData? debugData = null, byte? priority = null, int syncAddress = 0, OutputProtocols? protocol = null);

    public virtual void StopOutput()
    {
    }
}
