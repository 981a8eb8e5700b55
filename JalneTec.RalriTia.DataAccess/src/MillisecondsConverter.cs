using Newtonsoft.Json;
using UsefulDotNet.Unit;

namespace JalneTec.RalriTia.DataAccess
{
    /// <summary>
    /// Milliseconds has no setter Json.NET could fill, so it is kept as a plain number: in the show
    /// records' JSON and on the remote link.
    /// </summary>
    public class MillisecondsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(Milliseconds) || objectType == typeof(Milliseconds?);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer) =>
            reader.Value == null ? null : Milliseconds.FromMS(Convert.ToDouble(reader.Value));

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue(((Milliseconds)value!).InternalValue);
    }
}
