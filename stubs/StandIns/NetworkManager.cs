using Tmds.DBus;

namespace StandIns;

/// <summary>
/// `networkmanager [--bus ADDRESS] [--ipv4 auto|manual]`: the NetworkManager objects and calls the program uses,
/// served as org.freedesktop.NetworkManager on a private system bus (default: DBUS_SYSTEM_BUS_ADDRESS). One
/// device eth0 whose active connection is "Wired connection 1", plus a second saved connection. Activating
/// applies the saved settings to the device; "auto" gets the lease 192.0.2.50/24 via 192.0.2.1.
/// </summary>
public static class NetworkManager
{
    const string Root = "/org/freedesktop/NetworkManager";
    internal const string WiredUuid = "4a1f1c36-0d3c-4b3e-9b61-5d2b0c1e8a01";

    public static async Task<int> Run(string[] args)
    {
        string bus = Program.Option(args, "bus", Environment.GetEnvironmentVariable("DBUS_SYSTEM_BUS_ADDRESS") ?? "");
        string method = Program.Option(args, "ipv4", "auto");
        var wired = new SettingsConnection(Root + "/Settings/1", "Wired connection 1", WiredUuid, method);
        var device = new Device(wired);
        var objects = new IDBusObject[]
        {
            new Manager(device), device, device.Ip4Config, new ActiveConnection(WiredUuid),
            new Settings(Root + "/Settings/1", Root + "/Settings/2"), wired,
            new SettingsConnection(Root + "/Settings/2", "Guest wifi", "9c2e7f50-7a11-4a5e-a3c4-2e9b8d6f0b02", "auto"),
        };

        using var connection = new Connection(bus);
        await connection.ConnectAsync();
        await connection.RegisterObjectsAsync(objects);
        await connection.RegisterServiceAsync("org.freedesktop.NetworkManager");
        Console.WriteLine("NetworkManager stand-in ready on " + bus);
        await Task.Delay(Timeout.Infinite);
        return 0;
    }

    [DBusInterface("org.freedesktop.NetworkManager")]
    public interface IManager : IDBusObject
    {
        Task<ObjectPath> GetDeviceByIpIfaceAsync(string iface);
        Task<ObjectPath> ActivateConnectionAsync(ObjectPath connection, ObjectPath device, ObjectPath specificObject);
    }

    [DBusInterface("org.freedesktop.NetworkManager.Device")]
    public interface IDevice : IDBusObject
    {
        Task<(IDictionary<string, IDictionary<string, object>>, ulong)> GetAppliedConnectionAsync(uint flags);
        Task<object> GetAsync(string prop);
        Task<IDictionary<string, object>> GetAllAsync();
        Task SetAsync(string prop, object val);
    }

    [DBusInterface("org.freedesktop.NetworkManager.IP4Config")]
    public interface IIP4Config : IDBusObject
    {
        Task<object> GetAsync(string prop);
        Task<IDictionary<string, object>> GetAllAsync();
        Task SetAsync(string prop, object val);
    }

    [DBusInterface("org.freedesktop.NetworkManager.Connection.Active")]
    public interface IActive : IDBusObject
    {
        Task<object> GetAsync(string prop);
        Task<IDictionary<string, object>> GetAllAsync();
        Task SetAsync(string prop, object val);
    }

    [DBusInterface("org.freedesktop.NetworkManager.Settings")]
    public interface ISettings : IDBusObject
    {
        Task<ObjectPath[]> ListConnectionsAsync();
    }

    [DBusInterface("org.freedesktop.NetworkManager.Settings.Connection")]
    public interface IConnection : IDBusObject
    {
        Task<IDictionary<string, IDictionary<string, object>>> GetSettingsAsync();
        Task UpdateAsync(IDictionary<string, IDictionary<string, object>> properties);
    }

    /// <summary>
    /// Read-only properties served from a dictionary
    /// </summary>
    public abstract class PropertyObject
    {
        public abstract ObjectPath ObjectPath { get; }
        protected abstract IDictionary<string, object> Properties();
        public Task<object> GetAsync(string prop) => Properties().TryGetValue(prop, out object? value)
            ? Task.FromResult(value)
            : throw new DBusException("org.freedesktop.DBus.Error.UnknownProperty", prop);
        public Task<IDictionary<string, object>> GetAllAsync() => Task.FromResult(Properties());
        /// <summary>
        /// Every property is read-only here, though a real NetworkManager device has writable ones
        /// such as Managed and Autoconnect.
        /// </summary>
        public Task SetAsync(string prop, object val) => throw new DBusException("org.freedesktop.DBus.Error.PropertyReadOnly", prop);
    }

    class Manager(Device device) : IManager
    {
        public ObjectPath ObjectPath => Root;

        public Task<ObjectPath> GetDeviceByIpIfaceAsync(string iface) => iface == "eth0"
            ? Task.FromResult(device.ObjectPath)
            : throw new DBusException("org.freedesktop.NetworkManager.UnknownDevice", "No device found for the requested iface.");

        public Task<ObjectPath> ActivateConnectionAsync(ObjectPath connection, ObjectPath devicePath, ObjectPath specificObject)
        {
            if (devicePath != device.ObjectPath)
            {
                throw new DBusException("org.freedesktop.NetworkManager.UnknownDevice", "No such device");
            }
            // The connection argument is ignored and the wired settings are always applied,
            // whereas NetworkManager activates the connection it is given.
            device.Activate();
            Console.WriteLine("ActivateConnection " + devicePath);
            return Task.FromResult(new ObjectPath(Root + "/ActiveConnection/1"));
        }
    }

    class Device(SettingsConnection active) : PropertyObject, IDevice
    {
        IDictionary<string, IDictionary<string, object>> applied = active.Copy();
        ulong version = 1;
        public IP4Config Ip4Config { get; } = new(active.Copy());
        public override ObjectPath ObjectPath => Root + "/Devices/1";

        public void Activate()
        {
            applied = active.Copy();
            version++;
            Ip4Config.Apply(applied);
        }

        public Task<(IDictionary<string, IDictionary<string, object>>, ulong)> GetAppliedConnectionAsync(uint flags) =>
            Task.FromResult((applied, version));

        /// <summary>
        /// Only three of the real device's properties are served, so asking for another, such as
        /// State, fails with UnknownProperty.
        /// </summary>
        protected override IDictionary<string, object> Properties() => new Dictionary<string, object>
        {
            ["Interface"] = "eth0",
            ["Ip4Config"] = Ip4Config.ObjectPath,
            ["ActiveConnection"] = new ObjectPath(Root + "/ActiveConnection/1"),
        };
    }

    class IP4Config : PropertyObject, IIP4Config
    {
        string gateway = "";
        IDictionary<string, object>[] addressData = [];
        public IP4Config(IDictionary<string, IDictionary<string, object>> settings) => Apply(settings);
        public override ObjectPath ObjectPath => Root + "/IP4Config/1";

        public void Apply(IDictionary<string, IDictionary<string, object>> settings)
        {
            IDictionary<string, object> ipv4 = settings["ipv4"];
            if ((string)ipv4["method"] == "manual")
            {
                addressData = ((IEnumerable<IDictionary<string, object>>)ipv4["address-data"]).ToArray();
                gateway = ipv4.TryGetValue("gateway", out object? g) ? (string)g : "";
            }
            else
            {
                addressData = [new Dictionary<string, object> { ["address"] = "192.0.2.50", ["prefix"] = 24u }];
                gateway = "192.0.2.1";
            }
        }

        protected override IDictionary<string, object> Properties() => new Dictionary<string, object>
        {
            ["Gateway"] = gateway,
            ["AddressData"] = addressData,
        };
    }

    class ActiveConnection(string uuid) : PropertyObject, IActive
    {
        public override ObjectPath ObjectPath => Root + "/ActiveConnection/1";
        /// <summary>
        /// Only Uuid and Id are served, and both are fixed; a real active connection also has
        /// State, Devices and more.
        /// </summary>
        protected override IDictionary<string, object> Properties() => new Dictionary<string, object> { ["Uuid"] = uuid, ["Id"] = "Wired connection 1" };
    }

    class Settings(params string[] paths) : ISettings
    {
        public ObjectPath ObjectPath => Root + "/Settings";
        public Task<ObjectPath[]> ListConnectionsAsync() => Task.FromResult(paths.Select(x => new ObjectPath(x)).ToArray());
    }

    class SettingsConnection : IConnection
    {
        readonly string path;
        IDictionary<string, IDictionary<string, object>> settings;

        public SettingsConnection(string path, string id, string uuid, string method)
        {
            this.path = path;
            var ipv4 = new Dictionary<string, object> { ["method"] = method, ["dns"] = new uint[0] };
            if (method == "manual")
            {
                ipv4["address-data"] = new IDictionary<string, object>[] { new Dictionary<string, object> { ["address"] = "192.0.2.10", ["prefix"] = 24u } };
                ipv4["gateway"] = "192.0.2.1";
            }
            settings = new Dictionary<string, IDictionary<string, object>>
            {
                ["connection"] = new Dictionary<string, object> { ["id"] = id, ["uuid"] = uuid, ["type"] = "802-3-ethernet" },
                ["ipv4"] = ipv4,
            };
        }

        public ObjectPath ObjectPath => path;

        public IDictionary<string, IDictionary<string, object>> Copy() =>
            settings.ToDictionary(x => x.Key, x => (IDictionary<string, object>)new Dictionary<string, object>(x.Value));

        public Task<IDictionary<string, IDictionary<string, object>>> GetSettingsAsync() => Task.FromResult(Copy());

        public Task UpdateAsync(IDictionary<string, IDictionary<string, object>> properties)
        {
            IDictionary<string, object> ipv4 = properties["ipv4"];
            string method = (string)ipv4["method"];
            if (method != "auto" && method != "manual" || method == "manual" && !ipv4.ContainsKey("address-data"))
            {
                throw new DBusException("org.freedesktop.NetworkManager.Settings.InvalidProperty", "ipv4: invalid method or address");
            }
            if (ipv4.TryGetValue("address-data", out object? data) && ((IEnumerable<IDictionary<string, object>>)data).Any(x => x["prefix"] is not uint))
            {
                throw new DBusException("org.freedesktop.NetworkManager.Settings.InvalidProperty", "ipv4.address-data: prefix must be u");
            }
            settings = properties;
            Console.WriteLine($"Update {path}: ipv4.method={method}");
            return Task.CompletedTask;
        }
    }
}
