/*
 * Wraps the system time-and-date D-Bus service and the standard Peer, Introspectable and
 * Properties interfaces as thin proxies over a Tmds.DBus.Protocol connection. Each call takes a
 * message writer from the connection, writes a method-call header and arguments, and sends the
 * message with CallMethodAsync. When a reply is expected, a reader delegate parses its body. The
 * timedate1 proxy reads properties one at a time through Properties.Get or all together through
 * GetAll. The GetAll reply and PropertiesChanged signal bodies are decoded by timedate1Properties,
 * which records in bitmasks which properties arrived or were invalidated.
 */
#pragma warning disable nullable

namespace JalneTec.RalriTia.BalenaDBus
{
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

/// <summary>
/// The only public type here; it exposes just the NTP-synchronized query and keeps no connection or
/// proxy state between calls.
/// </summary>
public static class TimedateClient
{
    /// <summary>
    /// The inner call returns a plain bool, so the nullable result is never null on success; any
    /// D-Bus error surfaces as an exception from the awaited task.
    /// </summary>
    public static async Task<bool?> GetNTPStatus(DBusConnection connection)
    {
        // A new proxy is built on every call against the service's well-known bus name and object
        // path; creating it sends nothing, only the following call does.
        var proxy = new timedate1(connection, "org.freedesktop.timedate1", "/org/freedesktop/timedate1");
        // Sends Properties.Get("org.freedesktop.timedate1", "NTPSynchronized") and unwraps the
        // boolean from the returned variant.
        return await proxy.GetNTPSynchronizedAsync();
    }
}

/// <summary>
/// Proxy for the standard Peer interface, with one method-call builder per remote method.
/// </summary>
internal sealed class Peer : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.DBus.Peer";
    public Peer(DBusConnection connection, string destination, ObjectPath path) : base(connection, destination, path)
    { }

    /// <summary>
    /// No reply reader is passed, so the task only signals completion and carries no value.
    /// </summary>
    public Task PingAsync()
    {
        return Connection.CallMethodAsync(CreatePingMessage());
    }
    public Task<string> GetMachineIdAsync()
    {
        // The reader delegate ignores its state argument and reads the reply body as a single
        // string.
        return Connection.CallMethodAsync(CreateGetMachineIdMessage(), (Message m, object? s) => MessageReaders.Read_s(m), this);
    }

    private MessageBuffer CreatePingMessage()
    {
        var writer = Connection.GetMessageWriter();
        // The signature is null because Ping carries no arguments; a non-null signature would have
        // to match the written body.
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: null,
            member: "Ping");
        return writer.CreateMessage();
    }
    private MessageBuffer CreateGetMachineIdMessage()
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: null,
            member: "GetMachineId");
        return writer.CreateMessage();
    }
}

/// <summary>
/// Proxy for the standard Introspectable interface, whose only method returns a string.
/// </summary>
internal sealed class Introspectable : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.DBus.Introspectable";
    public Introspectable(DBusConnection connection, string destination, ObjectPath path) : base(connection, destination, path)
    { }

    public Task<string> IntrospectAsync()
    {
        // The reply body is one string, read with the same string reader the Peer proxy uses.
        return Connection.CallMethodAsync(CreateIntrospectMessage(), (Message m, object? s) => MessageReaders.Read_s(m), this);
    }

    private MessageBuffer CreateIntrospectMessage()
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: null,
            member: "Introspect");
        return writer.CreateMessage();
    }
}

/// <summary>
/// Generic proxy for the standard Properties interface, for callers that name the target interface
/// and property themselves.
/// </summary>
internal sealed class Properties : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.DBus.Properties";
    public Properties(DBusConnection connection, string destination, ObjectPath path) : base(connection, destination, path)
    { }

    /// <summary>
    /// The value comes back as an untyped variant; the caller must check its type.
    /// </summary>
    public Task<VariantValue> GetAsync(string interfaceName, string propertyName)
    {
        return Connection.CallMethodAsync(CreateGetMessage(interfaceName, propertyName), (Message m, object? s) => MessageReaders.Read_v(m), this);
    }
    /// <summary>
    /// The reply is read as a dictionary from property name to variant, so properties the caller
    /// does not know about are kept as well.
    /// </summary>
    public Task<Dictionary<string, VariantValue>> GetAllAsync(string interfaceName)
    {
        return Connection.CallMethodAsync(CreateGetAllMessage(interfaceName), (Message m, object? s) => MessageReaders.Read_aesv(m), this);
    }
    /// <summary>
    /// Only completion is reported, since no reader is supplied for the reply.
    /// </summary>
    public Task SetAsync(string interfaceName, string propertyName, VariantValue value)
    {
        return Connection.CallMethodAsync(CreateSetMessage(interfaceName, propertyName, value));
    }
    /// <summary>
    /// Subscribes to PropertiesChanged on this destination and path; the reader turns each signal
    /// body into the interface name, changed values and invalidated names. Disposing the returned
    /// object ends the subscription.
    /// </summary>
    public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, (string Interface, Dictionary<string, VariantValue> Changed, string[] Invalidated)> handler, bool emitOnCapturedContext = true, ObserverFlags flags = ObserverFlags.None)
        => Connection.WatchSignalAsync(Destination, Path, DBusInterfaceName, "PropertiesChanged", (Message m, object? s) => MessageReaders.Read_saesvas(m), handler, this, emitOnCapturedContext, flags);

    private MessageBuffer CreateGetMessage(string interfaceName, string propertyName)
    {
        var writer = Connection.GetMessageWriter();
        // The "ss" signature must describe exactly the two strings written next, in the same
        // order.
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "ss",
            member: "Get");
        writer.WriteString(interfaceName);
        writer.WriteString(propertyName);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateGetAllMessage(string interfaceName)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "s",
            member: "GetAll");
        writer.WriteString(interfaceName);
        return writer.CreateMessage();
    }
    /// <summary>
    /// Arguments are written in signature order "ssv": interface name, property name, then the
    /// value wrapped as a variant.
    /// </summary>
    private MessageBuffer CreateSetMessage(string interfaceName, string propertyName, VariantValue value)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "ssv",
            member: "Set");
        writer.WriteString(interfaceName);
        writer.WriteString(propertyName);
        writer.WriteVariant(value);
        return writer.CreateMessage();
    }
}

/// <summary>
/// Typed snapshot of the timedate1 properties. Each field is paired with one bit in __set so that a
/// value which was never received can be told apart from a default false or zero.
/// </summary>
internal sealed class timedate1Properties : Itimedate1Properties
{
    /// <summary>
    /// UnknownProperty is 0 and maps to no bit, which is why Flag subtracts one; names not listed
    /// here parse to it and are ignored.
    /// </summary>
    enum timedate1Property
    {
        UnknownProperty,
        Timezone,
        LocalRTC,
        CanNTP,
        NTP,
        NTPSynchronized,
        TimeUSec,
        RTCTimeUSec,
    }

    /// <summary>
    /// Bit per property that has been assigned, built up by the setters.
    /// </summary>
    private uint __set;
    /// <summary>
    /// Bit per property named in a signal's invalidated list; filled only by ReadFrom or
    /// SetInvalidated.
    /// </summary>
    private uint __invalidated;
    /// <summary>
    /// 127 is the seven low bits, one for each of the seven properties. A new enum member would
    /// need this mask widened or AreAllPropertiesSet could never succeed.
    /// </summary>
    const uint PropertiesAllSet = 127u;

    private string _timezone;
    private bool _localRTC;
    private bool _canNTP;
    private bool _ntp;
    private bool _ntpSynchronized;
    private ulong _timeUSec;
    private ulong _rtcTimeUSec;

    /// <summary>
    /// Being required, a caller using the public constructor must assign all seven properties in
    /// the initializer; CreateUninitialized gets around that so ReadFrom can fill them one by one.
    /// </summary>
    public required string Timezone
    {
        get
        {
            // Throws InvalidOperationException rather than returning a default field value for a
            // property the reply did not carry.
            EnsureSet(timedate1Property.Timezone);
            return _timezone;
        }
        set
        {
            _timezone = value;
            // Assigning marks the property as present even when the value equals the default, such
            // as false or 0.
            __set |= Flag(timedate1Property.Timezone);
        }
    }

    public required bool LocalRTC
    {
        get
        {
            EnsureSet(timedate1Property.LocalRTC);
            return _localRTC;
        }
        set
        {
            _localRTC = value;
            __set |= Flag(timedate1Property.LocalRTC);
        }
    }

    public required bool CanNTP
    {
        get
        {
            EnsureSet(timedate1Property.CanNTP);
            return _canNTP;
        }
        set
        {
            _canNTP = value;
            __set |= Flag(timedate1Property.CanNTP);
        }
    }

    public required bool NTP
    {
        get
        {
            EnsureSet(timedate1Property.NTP);
            return _ntp;
        }
        set
        {
            _ntp = value;
            __set |= Flag(timedate1Property.NTP);
        }
    }

    public required bool NTPSynchronized
    {
        get
        {
            EnsureSet(timedate1Property.NTPSynchronized);
            return _ntpSynchronized;
        }
        set
        {
            _ntpSynchronized = value;
            __set |= Flag(timedate1Property.NTPSynchronized);
        }
    }

    public required ulong TimeUSec
    {
        get
        {
            EnsureSet(timedate1Property.TimeUSec);
            return _timeUSec;
        }
        set
        {
            _timeUSec = value;
            __set |= Flag(timedate1Property.TimeUSec);
        }
    }

    public required ulong RTCTimeUSec
    {
        get
        {
            EnsureSet(timedate1Property.RTCTimeUSec);
            return _rtcTimeUSec;
        }
        set
        {
            _rtcTimeUSec = value;
            __set |= Flag(timedate1Property.RTCTimeUSec);
        }
    }

    /// <summary>
    /// Through the interface, an absent property reads as null instead of throwing, which suits
    /// partial snapshots built from change signals.
    /// </summary>
    string? Itimedate1Properties.Timezone { get { if (!IsSet(timedate1Property.Timezone)) return null; return _timezone; } }
    bool? Itimedate1Properties.LocalRTC { get { if (!IsSet(timedate1Property.LocalRTC)) return null; return _localRTC; } }
    bool? Itimedate1Properties.CanNTP { get { if (!IsSet(timedate1Property.CanNTP)) return null; return _canNTP; } }
    bool? Itimedate1Properties.NTP { get { if (!IsSet(timedate1Property.NTP)) return null; return _ntp; } }
    bool? Itimedate1Properties.NTPSynchronized { get { if (!IsSet(timedate1Property.NTPSynchronized)) return null; return _ntpSynchronized; } }
    ulong? Itimedate1Properties.TimeUSec { get { if (!IsSet(timedate1Property.TimeUSec)) return null; return _timeUSec; } }
    ulong? Itimedate1Properties.RTCTimeUSec { get { if (!IsSet(timedate1Property.RTCTimeUSec)) return null; return _rtcTimeUSec; } }

    /// <summary>
    /// A property counts as changed if a new value arrived or the service only invalidated it; for
    /// a GetAll snapshot this reduces to presence, since nothing is invalidated there.
    /// </summary>
    bool Itimedate1Properties.HasTimezoneChanged => IsSet(timedate1Property.Timezone) || IsInvalidated(timedate1Property.Timezone);
    bool Itimedate1Properties.HasLocalRTCChanged => IsSet(timedate1Property.LocalRTC) || IsInvalidated(timedate1Property.LocalRTC);
    bool Itimedate1Properties.HasCanNTPChanged => IsSet(timedate1Property.CanNTP) || IsInvalidated(timedate1Property.CanNTP);
    bool Itimedate1Properties.HasNTPChanged => IsSet(timedate1Property.NTP) || IsInvalidated(timedate1Property.NTP);
    bool Itimedate1Properties.HasNTPSynchronizedChanged => IsSet(timedate1Property.NTPSynchronized) || IsInvalidated(timedate1Property.NTPSynchronized);
    bool Itimedate1Properties.HasTimeUSecChanged => IsSet(timedate1Property.TimeUSec) || IsInvalidated(timedate1Property.TimeUSec);
    bool Itimedate1Properties.HasRTCTimeUSecChanged => IsSet(timedate1Property.RTCTimeUSec) || IsInvalidated(timedate1Property.RTCTimeUSec);

    /// <summary>
    /// Throws if any property is missing; otherwise returns the same instance, so calls can be
    /// chained.
    /// </summary>
    timedate1Properties Itimedate1Properties.EnsureAllPropertiesSet() { EnsureAllPropertiesSet(); return this; }

    public timedate1Properties()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets this constructor skip the required-member check; the unused bool
    /// only keeps its signature apart from the public constructor.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private timedate1Properties(bool _)
    {
    }

    public static timedate1Properties CreateUninitialized()
        => new timedate1Properties(default(bool));

    /// <summary>
    /// Shared guard for all seven public getters.
    /// </summary>
    private void EnsureSet(timedate1Property property)
    {
        if (!HasFlag(__set, property))
            throw new InvalidOperationException("Property is not set.");
    }

    /// <summary>
    /// Bit index is the enum value minus one, e.g. NTPSynchronized (5) gives 1u &lt;&lt; 4 = 16 and
    /// RTCTimeUSec (7) gives 64; UnknownProperty gives 0.
    /// </summary>
    private static uint Flag(timedate1Property property)
        => property == timedate1Property.UnknownProperty ? 0u : 1u << ((int)property - 1);

    /// <summary>
    /// The UnknownProperty test matters: with a zero flag the mask test would already be false, and
    /// this makes the intent explicit.
    /// </summary>
    private bool HasFlag(uint flags, timedate1Property property)
        => property != timedate1Property.UnknownProperty && ((flags & Flag(property)) != 0u);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static timedate1Property ParsePropertyName(string propertyName)
    {
        // Exact, case-sensitive match on the D-Bus property names; any other string yields
        // UnknownProperty.
        return propertyName switch
        {
            "Timezone" => timedate1Property.Timezone,
            "LocalRTC" => timedate1Property.LocalRTC,
            "CanNTP" => timedate1Property.CanNTP,
            "NTP" => timedate1Property.NTP,
            "NTPSynchronized" => timedate1Property.NTPSynchronized,
            "TimeUSec" => timedate1Property.TimeUSec,
            "RTCTimeUSec" => timedate1Property.RTCTimeUSec,
            _ => timedate1Property.UnknownProperty
        };
    }

    private bool IsSet(timedate1Property property)
        => HasFlag(__set, property);

    private bool IsInvalidated(timedate1Property property)
        => HasFlag(__invalidated, property);

    /// <summary>
    /// Unknown names are dropped so that no bit outside the known seven is ever set.
    /// </summary>
    private void SetInvalidated(timedate1Property property)
    {
        if (property != timedate1Property.UnknownProperty)
            __invalidated |= Flag(property);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetInvalidated(string propertyName)
        => SetInvalidated(ParsePropertyName(propertyName));

    /// <summary>
    /// Equality rather than a mask test; it works only while __set can hold nothing beyond the
    /// seven property bits, which the setters guarantee.
    /// </summary>
    public bool AreAllPropertiesSet()
        => __set == PropertiesAllSet;

    /// <summary>
    /// The hex in the message shows which bits arrived, e.g. 0x3f when only RTCTimeUSec (bit 64) is
    /// missing.
    /// </summary>
    public void EnsureAllPropertiesSet()
    {
        if (!AreAllPropertiesSet())
            throw new DBusUnexpectedValueException($"Not all properties have been set (0x{__set:x}).");
    }

    /// <summary>
    /// Parses an a{sv} dictionary and, when withInvalidated is true, a following array of names.
    /// Properties absent from the body stay unset, and a name repeated in the dictionary keeps the
    /// last value read.
    /// </summary>
    public static Itimedate1Properties ReadFrom(ref Reader reader, bool withInvalidated)
    {
        var properties = CreateUninitialized();
        // Each element of the array is a dict-entry struct of a name and a variant.
        var arrayEnd = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(arrayEnd))
        {
            // The name selects which typed field receives the variant's contents.
            switch (reader.ReadString())
            {
                case "Timezone":
                    // The variant's signature is read first and the expected type code is given,
                    // before its payload is read with the matching typed reader.
                    reader.ReadSignature("s"u8);
                    properties.Timezone = reader.ReadString();
                    break;
                case "LocalRTC":
                    reader.ReadSignature("b"u8);
                    properties.LocalRTC = reader.ReadBool();
                    break;
                case "CanNTP":
                    reader.ReadSignature("b"u8);
                    properties.CanNTP = reader.ReadBool();
                    break;
                case "NTP":
                    reader.ReadSignature("b"u8);
                    properties.NTP = reader.ReadBool();
                    break;
                case "NTPSynchronized":
                    reader.ReadSignature("b"u8);
                    properties.NTPSynchronized = reader.ReadBool();
                    break;
                case "TimeUSec":
                    reader.ReadSignature("t"u8);
                    properties.TimeUSec = reader.ReadUInt64();
                    break;
                case "RTCTimeUSec":
                    reader.ReadSignature("t"u8);
                    properties.RTCTimeUSec = reader.ReadUInt64();
                    break;
                // Unknown names still have their variant consumed, so the reader stays aligned on
                // the next dictionary entry.
                default:
                    reader.ReadVariantValue();
                    break;
            }
        }
        // Only PropertiesChanged bodies carry the trailing invalidated-names array; a GetAll reply
        // ends after the dictionary.
        if (withInvalidated)
        {
            arrayEnd = reader.ReadArrayStart(DBusType.String);
            while (reader.HasNext(arrayEnd))
            {
                // Invalidated names set only the invalidated bit; they do not touch __set, so the
                // value getters still treat them as absent.
                switch (reader.ReadString())
                {
                    case "Timezone":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.Timezone);
                        break;
                    case "LocalRTC":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.LocalRTC);
                        break;
                    case "CanNTP":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.CanNTP);
                        break;
                    case "NTP":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.NTP);
                        break;
                    case "NTPSynchronized":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.NTPSynchronized);
                        break;
                    case "TimeUSec":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.TimeUSec);
                        break;
                    case "RTCTimeUSec":
                        properties.__invalidated |= Flag(timedate1Properties.timedate1Property.RTCTimeUSec);
                        break;
                    // Unrecognised invalidated names are skipped without error.
                    default:
                        break;
                }
            }
        }
        return properties;
    }
}

/// <summary>
/// Proxy for the time-and-date service interface. Setters call its methods, and property getters go
/// through the Properties interface with this interface's name as the first argument.
/// </summary>
internal sealed class timedate1 : DBusObject
{
    public const string DBusInterfaceName = "org.freedesktop.timedate1";
    public timedate1(DBusConnection connection, string destination, ObjectPath path) : base(connection, destination, path)
    { }

    /// <summary>
    /// Maps to the "xbb" call: a signed 64-bit microsecond value followed by the two flags, written
    /// in that order.
    /// </summary>
    public Task SetTimeAsync(long usecUtc, bool relative, bool interactive)
    {
        return Connection.CallMethodAsync(CreateSetTimeMessage(usecUtc, relative, interactive));
    }
    public Task SetTimezoneAsync(string timezone, bool interactive)
    {
        return Connection.CallMethodAsync(CreateSetTimezoneMessage(timezone, interactive));
    }
    public Task SetLocalRTCAsync(bool localRtc, bool fixSystem, bool interactive)
    {
        return Connection.CallMethodAsync(CreateSetLocalRTCMessage(localRtc, fixSystem, interactive));
    }
    public Task SetNTPAsync(bool useNtp, bool interactive)
    {
        return Connection.CallMethodAsync(CreateSetNTPMessage(useNtp, interactive));
    }
    public Task<string[]> ListTimezonesAsync()
    {
        return Connection.CallMethodAsync(CreateListTimezonesMessage(), (Message m, object? s) => MessageReaders.Read_as(m), this);
    }
    /// <summary>
    /// Each single-property getter reuses CreateGetPropertyMessage with a different name and a
    /// reader that unwraps the variant as the expected type (string, boolean or unsigned 64-bit); a
    /// variant of another type would not match that reader.
    /// </summary>
    public Task<string> GetTimezoneAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("Timezone"), (Message m, object? s) => MessageReaders.Read_v_s(m), this);
    public Task<bool> GetLocalRTCAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("LocalRTC"), (Message m, object? s) => MessageReaders.Read_v_b(m), this);
    public Task<bool> GetCanNTPAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("CanNTP"), (Message m, object? s) => MessageReaders.Read_v_b(m), this);
    public Task<bool> GetNTPAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("NTP"), (Message m, object? s) => MessageReaders.Read_v_b(m), this);
    public Task<bool> GetNTPSynchronizedAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("NTPSynchronized"), (Message m, object? s) => MessageReaders.Read_v_b(m), this);
    public Task<ulong> GetTimeUSecAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("TimeUSec"), (Message m, object? s) => MessageReaders.Read_v_t(m), this);
    public Task<ulong> GetRTCTimeUSecAsync()
    => Connection.CallMethodAsync(CreateGetPropertyMessage("RTCTimeUSec"), (Message m, object? s) => MessageReaders.Read_v_t(m), this);
    /// <summary>
    /// One GetAll round trip yields every property, unlike the seven single getters, which each
    /// make a separate call.
    /// </summary>
    public async Task<Itimedate1Properties> GetPropertiesAsync()
    {
        // ConfigureAwait(false) lets the validation below run without returning to the caller's
        // context.
        var properties = await Connection.CallMethodAsync(CreateGetAllPropertiesMessage(), (Message m, object? s) => ReadAllProperties(m), this).ConfigureAwait(false);
        // Rejects a reply missing any of the seven properties, so callers of this method can rely
        // on every interface getter being non-null.
        properties.EnsureAllPropertiesSet();
        return properties;
    }
    /// <summary>
    /// Each signal produces a partial snapshot holding only the changed and invalidated properties;
    /// unlike GetPropertiesAsync, no completeness check is made before the handler runs.
    /// </summary>
    public ValueTask<IDisposable> WatchPropertiesChangedAsync(Action<Exception?, Itimedate1Properties> handler, bool emitOnCapturedContext = true, ObserverFlags flags = ObserverFlags.None)
        => Connection.WatchPropertiesChangedAsync(Destination, Path, DBusInterfaceName, (Message m, object? s) => ReadPropertiesChangedSignal(m), handler, this, emitOnCapturedContext, flags);

    private MessageBuffer CreateGetPropertyMessage(string property)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: "org.freedesktop.DBus.Properties",
            signature: "ss",
            member: "Get");
        writer.WriteString(DBusInterfaceName);
        writer.WriteString(property);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateGetAllPropertiesMessage()
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: "org.freedesktop.DBus.Properties",
            signature: "s",
            member: "GetAll");
        writer.WriteString(DBusInterfaceName);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateSetTimeMessage(long usecUtc, bool relative, bool interactive)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "xbb",
            member: "SetTime");
        // Write order must follow the header signature, since D-Bus bodies are positional.
        writer.WriteInt64(usecUtc);
        writer.WriteBool(relative);
        writer.WriteBool(interactive);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateSetTimezoneMessage(string timezone, bool interactive)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "sb",
            member: "SetTimezone");
        writer.WriteString(timezone);
        writer.WriteBool(interactive);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateSetLocalRTCMessage(bool localRtc, bool fixSystem, bool interactive)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "bbb",
            member: "SetLocalRTC");
        writer.WriteBool(localRtc);
        writer.WriteBool(fixSystem);
        writer.WriteBool(interactive);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateSetNTPMessage(bool useNtp, bool interactive)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: "bb",
            member: "SetNTP");
        writer.WriteBool(useNtp);
        writer.WriteBool(interactive);
        return writer.CreateMessage();
    }
    private MessageBuffer CreateListTimezonesMessage()
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: Destination,
            path: Path,
            @interface: DBusInterfaceName,
            signature: null,
            member: "ListTimezones");
        return writer.CreateMessage();
    }
    /// <summary>
    /// A GetAll reply body is just the dictionary, hence withInvalidated false.
    /// </summary>
    internal static Itimedate1Properties ReadAllProperties(Message message)
    {
        var reader = message.GetBodyReader();
        return timedate1Properties.ReadFrom(ref reader, false);
    }

    /// <summary>
    /// A PropertiesChanged body is the interface name, the changed dictionary and the invalidated
    /// names, in that order.
    /// </summary>
    internal static Itimedate1Properties ReadPropertiesChangedSignal(Message message)
    {
        var reader = message.GetBodyReader();
        // The interface name is read and discarded to move the reader to the dictionary; it is not
        // compared with timedate1's name here.
        _ = reader.ReadString();
        return timedate1Properties.ReadFrom(ref reader, true);
    }
}
}
