using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalneTec.RalriTia.Services.Generated;

/// <summary>
/// Turns a value that crossed the link (JSON) back into the type the operation declares
/// </summary>
public static class RemotingArg
{
    public static readonly JsonSerializer Serializer = JsonSerializer.Create(new() { Converters = { new DataAccess.MillisecondsConverter() } });

    public static T? Arg<T>(object? value) => Arg(value, typeof(T)) is T t ? t : default;

    public static object? Arg(object? value, Type type) => value switch
    {
        null => null,
        JToken token => token.ToObject(type, Serializer),
        _ when type.IsInstanceOfType(value) => value,
        _ => JToken.FromObject(value, Serializer).ToObject(type, Serializer),
    };
}
