using Newtonsoft.Json;

namespace JalneTec.RalriTia.Services.Generated;

/// <summary>
/// Milliseconds has no setter Json.NET could fill, so on the link it is a plain number
/// </summary>
public class MillisecondsJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => objectType == typeof(Milliseconds) || objectType == typeof(Milliseconds?);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
        reader.Value == null ? null : Milliseconds.FromMS(Convert.ToDouble(reader.Value));

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue(((Milliseconds)value!).InternalValue);
}
