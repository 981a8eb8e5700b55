/*
 * Custom function values keyed by function id, with an optional preset reference.
 */
using System.Collections.Generic;

namespace JalneTec.RalriTia.BusinessObject
{
    public class CustomModifier
    {
        public int? PresetId { get; set; }
        public string? PresetCode { get; set; }
        public Dictionary<string, double> Values { get; set; } = new();

        /// <summary>
        /// Adds or overwrites, so setting the same id twice keeps the last value.
        /// </summary>
        public void SetValue(string functionId, double value) => Values[functionId] = value;
    }
}
