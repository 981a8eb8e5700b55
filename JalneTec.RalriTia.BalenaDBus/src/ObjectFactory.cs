using Tmds.DBus.Protocol;

namespace JalneTec.RalriTia.BalenaDBus;

#pragma warning disable IDE0079
#pragma warning disable IDE0130
// NOTE! This file has been auto-generated. Do not edit!

internal static class ObjectFactory
{
    public static Peer CreatePeer(this DBusService service, ObjectPath path)
        => new Peer(service.Connection, service.Name, path);

    public static Introspectable CreateIntrospectable(this DBusService service, ObjectPath path)
        => new Introspectable(service.Connection, service.Name, path);

    public static Properties CreateProperties(this DBusService service, ObjectPath path)
        => new Properties(service.Connection, service.Name, path);

    public static timedate1 Createtimedate1(this DBusService service, ObjectPath path)
        => new timedate1(service.Connection, service.Name, path);
}
