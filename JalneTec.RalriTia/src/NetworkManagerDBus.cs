/*
 * Declares the D-Bus proxy interfaces that Tmds.DBus builds clients for. They cover device lookup
 * by interface name, connection activation, applied and stored connection settings, and IP4
 * address data and gateway. Each interface reads properties by name through its generic GetAsync.
 * The extension classes wrap those reads in typed methods, so a property that holds an object path
 * comes back as a proxy that can be called further.
 */
using Tmds.DBus;

namespace NetworkManager.DBus
{
    // The parts of NetworkManager's D-Bus API that BalenaManager calls. Object paths are typed as
    // proxies; Tmds.DBus reads and writes them as paths.

    [DBusInterface("org.freedesktop.NetworkManager")]
    public interface INetworkManager : IDBusObject
    {
        Task<IDevice> GetDeviceByIpIfaceAsync(string Iface);
        /// <summary>
        /// Takes proxies for the connection, device and specific object; passing a RootDevice as
        /// the specific object sends the path "/".
        /// </summary>
        Task<ObjectPath> ActivateConnectionAsync(IDBusObject Connection, IDBusObject Device, IDBusObject SpecificObject);
    }

    [DBusInterface("org.freedesktop.NetworkManager.Device")]
    public interface IDevice : IDBusObject
    {
        /// <summary>
        /// The settings map each setting name to its property dictionary, and come with the version
        /// id that the device reports.
        /// </summary>
        Task<(IDictionary<string, IDictionary<string, object>> settings, ulong versionId)> GetAppliedConnectionAsync(uint Flags);
        /// <summary>
        /// Reads one D-Bus property by name; T must be the property's type as Tmds.DBus maps it.
        /// </summary>
        Task<T> GetAsync<T>(string prop);
    }

    public static class DeviceExtensions
    {
        public static Task<string> GetInterfaceAsync(this IDevice o) => o.GetAsync<string>("Interface");
        public static Task<IIP4Config> GetIp4ConfigAsync(this IDevice o) => o.GetAsync<IIP4Config>("Ip4Config");
        public static Task<IDevice> GetActiveConnectionAsync(this IDevice o) => o.GetAsync<IDevice>("ActiveConnection");
    }

    [DBusInterface("org.freedesktop.NetworkManager.IP4Config")]
    public interface IIP4Config : IDBusObject
    {
        Task<T> GetAsync<T>(string prop);
    }

    public static class IP4ConfigExtensions
    {
        public static Task<string> GetGatewayAsync(this IIP4Config o) => o.GetAsync<string>("Gateway");
        /// <summary>
        /// AddressData holds one dictionary per address, keyed by field name.
        /// </summary>
        public static Task<IDictionary<string, object>[]> GetAddressDataAsync(this IIP4Config o) => o.GetAsync<IDictionary<string, object>[]>("AddressData");
    }

    [DBusInterface("org.freedesktop.NetworkManager.Connection.Active")]
    public interface IActive : IDBusObject
    {
        Task<T> GetAsync<T>(string prop);
    }

    [DBusInterface("org.freedesktop.NetworkManager.Settings")]
    public interface ISettings : IDBusObject
    {
        Task<IDevice[]> ListConnectionsAsync();
    }

    [DBusInterface("org.freedesktop.NetworkManager.Settings.Connection")]
    public interface IConnection : IDBusObject
    {
        Task<IDictionary<string, IDictionary<string, object>>> GetSettingsAsync();
        /// <summary>
        /// UpdateAsync takes a whole settings map, in the same shape that GetSettingsAsync returns.
        /// </summary>
        Task UpdateAsync(IDictionary<string, IDictionary<string, object>> Properties);
    }

    /// <summary>
    /// The path "/", which NetworkManager takes as "none": let it choose
    /// </summary>
    public class RootDevice : IDBusObject
    {
        public ObjectPath ObjectPath => new ObjectPath("/");
    }
}
