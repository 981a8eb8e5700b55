/*
 * EF Core context over a single SQLite file, with one DbSet per entity. Each instance opens
 * MainDb.sqlite inside its DatabaseFolder. It hands EF Core the prebuilt MainDbContextModel
 * instead of letting EF build the model from the entity classes, so a change to an entity or its
 * mapping has to be carried into that model as well.
 */
using JalneTec.RalriTia.DataModel.CompiledModels;
using Microsoft.EntityFrameworkCore;

namespace JalneTec.RalriTia.DataModel
{
    public class MainDbContext : DbContext
    {
        /// <summary>
        /// Init-only, so it must be given in the object initializer when the context is created.
        /// OnConfiguring combines it with the file name.
        /// </summary>
        public string DatabaseFolder { get; init; } = string.Empty;

        public DbSet<Api> Api { get; set; }
        public DbSet<Audit> Audit { get; set; }
        public DbSet<ButtonAppearance> ButtonAppearance { get; set; }
        public DbSet<ContinuousAction> ContinuousAction { get; set; }
        public DbSet<ControlSurface> ControlSurface { get; set; }
        public DbSet<ControlSurfaceAssignment> ControlSurfaceAssignment { get; set; }
        public DbSet<ControlSurfaceBank> ControlSurfaceBank { get; set; }
        public DbSet<ControlSurfaceSection> ControlSurfaceSection { get; set; }
        public DbSet<Cue> Cue { get; set; }
        public DbSet<CueFadeMask> CueFadeMask { get; set; }
        public DbSet<CustomMenuSetting> CustomMenuSetting { get; set; }
        public DbSet<DeviceDetails> DeviceDetails { get; set; }
        public DbSet<Effect> Effect { get; set; }
        public DbSet<FixtureInstance> FixtureInstance { get; set; }
        public DbSet<FixtureProfile> FixtureProfile { get; set; }
        public DbSet<InputMapping> InputMapping { get; set; }
        public DbSet<InputTrigger> InputTrigger { get; set; }
        public DbSet<MidiBinding> MidiBinding { get; set; }
        public DbSet<MonitoredAttribute> MonitoredAttribute { get; set; }
        public DbSet<MonitoredDevice> MonitoredDevice { get; set; }
        public DbSet<OscBinding> OscBinding { get; set; }
        public DbSet<OscClient> OscClient { get; set; }
        public DbSet<Output> Output { get; set; }
        public DbSet<OutputEvent> OutputEvent { get; set; }
        public DbSet<PluginSetting> PluginSetting { get; set; }
        public DbSet<Preset> Preset { get; set; }
        public DbSet<Role> Role { get; set; }
        public DbSet<Satellite> Satellite { get; set; }
        public DbSet<SatelliteButton> SatelliteButton { get; set; }
        public DbSet<Schedule> Schedule { get; set; }
        public DbSet<ScheduleSnooze> ScheduleSnooze { get; set; }
        public DbSet<Sound> Sound { get; set; }
        public DbSet<Timeline> Timeline { get; set; }
        public DbSet<TimelineEvent> TimelineEvent { get; set; }
        public DbSet<TriggerAction> TriggerAction { get; set; }
        public DbSet<User> User { get; set; }
        public DbSet<UserToken> UserToken { get; set; }
        public DbSet<Zone> Zone { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Options are set here rather than passed in, so each new context builds its
            // connection string from its own DatabaseFolder. Path.Combine uses the platform
            // separator; for example, a folder named data gives data/MainDb.sqlite on Linux.
            optionsBuilder.UseSqlite($"Data Source={Path.Combine(DatabaseFolder, "MainDb.sqlite")}").UseModel(MainDbContextModel.Instance);
        }
    }
}
