/*
 * Holds a named list of fixture channels and derives the function views callers use from them.
 * HasIntensity looks for an intensity or dimmer range on any channel. The single and multi
 * function lists are built together on first request, then cached until PopulateFunctions runs
 * again. Function ids are upper-case names, made unique with channel numbers where they would
 * clash.
 */
using System.Collections.Generic;
using System.Linq;

namespace JalneTec.PresetData.Types.Fixture
{
    public class Personality
    {
        public string? Name { get; set; }
        public List<FixtureChannel> Channels { get; set; } = new();

        private List<SingleFixtureFunction>? singleFunctions;
        private List<MultiFixtureFunction>? multiFunctions;

        public bool HasIntensity => Channels.Any(c => c.Ranges.Any(r => r.Function is FixtureFunctions.Intensity or FixtureFunctions.Dimmer));

        /// <summary>
        /// Splits the channels: one range makes a single function (a fine range joins the coarse
        /// one of the same function), several ranges make a multi-function channel.
        /// </summary>
        public void PopulateFunctions()
        {
            var singles = new List<SingleFixtureFunction>();
            var multis = new List<MultiFixtureFunction>();
            foreach (var channel in Channels.Where(c => c.Ranges.Count == 1 && !c.Ranges[0].IsFine))
            {
                var range = channel.Ranges[0];
                // Custom functions are named after the channel, or Custom plus its number when it
                // has no name; other functions use their enum name. Both are upper-cased, so an
                // unnamed Custom channel 4 gets CUSTOM4.
                var id = range.Function == FixtureFunctions.Custom
                    ? (channel.Name ?? $"Custom{channel.Channel}").ToUpper()
                    : range.Function.ToString().ToUpper();
                // A repeated id gets the channel number appended, so a second channel of an
                // already used function on channel 7 gets that function's id followed by 7.
                if (singles.Any(s => s.Id == id))
                    id = $"{id}{channel.Channel}";
                singles.Add(new SingleFixtureFunction { Id = id, Function = range.Function, ChannelRange = new FixtureChannelRange(channel, range) });
            }
            foreach (var channel in Channels.Where(c => c.Ranges.Count == 1 && c.Ranges[0].IsFine))
            {
                // Each fine channel goes to the first coarse single of the same function that has
                // no fine part yet, in channel order; a fine channel with no free partner is
                // dropped.
                var coarse = singles.FirstOrDefault(s => s.Function == channel.Ranges[0].Function && s.ChannelRangeFine == null);
                if (coarse != null)
                    coarse.ChannelRangeFine = new FixtureChannelRange(channel, channel.Ranges[0]);
            }
            // Channels with no ranges match none of the three loops and produce no function.
            foreach (var channel in Channels.Where(c => c.Ranges.Count > 1))
            {
                multis.Add(new MultiFixtureFunction
                {
                    Id = (channel.Name ?? $"Channel{channel.Channel}").ToUpper(),
                    Channel = channel.Channel - 1,
                    ChannelRanges = channel.Ranges.Select(r => new FixtureChannelRange(channel, r)).ToList()
                });
            }
            singleFunctions = singles;
            multiFunctions = multis;
        }

        public IList<SingleFixtureFunction> GetSingleFunctions()
        {
            // Either getter fills both lists, because PopulateFunctions always assigns them
            // together.
            if (singleFunctions == null)
                PopulateFunctions();
            return singleFunctions!;
        }

        public IList<MultiFixtureFunction> GetMultiFunctions()
        {
            if (multiFunctions == null)
                PopulateFunctions();
            return multiFunctions!;
        }
    }
}
