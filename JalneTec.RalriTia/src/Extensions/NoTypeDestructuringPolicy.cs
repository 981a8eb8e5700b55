/*
 * Serilog destructuring policy that serialises any non-null object with Json.NET, without type
 * names and with enums written as strings through UpperCaseNamingStrategy. It then rebuilds the
 * parsed JSON tree as Serilog values: objects become structures without a type tag, arrays become
 * sequences and leaves become scalars. Because it always returns true, later destructuring
 * policies never see a value this one receives.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Core;
using Serilog.Events;
using System.Linq;

namespace JalneTec.RalriTia.Extensions;

public class NoTypeDestructuringPolicy : IDestructuringPolicy
{
    private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.None,
        Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter(new JalneTec.RalriTia.Common.UpperCaseNamingStrategy(), true) }
    };

    public bool TryDestructure(object value, ILogEventPropertyValueFactory propertyValueFactory, out LogEventPropertyValue result)
    {
        if (value == null)
        {
            result = new ScalarValue(null);
            return true;
        }

        // Serialising first means the logged shape follows the object's JSON contract, including
        // any Json.NET attributes, rather than its raw properties.
        var json = JsonConvert.SerializeObject(value, SerializerSettings);
        var jToken = JToken.Parse(json);
        result = ConvertJTokenToLogEventPropertyValue(jToken, propertyValueFactory);
        return true;
    }

    private static LogEventPropertyValue ConvertJTokenToLogEventPropertyValue(JToken token, ILogEventPropertyValueFactory propertyValueFactory)
    {
        switch (token)
        {
            case JObject jObject:
                return new StructureValue(
                    jObject.Properties().Select(p => new LogEventProperty(p.Name, ConvertJTokenToLogEventPropertyValue(p.Value, propertyValueFactory))).ToList(),
                    null); // Explicitly pass null for the typeTag

            case JArray jArray:
                return new SequenceValue(jArray.Select(v => ConvertJTokenToLogEventPropertyValue(v, propertyValueFactory)).ToList());

            case JValue jValue:
                return new ScalarValue(jValue.Value);

            default:
                return new ScalarValue(null);
        }
    }
}
