/*
 * Holds one fixture's intensity, nine primary color levels, and extra named function values, and
 * reports each change through a reactive stream of property names. The setters and SetOther push a
 * name into a shared Subject, while SetFrom writes the backing fields directly and only returns
 * whether anything changed. GetFaderData pairs this modifier's values with a destination
 * modifier's values for a list of function IDs, using cached upper-case accessors for the primary
 * functions. GetValue and SetValue route SingleFixtureFunction requests to the primary properties
 * or to Others. GetPersonality builds a nine-channel personality in the same order as the primary
 * properties.
 */
using JalneTec.PresetData.Types.Fixture;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;

namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// Stores intensity and color of a single fixture
    /// </summary>
    public class FixtureModifier
    {

        private double intensity;
        private double red;
        private double green;
        private double blue;
        private double amber;
        private double white;
        private double coolWhite;
        private double warmWhite;
        private double ultraViolet;

        /// <summary>
        /// The one subject that every setter, SetOther and Reset publish to; ValueChanged exposes
        /// it read-only, so subscribers cannot push their own names.
        /// </summary>
        private System.Reactive.Subjects.ISubject<string> valueChangedSubject = new System.Reactive.Subjects.Subject<string>();

        public double Intensity
        {
            get { return intensity; }
            set
            {
                // Comparing before assigning keeps the subject silent when a value is written
                // unchanged; for example, setting Intensity to 0.5 twice sends one notification.
                if (intensity != value)
                {
                    intensity = value;
                    valueChangedSubject.OnNext(nameof(Intensity));
                }
            }
        }

        public double Red
        {
            get { return red; }
            set
            {
                if (red != value)
                {
                    red = value;
                    valueChangedSubject.OnNext(nameof(Red));
                }
            }
        }
        public double Green
        {
            get { return green; }
            set
            {
                if (green != value)
                {
                    green = value;
                    valueChangedSubject.OnNext(nameof(Green));
                }
            }
        }
        public double Blue
        {
            get { return blue; }
            set
            {
                if (blue != value)
                {
                    blue = value;
                    valueChangedSubject.OnNext(nameof(Blue));
                }
            }
        }
        public double Amber
        {
            get { return amber; }
            set
            {
                if (amber != value)
                {
                    amber = value;
                    valueChangedSubject.OnNext(nameof(Amber));
                }
            }
        }
        public double White
        {
            get { return white; }
            set
            {
                if (white != value)
                {
                    white = value;
                    valueChangedSubject.OnNext(nameof(White));
                }
            }
        }
        public double CoolWhite
        {
            get { return coolWhite; }
            set
            {
                if (coolWhite != value)
                {
                    coolWhite = value;
                    valueChangedSubject.OnNext(nameof(CoolWhite));
                }
            }
        }

        public double WarmWhite
        {
            get { return warmWhite; }
            set
            {
                if (warmWhite != value)
                {
                    warmWhite = value;
                    valueChangedSubject.OnNext(nameof(WarmWhite));
                }
            }
        }
        public double UltraViolet
        {
            get { return ultraViolet; }
            set
            {
                if (ultraViolet != value)
                {
                    ultraViolet = value;
                    valueChangedSubject.OnNext(nameof(UltraViolet));
                }
            }
        }

        /// <summary>
        /// A plain auto-property that sends no notification when it changes; Reset sets it to false
        /// and the copy constructor copies it, but SetFrom leaves it untouched.
        /// </summary>
        public bool IsEmpty { get; set; }

        /// <summary>
        /// Holds values for functions other than the nine primary ones, keyed by function ID; all
        /// such changes are reported under the single name "Others".
        /// </summary>
        public Dictionary<string, double> Others { get; set; } = new Dictionary<string, double>();

        public double? GetOther(string functionId)
        {
            if (Others.TryGetValue(functionId, out double value))
            {
                return value;
            }
            return null;
        }

        /// <summary>
        /// Unlike the primary setters, this notifies even when the stored value is already equal.
        /// </summary>
        public void SetOther(string functionId, double value)
        {
            Others[functionId] = value;
            valueChangedSubject.OnNext(nameof(Others));
        }

        public IObservable<string> ValueChanged => valueChangedSubject.AsObservable();

        public FixtureModifier() { }

        /// <summary>
        /// Copies go through the public setters, so the new instance's subject fires once per
        /// non-zero value. No subscriber can exist yet, so nobody receives those notifications.
        /// Others entries are copied into the new dictionary, not shared.
        /// </summary>
        public FixtureModifier(FixtureModifier source)
        {
            IsEmpty = source.IsEmpty;
            Intensity = source.Intensity;
            Red = source.Red;
            Green = source.Green;
            Blue = source.Blue;
            Amber = source.Amber;
            White = source.White;
            CoolWhite = source.CoolWhite;
            WarmWhite = source.WarmWhite;
            UltraViolet = source.UltraViolet;

            if (source.Others != null)
            {
                foreach (var kvp in source.Others)
                {
                    Others[kvp.Key] = kvp.Value;
                }
            }
        }

        /// <summary>
        /// Each primary property that was non-zero raises its own notification. Others raises one
        /// more only when it had entries, so resetting an already-zero modifier publishes nothing.
        /// </summary>
        public void Reset()
        {
            Intensity = 0;

            Red = 0;
            Green = 0;
            Blue = 0;
            Amber = 0;
            White = 0;
            CoolWhite = 0;
            WarmWhite = 0;
            UltraViolet = 0;
            IsEmpty = false;

            if (Others.Count > 0)
            {
                Others.Clear();
                valueChangedSubject.OnNext(nameof(Others));
            }
        }

        /// <summary>
        /// Copies all values from <paramref name="input"/> into this modifier,
        /// overwriting existing values.
        /// Preserves the <see cref="valueChangedSubject"/> field, unlike copy construction.
        /// Compare to <see cref="FixtureModifier(FixtureModifier)"/> which creates a new instance.
        /// </summary>
        /// <param name="input">The modifier to copy values from.</param>
        /// <returns><c>true</c> if any value changed; <c>false</c> if all values were already equal.</returns>
        public bool SetFrom(FixtureModifier input)
        {
            // Writes fields, not properties, so no ValueChanged notification is published. The
            // caller must use the returned flag to decide whether to react.
            bool changed = false;

            if (intensity != input.Intensity) { intensity = input.Intensity; changed = true; }
            if (red != input.Red) { red = input.Red; changed = true; }
            if (green != input.Green) { green = input.Green; changed = true; }
            if (blue != input.Blue) { blue = input.Blue; changed = true; }
            if (amber != input.Amber) { amber = input.Amber; changed = true; }
            if (white != input.White) { white = input.White; changed = true; }
            if (coolWhite != input.CoolWhite) { coolWhite = input.CoolWhite; changed = true; }
            if (warmWhite != input.WarmWhite) { warmWhite = input.WarmWhite; changed = true; }
            if (ultraViolet != input.UltraViolet) { ultraViolet = input.UltraViolet; changed = true; }

            var inputOthers = input.Others;
            // A null or empty input dictionary both mean no extra functions, so the else branch
            // below clears any local entries.
            if (inputOthers != null && inputOthers.Count > 0)
            {
                foreach (var kvp in inputOthers)
                {
                    // Adds missing keys and overwrites differing values. Example: this has {A:1,
                    // B:2} and input has {A:1, C:3}; C is added here, B is removed below, and the
                    // method returns true.
                    if (!Others.TryGetValue(kvp.Key, out double existing) || existing != kvp.Value)
                    {
                        Others[kvp.Key] = kvp.Value;
                        changed = true;
                    }
                }

                // Keys are copied into a list first because removing from a Dictionary while
                // enumerating its live key collection throws.
                foreach (var key in Others.Keys.ToList())
                {
                    if (!inputOthers.ContainsKey(key))
                    {
                        Others.Remove(key);
                        changed = true;
                    }
                }
            }
            else if (Others.Count > 0)
            {
                Others.Clear();
                changed = true;
            }

            return changed;
        }

        // Cached get/set accessors keyed by upper-case function name
        private Dictionary<string, (Func<double> get, Action<double> set)>? primaryFunctionAccessors;
        
        /// <summary>
        /// Built lazily once per instance. Each entry's lambdas close over this instance, so the
        /// dictionary belongs to it and must not be shared with another modifier.
        /// </summary>
        private Dictionary<string, (Func<double> get, Action<double> set)> GetPrimaryFunctionAccessors()
        {
            return primaryFunctionAccessors ??= new Dictionary<string, (Func<double> get, Action<double> set)>
            {
                // Keys are the enum names upper-cased, such as "COOLWHITE", so callers of
                // GetFaderData must pass primary function IDs in that form or they fall through to
                // Others.
                [FixtureFunctions.Intensity.ToString().ToUpper()] = (() => Intensity, v => Intensity = v),
                [FixtureFunctions.Red.ToString().ToUpper()] = (() => Red, v => Red = v),
                [FixtureFunctions.Green.ToString().ToUpper()] = (() => Green, v => Green = v),
                [FixtureFunctions.Blue.ToString().ToUpper()] = (() => Blue, v => Blue = v),
                [FixtureFunctions.White.ToString().ToUpper()] = (() => White, v => White = v),
                [FixtureFunctions.CoolWhite.ToString().ToUpper()] = (() => CoolWhite, v => CoolWhite = v),
                [FixtureFunctions.WarmWhite.ToString().ToUpper()] = (() => WarmWhite, v => WarmWhite = v),
                [FixtureFunctions.Amber.ToString().ToUpper()] = (() => Amber, v => Amber = v),
                [FixtureFunctions.UltraViolet.ToString().ToUpper()] = (() => UltraViolet, v => UltraViolet = v),
            };
        }

        /// <summary>
        /// Returns one entry per requested function whose value differs between this modifier and
        /// the destination. Each entry holds the current value, the target value and a setter on
        /// this instance, so a fade can step this modifier toward the destination. Equal values are
        /// skipped entirely. Example: with IDs {"RED", "GOBO"}, Red 0.2 here and 0.7 there, and
        /// GOBO absent on both sides, only (0.2, 0.7, Red setter) is returned.
        /// </summary>
        public IList<(double value, double destinationValue, Action<double> set)> GetFaderData(FixtureModifier destination, HashSet<string> functionIds)
        {
            var result = new List<(double value, double destinationValue, Action<double> set)>();
            var srcAccessors = GetPrimaryFunctionAccessors();
            var dstAccessors = destination.GetPrimaryFunctionAccessors();

            foreach (var functionId in functionIds)
            {
                if (srcAccessors.TryGetValue(functionId, out var src) && dstAccessors.TryGetValue(functionId, out var dst))
                {
                    double value = src.get();
                    double destinationValue = dst.get();
                    if (value != destinationValue)
                    {
                        result.Add((value, destinationValue, src.set));
                    }
                }
                else
                {
                    // A function missing from Others counts as 0.0 on either side, so a fade can
                    // start from or end at zero for a function that has never been set.
                    double value = GetOther(functionId) ?? 0.0;
                    double destinationValue = destination.GetOther(functionId) ?? 0.0;
                    if (value != destinationValue)
                    {
                        // The lambda captures functionId from the foreach loop. C# gives each
                        // iteration its own variable, so each setter writes its own key.
                        result.Add((value, destinationValue, v => SetOther(functionId, v)));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses a single default FixtureRange with no fine flag, so each generated channel covers
        /// the full byte range of one function.
        /// </summary>
        private FixtureChannel GetFixtureChannel(int channelId, FixtureFunctions function)
        {
            return new FixtureChannel
            {
                Channel = channelId,
                Ranges = new List<FixtureChannelRangeInt>(1)
                {
                    new FixtureChannelRangeInt(function, new FixtureRange(), false)
                }
            };
        }

        /// <summary>
        /// Channel numbers come from the list count before each add, giving 1 for Intensity through
        /// 9 for UltraViolet, in the same order as the properties. Inserting a line shifts every
        /// later channel.
        /// </summary>
        public Personality GetPersonality()
        {
            var channels = new List<FixtureChannel>();
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.Intensity));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.Red));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.Green));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.Blue));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.Amber));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.White));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.CoolWhite));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.WarmWhite));
            channels.Add(GetFixtureChannel(channels.Count + 1, FixtureFunctions.UltraViolet));
            return new Personality
            {
                Name = "Generated from Modifier",
                Channels = channels
            };
        }

        /// <summary>
        /// Primary functions are chosen by the enum value; any other function is looked up in
        /// Others by input.Id and returns null when it has never been set.
        /// </summary>
        public double? GetValue(SingleFixtureFunction input)
        {
            switch (input.Function)
            {
                case FixtureFunctions.Intensity:
                    return Intensity;
                case FixtureFunctions.Red:
                    return Red;
                case FixtureFunctions.Green:
                    return Green;
                case FixtureFunctions.Blue:
                    return Blue;
                case FixtureFunctions.White:
                    return White;
                case FixtureFunctions.CoolWhite:
                    return CoolWhite;
                case FixtureFunctions.WarmWhite:
                    return WarmWhite;
                case FixtureFunctions.Amber:
                    return Amber;
                case FixtureFunctions.UltraViolet:
                    return UltraViolet;
                default:
                    return GetOther(input.Id);
            }
        }

        /// <summary>
        /// Mirrors GetValue: non-primary functions are stored under input.Id, so a later GetValue
        /// with the same Id reads them back.
        /// </summary>
        public void SetValue(SingleFixtureFunction input, double value)
        {
            switch (input.Function)
            {
                case FixtureFunctions.Intensity:
                    Intensity=value;
                    break;
                case FixtureFunctions.Red:
                    Red = value;
                    break;
                case FixtureFunctions.Green:
                    Green = value;
                    break;
                case FixtureFunctions.Blue:
                    Blue = value;
                    break;
                case FixtureFunctions.White:
                    White = value;
                    break;
                case FixtureFunctions.CoolWhite:
                    CoolWhite = value;
                    break;
                case FixtureFunctions.WarmWhite:
                    WarmWhite = value;
                    break;
                case FixtureFunctions.Amber:
                    Amber = value;
                    break;
                case FixtureFunctions.UltraViolet:
                    UltraViolet = value;
                    break;
                default:
                    SetOther(input.Id, value);
                    break;
            }
        }

    }
}
