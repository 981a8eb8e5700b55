using System.Collections.Generic;
using Newtonsoft.Json;

namespace JalneTec.RalriTia.BusinessObject
{
    public class InputMapping
    {
        public int InputMappingId { get; set; }
        public string? Name { get; set; }
        /// <summary>
        /// JSON object: input universe id to cosmos id
        /// </summary>
        public string? Value { get; set; }

        /// <summary>
        /// All mappings in one: input universe id to cosmos id, a later mapping wins
        /// </summary>
        public static IDictionary<int, int> GetInputMapping(IEnumerable<InputMapping> inputMappings)
        {
            var result = new Dictionary<int, int>();
            foreach (var mapping in inputMappings)
            {
                if (string.IsNullOrEmpty(mapping.Value))
                    continue;
                foreach (var kv in JsonConvert.DeserializeObject<Dictionary<int, int>>(mapping.Value) ?? new())
                    result[kv.Key] = kv.Value;
            }
            return result;
        }
    }
}
