using Tmds.DBus.Protocol;

namespace JalneTec.RalriTia.BalenaDBus;

#pragma warning disable IDE0079
#pragma warning disable IDE0130
// NOTE! This file has been auto-generated. Do not edit!
// From: org.freedesktop.timedate1

internal interface Itimedate1Properties
{
    string? Timezone { get; }
    bool? LocalRTC { get; }
    bool? CanNTP { get; }
    bool? NTP { get; }
    bool? NTPSynchronized { get; }
    ulong? TimeUSec { get; }
    ulong? RTCTimeUSec { get; }
    bool HasTimezoneChanged { get; }
    bool HasLocalRTCChanged { get; }
    bool HasCanNTPChanged { get; }
    bool HasNTPChanged { get; }
    bool HasNTPSynchronizedChanged { get; }
    bool HasTimeUSecChanged { get; }
    bool HasRTCTimeUSecChanged { get; }
    bool AreAllPropertiesSet();
    timedate1Properties EnsureAllPropertiesSet();
}
