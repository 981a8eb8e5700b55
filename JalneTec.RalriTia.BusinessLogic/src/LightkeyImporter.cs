/*
 * Reads a keyed-archive property list file and builds a FixtureProfile from it.
 * ImportFixtureProfile parses the file with PropertyListParser and expands it with
 * Unarchiver.DeepParse from the "fixtureProfile" root into nested dictionaries. It then reads
 * scalar fields with the typed Get helpers, which return null when a key is missing or holds
 * another type. Capabilities of each personality are grouped into channels by channel number, and
 * each of their settings becomes a range. GetFixtureChannel picks the range's function from the
 * capability's class name, and GetRange supplies its start and end. Channels are finally sorted,
 * and unnamed personalities are named after their channel count.
 */
using Claunia.PropertyList;
using JalneTec.PresetData.Types.Fixture;
using JalneTec.RalriTia.BusinessObject;
using Microsoft.Extensions.Logging;
using NSKeyedUnarchiver;

namespace JalneTec.RalriTia.BusinessLogic
{
    /// <summary>
    /// Holds no state; every helper reads from a dictionary passed in, where an archived object's
    /// class sits as a nested dictionary under "$class".
    /// </summary>
    public static class LightkeyImporter
    {
        /// <summary>
        /// Only a string value counts; the literal "$null" is turned into null, so callers see it
        /// the same as a missing key.
        /// </summary>
        private static string? GetString(IDictionary<string, object?> data, string key)
        {
            if (!data.TryGetValue(key, out object? value))
                return null;

            if (value is string valueStr)
                return valueStr == "$null" ? null : valueStr;

            return null;
        }

        /// <summary>
        /// Accepts int, long, short and byte and widens or narrows them to int; any other type,
        /// such as a double 3.0, gives null rather than being converted.
        /// </summary>
        private static int? GetInt(IDictionary<string, object?> data, string key)
        {
            if (!data.TryGetValue(key, out object? value))
                return null;

            if (value is int valueInt)
                return valueInt;

            if (value is long valueLong)
                return (int)valueLong;

            if (value is short valueShort)
                return valueShort;

            if (value is byte valueByte)
                return valueByte;

            return null;
        }

        /// <summary>
        /// Only a real bool counts; an integer 0 or 1 under the key gives null.
        /// </summary>
        private static bool? GetBool(IDictionary<string, object?> data, string key)
        {
            if (!data.TryGetValue(key, out object? value))
                return null;

            if (value is bool valueBool)
                return valueBool;

            return null;
        }

        /// <summary>
        /// Accepts double, float or decimal; integer-typed values give null, so a whole number
        /// stored as an integer reads as missing. Casting a NaN, infinite or too-large double to
        /// decimal throws OverflowException.
        /// </summary>
        private static decimal? GetDecimal(IDictionary<string, object?> data, string key)
        {
            if (!data.TryGetValue(key, out object? value))
                return null;

            if (value is double valueDouble)
                return (decimal)valueDouble;

            if (value is float valueFloat)
                return (decimal)valueFloat;

            if (value is decimal valueDecimal)
                return valueDecimal;

            return null;
        }

        /// <summary>
        /// Lets callers pass an untyped value; anything that is not a dictionary has no class name.
        /// </summary>
        private static string? GetClassName(object data)
        {
            if (data is IDictionary<string, object?> dataDict)
                return GetClassName(dataDict);

            return null;
        }

        /// <summary>
        /// Follows "$class" to its "$classname" string; a missing level at either step gives null.
        /// </summary>
        private static string? GetClassName(IDictionary<string, object?> data)
        {
            if (data.TryGetValue("$class", out object? classValue))
            {
                if (classValue is IDictionary<string, object?> valueDict)
                {
                    return GetString(valueDict, "$classname");
                }
            }

            return null;
        }

        /// <summary>
        /// Expects an NSUUID object holding its raw bytes under "NS.uuidbytes". The Guid(byte[])
        /// constructor throws ArgumentException unless there are exactly 16 bytes. It reads the
        /// first three fields little-endian, so the Guid's text form need not match the byte order
        /// as stored.
        /// </summary>
        private static Guid? GetGuid(IDictionary<string, object?> data, string key)
        {
            if (!data.TryGetValue(key, out object? value))
                return null;

            if (value is IDictionary<string, object?> valueDict && GetClassName(valueDict) == "NSUUID")
            {
                if (valueDict.TryGetValue("NS.uuidbytes", out object? valueBytes))
                {
                    if (valueBytes is byte[] valueBytesArray)
                    {
                        return new Guid(valueBytesArray);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// NSArray and NSSet are unwrapped the same way, to their "NS.objects" array. The array is
        /// returned as is and may hold nulls or non-dictionary items, which callers drop with
        /// OfType.
        /// </summary>
        private static object?[]? GetArray(IDictionary<string, object?> data, string key)
        {
            if (data.TryGetValue(key, out object? value))
            {
                if (value is IDictionary<string, object?> valueDict)
                {
                    string? className = GetClassName(valueDict);
                    if (className == "NSArray" || className == "NSSet")
                    {
                        if (valueDict.TryGetValue("NS.objects", out object? valueObjs))
                        {
                            if (valueObjs is object?[] valueArray)
                            {
                                return valueArray;
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Rebuilds an NSDictionary from its parallel "NS.keys" and "NS.objects" arrays. For
        /// example, keys ["name", "default"] with objects ["Off", true] give {name: "Off", default:
        /// true}. Entries whose key is not a string are skipped, and a repeated string key makes
        /// Add throw ArgumentException.
        /// </summary>
        private static Dictionary<string, object?>? GetDictionary(IDictionary<string, object?> data, string key)
        {
            if (data.TryGetValue(key, out object? value))
            {
                if (value is IDictionary<string, object?> valueDict 
                    && GetClassName(valueDict) == "NSDictionary"
                    && valueDict.TryGetValue("NS.objects", out object? valueObjs)
                    && valueObjs is object?[] valueArray
                    && valueDict.TryGetValue("NS.keys", out object? valueKey)
                    && valueKey is object?[] keyArray)
                {
                    // Keys and values are paired by index, so a length mismatch cannot be matched
                    // up and is rejected instead.
                    if (valueArray.Length != keyArray.Length)
                        throw new ArgumentException("Keys and values should always have the same length");

                    Dictionary<string, object?> result = new Dictionary<string, object?>();
                    for (int i = 0; i < valueArray.Length; i++)
                    {
                        if (keyArray[i] is string entryKey)
                        {
                            result.Add(entryKey, valueArray[i]);
                        }
                    }

                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the setting's "$0" entry as an old-style array that must hold exactly two ints.
        /// For example, NS.count 2, "$0" = 0 and "$1" = 127 give (0, 127). A missing count compares
        /// as not equal to 2, and any other count or a missing element gives null.
        /// </summary>
        private static (int, int)? GetRange(IDictionary<string, object?> data)
        {
            if (data.TryGetValue("$0", out object? value))
            {
                if (value is IDictionary<string, object?> valueDict
                    && GetClassName(valueDict) == "_NSKeyedCoderOldStyleArray"
                    && GetInt(valueDict, "NS.count") == 2)
                {
                    int? start = GetInt(valueDict, "$0");
                    int? end = GetInt(valueDict, "$1");
                    if (start.HasValue && end.HasValue)
                        return (start.Value, end.Value);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a filled profile. The parsed root must be a dictionary: the cast throws
        /// InvalidCastException otherwise, and the helpers below use the result directly.
        /// </summary>
        public static FixtureProfile? ImportFixtureProfile(ILogger log, string filename)
        {
            IDictionary<string, object?>? data = (IDictionary<string, object?>?)Unarchiver.DeepParse(PropertyListParser.Parse(filename), "fixtureProfile");
            FixtureProfile result = new FixtureProfile();
            result.Name = GetString(data, "name");
            result.Manufacturer = GetString(data, "manufacturer");
            // Uses the Guid's default hyphenated text after the "LK_" prefix; a missing or
            // malformed UUID interpolates as nothing, leaving just "LK_".
            result.ExternalId = $"LK_{GetGuid(data, "UUID")}";
            result.LightKeyType = GetInt(data, "type");
            result.LightKeyBeamType = GetInt(data, "beamType");
            result.PanTime = GetDecimal(data, "panTime");
            result.PanRange = GetDecimal(data, "panRange");
            result.TiltRange = GetDecimal(data, "tiltRange");
            result.TiltCenter = GetDecimal(data, "tiltCenter");
            result.Comments = GetString(data, "comments");
            result.LightKeyBeamShape = GetInt(data, "beamShape");
            result.TiltTime = GetDecimal(data, "tiltTime");
            result.BeamSpread = GetDecimal(data, "beamSpread");
            result.LightKeyColorMergeMode = GetInt(data, "colorMergeMode");
            result.LightKeyIntensityMergeMode = GetInt(data, "intensityMergeMode");
            result.Personalities = new List<Personality>();
            // A missing personalities array leaves a null sequence here, and the null-forgiving
            // operator does not stop foreach from throwing NullReferenceException, so the array is
            // a precondition. Items that are not dictionaries are dropped by OfType.
            foreach (IDictionary<string, object?> personalityDict in GetArray(data, "personalities")?.OfType<IDictionary<string, object?>>()!)
            {
                // Only LXPersonality objects become personalities; any other class in the array is
                // skipped without a warning.
                if (GetClassName(personalityDict) != "LXPersonality")
                    continue;

                Personality personality = new Personality();
                personality.Channels = new List<FixtureChannel>();
                personality.Name = GetString(personalityDict, "customName");
                // As with personalities, a personality without a capabilities array makes this
                // loop throw.
                foreach (IDictionary<string, object?> capability in GetArray(personalityDict, "capabilities")?.OfType<IDictionary<string, object?>>()!)
                {
                    string? className = GetClassName(capability);
                    int? channel = GetInt(capability, "channel");
                    string? channelName = GetString(capability, "customName");
                    object?[]? settings = GetArray(capability, "settings");
                    // A capability lacking a channel number or a settings array is skipped
                    // entirely, before any channel is created for it.
                    if (settings == null || channel == null)
                        continue;

                    // Several capabilities may share one channel number. The first one's
                    // customName names the channel, and later ones only add ranges to it.
                    FixtureChannel? channelResult = personality.Channels.FirstOrDefault(x => x.Channel == channel.Value);
                    if (channelResult == null)
                    {
                        channelResult = new FixtureChannel();
                        channelResult.Name = channelName;
                        channelResult.Channel = channel ?? 0;
                        channelResult.Ranges = new List<FixtureChannelRangeInt>();
                        personality.Channels.Add(channelResult);
                    }

                    // Each setting dictionary adds at most one range to the channel; settings that
                    // are not dictionaries are dropped.
                    foreach (IDictionary<string, object?> setting in settings.OfType<IDictionary<string, object?>>())
                    {
                        string? settingClassName = GetClassName(setting);
                        (int, int)? rangeTuple = GetRange(setting);
                        
                        // With no range in the setting, the range spans the whole 0 to 255 byte
                        // span; file values are narrowed to byte with a plain cast.
                        byte rangeStart = (byte)(rangeTuple?.Item1 ?? 0);
                        byte rangeEnd = (byte)(rangeTuple?.Item2 ?? 255);
                        if (settingClassName == "LXSetting")
                        {
                            // The function is chosen by the capability's class name, not the
                            // setting's, while the setting's params dictionary supplies the
                            // details such as names and flags.
                            Dictionary<string, object?>? valueDict = GetDictionary(setting, "params");
                            (FixtureRange Range, FixtureFunctions Function, bool IsFine)? fixtureChannel = GetFixtureChannel(log, className!, valueDict!);
                            if (fixtureChannel != null)
                            {
                                // GetFixtureChannel builds a new range and leaves Start and End
                                // unset; they are filled here from the setting.
                                FixtureRange fixtureRange = fixtureChannel.Value.Range;
                                fixtureRange.Start = rangeStart;
                                fixtureRange.End = rangeEnd;

                                channelResult.Ranges.Add(new FixtureChannelRangeInt(fixtureChannel.Value.Function, fixtureRange, fixtureChannel.Value.IsFine));
                            }
                        }
                        else
                        { 
                            // Settings of any class other than LXSetting are logged and add no
                            // range.
                            log.LogWarning("Unknown setting class: {ClassName}", settingClassName);
                        }
                    }
                }

                // Sorting after all capabilities are read puts channels in number order regardless
                // of their order in the file.
                personality.Channels = personality.Channels.OrderBy(x => x.Channel).ToList();
                if (string.IsNullOrEmpty(personality.Name))
                {
                    // Unnamed personalities are named by channel count and numbered by how many
                    // earlier names start with that text. Three unnamed 4-channel personalities
                    // become "4Ch", "4Ch #2" and "4Ch #3". A named personality starting with "4Ch"
                    // also adds to the count.
                    string personalityName = $"{personality.Channels.Count}Ch";
                    int count = result.Personalities.Count(x => x.Name?.StartsWith(personalityName) == true);
                    if (count > 0)
                        personalityName += $" #{count + 1}";

                    personality.Name = personalityName;
                }

                result.Personalities.Add(personality);
            }
            
            return result;
        }

        /// <summary>
        /// Maps a capability class name to a function and a fine flag, with optional range details
        /// from parameters. Null means no range is added. That happens for classes listed but not
        /// mapped, for unknown classes and for unknown sub-values, and the last two are logged.
        /// </summary>
        private static (FixtureRange Range, FixtureFunctions Function, bool IsFine)? GetFixtureChannel(ILogger log, string className, IDictionary<string, object?> parameters)
        {
            switch (className)
            {
                case "LXColorComponentCapability":
                {
                    string? componentName = GetString(parameters, "componentName");

                    bool isFine = false;
                    FixtureFunctions? func = null;
                    // Each "Fine" component name maps to the same function as its coarse name,
                    // with isFine set; for example "RedFine" gives Red, fine. An unknown or
                    // missing name is logged and falls through to null.
                    switch (componentName)
                    {
                        case "Red":
                            func = FixtureFunctions.Red;
                            break;
                        case "Green":
                            func = FixtureFunctions.Green;
                            break;
                        case "Blue":
                            func = FixtureFunctions.Blue;
                            break;
                        case "CoolWhite":
                            func = FixtureFunctions.CoolWhite;
                            break;
                        case "WarmWhite":
                            func = FixtureFunctions.WarmWhite;
                            break;
                        case "Amber":
                            func = FixtureFunctions.Amber;
                            break;
                        case "RedFine":
                            func = FixtureFunctions.Red;
                            isFine = true;
                            break;
                        case "GreenFine":
                            func = FixtureFunctions.Green;
                            isFine = true;
                            break;
                        case "BlueFine":
                            func = FixtureFunctions.Blue;
                            isFine = true;
                            break;
                        case "CoolWhiteFine":
                            func = FixtureFunctions.CoolWhite;
                            isFine = true;
                            break;
                        case "WarmWhiteFine":
                            func = FixtureFunctions.WarmWhite;
                            isFine = true;
                            break;
                        case "AmberFine":
                            func = FixtureFunctions.Amber;
                            isFine = true;
                            break;
                        case "Lime":
                            func = FixtureFunctions.Lime;
                            break;
                        case "LimeFine":
                            func = FixtureFunctions.Lime;
                            isFine = true;
                            break;
                        default:
                            log.LogWarning("Unknown component: {ComponentName}", componentName);
                            break;
                    }

                    if (func != null)
                        return (new FixtureRange(), func.Value, isFine);
                    break;
                }
                
                case "LXShutterStrobeCapability":
                {
                    int? mode = GetInt(parameters, "mode");
                    int? style = GetInt(parameters, "style");
                    int? speedMin = GetInt(parameters, "minSpeed");
                    int? speedMax = GetInt(parameters, "maxSpeed");
                    // The numeric mode alone picks the strobe function; for example mode 10 gives
                    // Strobing. Any other value, including a missing mode, is logged and gives
                    // null.
                    switch (mode)
                    {
                        case 0:
                            return (new FixtureRange(), FixtureFunctions.SoundStrobing, false);
                        case 1:
                            return (new FixtureRange(), FixtureFunctions.SmoothStrobing, false);
                        case 2:
                            return (new FixtureRange(), FixtureFunctions.Flicker, false);
                        case 3:
                            return (new FixtureRange(), FixtureFunctions.RandomStrobing, false);
                        case 4:
                            return (new FixtureRange(), FixtureFunctions.RandomPulse, false);
                        case 5:
                            return (new FixtureRange(), FixtureFunctions.RandomStrobingEffect, false);
                        case 10:
                            return (new FixtureRange(), FixtureFunctions.Strobing, false);
                        case 20:
                            return (new FixtureRange(), FixtureFunctions.SpeedOfStrobingEffect, false);
                        default:
                            log.LogWarning("Unknown strobe mode: {StrobeMode}", mode);
                            break;
                    }

                    break;
                }

                // Carries the setting's name and its default and continuous flags; a missing flag
                // stays null rather than false.
                case "LXCustomCapability":
                    return (new FixtureRange
                    {
                        Name = GetString(parameters, "name"),
                        Default = GetBool(parameters, "default"),
                        Continuous = GetBool(parameters, "continuous")
                    }, FixtureFunctions.Custom, false);

                case "LXTiltCapability":
                    return (new FixtureRange(), FixtureFunctions.TiltNormal, false);

                case "LXTiltFineCapability":
                    return (new FixtureRange(), FixtureFunctions.TiltNormal, true);

                case "LXIntensityFineCapability":
                    return (new FixtureRange(), FixtureFunctions.Dimmer, true);

                case "LXPanCapability":
                    return (new FixtureRange(), FixtureFunctions.PanNormal, false);

                case "LXPanFineCapability":
                    return (new FixtureRange(), FixtureFunctions.PanNormal, true);

                case "LXFocusCapability":
                    return (new FixtureRange(), FixtureFunctions.Focus, false);

                case "LXIntensityCapability":
                    return (new FixtureRange(), FixtureFunctions.Dimmer, false);

                // Only the setting's name is kept in the range.
                case "LXCommandCapability":
                    return (new FixtureRange
                    {
                        Name = GetString(parameters, "name")
                    }, FixtureFunctions.Ccw, false);

                // Only mode 1 marks the range continuous; any other or missing mode gives false.
                // Direction is passed through as read.
                case "LXColorWheelCapability":
                {
                    int? mode = GetInt(parameters, "mode");
                    int? direction = GetInt(parameters, "direction");
                    return (new FixtureRange
                    {
                        Name = GetString(parameters, "name"),
                        Direction = direction,
                        Continuous = mode == 1,
                    }, FixtureFunctions.Color, false);
                }

                case "LXFogCapability":
                    return (new FixtureRange(), FixtureFunctions.FogOutput, false);

                // A missing "on" flag gives null, so the setting adds no range; true and false
                // give ranges named "On" and "Off".
                case "LXOnOffCapability":
                {
                    bool? on = GetBool(parameters, "on");
                    if (on == null)
                        break;

                    return (new FixtureRange
                    {
                        Name = on == true ? "On" : "Off",
                        SwitchOn = on
                    }, FixtureFunctions.OnOff, false);
                }

                case "LXZoomCapability":
                    return (new FixtureRange(), FixtureFunctions.Zoom, false);

                // Only on == true maps to a strike; false or a missing flag both map to a douse.
                case "LXLampCapability":
                {
                    bool? on = GetBool(parameters, "on");
                    if (on == true)
                    {
                        return (new FixtureRange(), FixtureFunctions.LampStrike, false);
                    }

                    return (new FixtureRange(), FixtureFunctions.LampDouse, false);
                }

                // These known classes, down to LXColorFilterCapability, give null without a
                // warning, unlike the unknown classes in the default case.
                case "LXPrismRotationCapability":
                    break;

                case "LXPrismAngleCapability":
                    break;

                case "LXGoboCapability":
                    break;

                case "LXPrismCapability":
                    break;

                case "LXColorFilterCapability":
                    break;

                // Unrecognised capability classes, including a null class name, are logged here
                // and give null.
                default:
                    log.LogWarning("Unknown class: {ClassName}", className);
                    break;
            }

            return null;
        }
    }
}
