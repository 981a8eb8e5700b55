using System;
using JalneTec.RalriTia.BusinessObject;

namespace JalneTec.PresetData.Types.Fixture
{
    /// <summary>
    /// A range bound to its channel. startChannel is the fixture's 1-based DMX address, so the
    /// byte written is dmxData[startChannel + Channel - 2]; channels outside 1..512 are skipped.
    /// </summary>
    public class FixtureChannelRange
    {
        public int Channel { get; set; }
        public string? Name { get; set; }
        public FixtureFunctions Function { get; set; }
        public FixtureRange Range { get; set; } = new();
        public bool IsFine { get; set; }

        public FixtureChannelRange(FixtureChannel channel, FixtureChannelRangeInt range)
        {
            Channel = channel.Channel;
            Name = channel.Name;
            Function = range.Function;
            Range = range.Range;
            IsFine = range.IsFine;
        }

        public void PopulateDmxData(Span<byte> dmxData, int startChannel, double value)
        {
            PopulateDmxDataRaw(dmxData, startChannel, Range.GetValue(value));
        }

        public void PopulateDmxDataRaw(Span<byte> dmxData, int startChannel, byte value)
        {
            int dmxChannel = startChannel + Channel - 1;
            if (dmxChannel >= 1 && dmxChannel <= 512 && dmxChannel <= dmxData.Length)
                dmxData[dmxChannel - 1] = value;
        }
    }
}
