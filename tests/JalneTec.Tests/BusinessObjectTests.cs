/*
 * Tests FixtureProfile.PopulateDmxData on a hand-made five-channel personality and on one derived
 * from FixtureModifier's own personality. It also checks that an ambient driver snapshot inside
 * FixtureState survives a Newtonsoft.Json round trip. The DMX tests write into a 512-byte array
 * from a one-based start address and then read the bytes back.
 */
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia.BusinessObject;
using Newtonsoft.Json;

namespace JalneTec.Tests;

public class BusinessObjectTests
{
    /// <summary>
    /// Builds a channel from its number, its name and any number of ranges.
    /// </summary>
    private static FixtureChannel Channel(int channel, string? name, params FixtureChannelRangeInt[] ranges) =>
        new() { Channel = channel, Name = name, Ranges = ranges.ToList() };

    private static FixtureChannelRangeInt R(FixtureFunctions f, FixtureRange range, bool isFine) => new(f, range, isFine);

    /// <summary>
    /// A single personality, "5Ch": a 16-bit dimmer on channels 1–2, red on 3, a gobo with two
    /// named Custom ranges on 4, and a shutter on 5 whose open range is 200–255.
    /// </summary>
    private static FixtureProfile Profile() => new()
    {
        Personalities = new List<Personality>
        {
            new()
            {
                Name = "5Ch",
                Channels = new List<FixtureChannel>
                {
                    Channel(1, "Dimmer", R(FixtureFunctions.Dimmer, new FixtureRange(), false)),
                    Channel(2, "Dimmer fine", R(FixtureFunctions.Dimmer, new FixtureRange(), true)),
                    Channel(3, "Red", R(FixtureFunctions.Red, new FixtureRange(), false)),
                    Channel(4, "Gobo",
                        R(FixtureFunctions.Custom, new FixtureRange { Start = 0, End = 9, Name = "Open" }, false),
                        R(FixtureFunctions.Custom, new FixtureRange { Start = 10, End = 19, Name = "Star" }, false)),
                    Channel(5, "Shutter",
                        R(FixtureFunctions.ShutterOpen, new FixtureRange { Start = 200, End = 255 }, false),
                        R(FixtureFunctions.Strobing, new FixtureRange { Start = 0, End = 199 }, false)),
                },
            },
        },
    };

    [Fact]
    public void PopulateDmxData_WritesCoarseFineColourAndMultiFunctionBytes()
    {
        var profile = Profile();
        // An empty name is expected to return the profile's only personality.
        var personality = profile.GetPersonality("")!;
        var modifier = new FixtureModifier { Intensity = 1.0, Red = 1.0 };
        // CustomOptions, keyed by channel name, select the Gobo range named "Star".
        var instance = new FixtureInstance { CustomOptions = { ["Gobo"] = "Star" } };
        var dmx = new byte[512];

        // Start address 10 puts channel 1 at dmx[9] and channel 5 at dmx[13].
        profile.PopulateDmxData(dmx, 10, personality, modifier, 0.5, instance);

        // Dimmer channel follows intensity × master: 0.5 → 32767 = 0x7FFF over coarse and fine.
        Assert.Equal(0x7F, dmx[9]);
        Assert.Equal(0xFF, dmx[10]);
        // With an intensity channel the colour is not dimmed.
        Assert.Equal(255, dmx[11]);
        // Multi-function: the custom option picks the range start; the shutter opens.
        Assert.Equal(10, dmx[12]);
        Assert.Equal(255, dmx[13]);
        // The nine bytes before the start address stay zero.
        Assert.All(dmx.Take(9), b => Assert.Equal(0, b));

        // A value stored in the modifier wins over the custom option and is raw DMX.
        modifier.SetOther(personality.GetMultiFunctions()[0].Id, 5);
        // Second pass at master 1.0: the stored 5 lands on dmx[12] unchanged, and the coarse
        // dimmer rises to 255.
        profile.PopulateDmxData(dmx, 10, personality, modifier, 1.0, instance);
        Assert.Equal(5, dmx[12]);
        Assert.Equal(255, dmx[9]);
    }

    [Fact]
    public void PopulateDmxData_WithoutIntensityChannel_DimsColoursAndSkipsChannelsPast512()
    {
        // Dropping the first channel of FixtureModifier's own personality leaves colour channels
        // that, per the assert, are dimmed by intensity.
        var profile = new FixtureProfile { Personalities = new List<Personality> { new FixtureModifier().GetPersonality() } };
        var rgbOnly = new Personality { Channels = profile.Personalities[0].Channels.Skip(1).ToList() };
        var dmx = new byte[512];

        // The asserts expect colour bytes at dmx[510] and dmx[511], halved from 255 to 127 by
        // intensity 0.5, and any channel past the end of the array to be skipped without error.
        profile.PopulateDmxData(dmx, 510, rgbOnly, new FixtureModifier { Intensity = 0.5, Red = 1.0, Green = 1.0, Blue = 1.0 }, 1.0, new FixtureInstance());

        Assert.Equal(127, dmx[510]);
        Assert.Equal(127, dmx[511]);
    }

    [Fact]
    public void AmbientSnapshot_RoundTripsThroughFixtureStateJson()
    {
        var driver = new FixtureDriver();
        driver.IntensityModifier.Intensity = 0.7;
        driver.IntensityModifier.PresetCode = "P1";
        driver.ColorModifier.Blue = 0.25;
        driver.ColorModifier.PresetId = 3;
        driver.CustomModifier.SetValue("GOBO", 12);
        driver.EffectModifier.EffectId = 4;
        driver.EffectModifier.Dimmer = 0.5;
        var state = new FixtureState
        {
            MasterDimmer = 0.8,
            AmbientDrivers = new() { ["d1"] = new AmbientDriverSnapshot(driver), ["d2"] = new AmbientDriverSnapshot(new FixtureDriver()) },
        };

        // Serialises and parses back with Newtonsoft's default settings.
        var back = JsonConvert.DeserializeObject<FixtureState>(JsonConvert.SerializeObject(state))!;
        var restored = back.AmbientDrivers!["d1"].ToDriver();

        Assert.Equal(0.8, back.MasterDimmer);
        Assert.Equal(0.7, restored.IntensityModifier.Intensity);
        Assert.Equal("P1", restored.IntensityModifier.PresetCode);
        Assert.Equal(0.25, restored.ColorModifier.Blue);
        Assert.Equal(3, restored.ColorModifier.PresetId);
        Assert.Equal(12, restored.CustomModifier.Values["GOBO"]);
        Assert.Equal(4, restored.EffectModifier.EffectId);
        Assert.Equal(0.5, restored.EffectModifier.Dimmer);
        // A driver with no custom values is expected to store CustomValues as null, and ToDriver
        // then gives an empty Values dictionary.
        Assert.Null(back.AmbientDrivers["d2"].CustomValues);
        Assert.Empty(back.AmbientDrivers["d2"].ToDriver().CustomModifier.Values);
    }
}
