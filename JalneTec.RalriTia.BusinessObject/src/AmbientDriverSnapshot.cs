/*
 * Captures a FixtureDriver's intensity, color, custom and effect modifier values as plain settable
 * properties that a serializer can read and write. The driver constructor copies values out, and
 * ToDriver builds a fresh driver from them. FixtureState keeps these snapshots per driver ID.
 */
using System.Collections.Generic;


namespace JalneTec.RalriTia.BusinessObject
{
    /// <summary>
    /// A serializable snapshot of a single FixtureDriver's modifiers.
    /// </summary>
    public class AmbientDriverSnapshot
    {
        public double Intensity { get; set; }
        public int? IntensityPresetId { get; set; }
        public string? IntensityPresetCode { get; set; }

        public int? ColorPresetId { get; set; }
        public string? ColorPresetCode { get; set; }

        public double Red { get; set; }
        public double Green { get; set; }
        public double Blue { get; set; }
        public double Amber { get; set; }
        public double White { get; set; }
        public double CoolWhite { get; set; }
        public double WarmWhite { get; set; }
        public double UltraViolet { get; set; }

        public int? CustomPresetId { get; set; }
        public string? CustomPresetCode { get; set; }
        public Dictionary<string, double>? CustomValues { get; set; }

        public int? EffectId { get; set; }
        /// <summary>
        /// Defaults to 1.0, so a snapshot created with the parameterless constructor and never
        /// given a value restores at full effect dimmer rather than zero.
        /// </summary>
        public double EffectDimmer { get; set; } = 1.0;

        public AmbientDriverSnapshot() { }

        /// <summary>
        /// Reads every modifier of the driver, so the driver and each of its four modifiers must be
        /// non-null.
        /// </summary>
        public AmbientDriverSnapshot(FixtureDriver driver)
        {
            IntensityPresetId = driver.IntensityModifier.PresetId;
            IntensityPresetCode = driver.IntensityModifier.PresetCode;
            Intensity = driver.IntensityModifier.Intensity;

            ColorPresetId = driver.ColorModifier.PresetId;
            ColorPresetCode = driver.ColorModifier.PresetCode;
            Red = driver.ColorModifier.Red;
            Green = driver.ColorModifier.Green;
            Blue = driver.ColorModifier.Blue;
            Amber = driver.ColorModifier.Amber;
            White = driver.ColorModifier.White;
            CoolWhite = driver.ColorModifier.CoolWhite;
            WarmWhite = driver.ColorModifier.WarmWhite;
            UltraViolet = driver.ColorModifier.UltraViolet;

            CustomPresetId = driver.CustomModifier.PresetId;
            CustomPresetCode = driver.CustomModifier.PresetCode;
            // An empty custom value set stays null instead of becoming an empty dictionary, which
            // keeps the serialized form small; ToDriver treats null as nothing to restore.
            var customValues = driver.CustomModifier.Values;
            if (customValues.Count > 0)
                CustomValues = new Dictionary<string, double>(customValues);

            EffectId = driver.EffectModifier.EffectId;
            EffectDimmer = driver.EffectModifier.Dimmer;
        }

        /// <summary>
        /// Returns a new FixtureDriver rather than updating an existing one, so a caller that needs
        /// to replace a live driver must swap in the returned instance itself.
        /// </summary>
        public FixtureDriver ToDriver()
        {
            var driver = new FixtureDriver();

            driver.IntensityModifier.PresetId = IntensityPresetId;
            driver.IntensityModifier.PresetCode = IntensityPresetCode;
            driver.IntensityModifier.Intensity = Intensity;

            driver.ColorModifier.PresetId = ColorPresetId;
            driver.ColorModifier.PresetCode = ColorPresetCode;
            driver.ColorModifier.Red = Red;
            driver.ColorModifier.Green = Green;
            driver.ColorModifier.Blue = Blue;
            driver.ColorModifier.Amber = Amber;
            driver.ColorModifier.White = White;
            driver.ColorModifier.CoolWhite = CoolWhite;
            driver.ColorModifier.WarmWhite = WarmWhite;
            driver.ColorModifier.UltraViolet = UltraViolet;

            driver.CustomModifier.PresetId = CustomPresetId;
            driver.CustomModifier.PresetCode = CustomPresetCode;
            // Custom values go in one at a time through SetValue, which adds entries to the new
            // driver's custom modifier; a null CustomValues leaves that modifier as a new
            // FixtureDriver creates it.
            if (CustomValues != null)
            {
                foreach (var kvp in CustomValues)
                    driver.CustomModifier.SetValue(kvp.Key, kvp.Value);
            }

            driver.EffectModifier.EffectId = EffectId;
            driver.EffectModifier.Dimmer = EffectDimmer;

            return driver;
        }
    }
}
