/*
 * Builds the whole SQLite schema in Up and removes it in Down. Up first creates the tables that
 * reference nothing, then those with foreign keys, each after the tables it points at, so every
 * principal exists before anything refers to it. It finishes by indexing each foreign-key column.
 * Every table gets an INTEGER primary key with SQLite AUTOINCREMENT. Timestamps and free-form data
 * are TEXT, flags are INTEGER and fractional values are REAL. JSON and other payloads sit in TEXT
 * columns, mostly named Value.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JalneTec.RalriTia.DataModel.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Api keeps its keys, flags and connection time as columns, with no JSON payload.
            // Approved is a nullable INTEGER, giving three states (null, 0 and 1) to match the
            // bool? property. RemoteControl is NOT NULL and so is always 0 or 1. LastConnect is
            // nullable TEXT, like every optional timestamp here. Nothing references Api, and it
            // references nothing.
            migrationBuilder.CreateTable(
                name: "Api",
                columns: table => new
                {
                    ApiId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ApiKey = table.Column<string>(type: "TEXT", nullable: true),
                    ClientKey = table.Column<string>(type: "TEXT", nullable: true),
                    Approved = table.Column<bool>(type: "INTEGER", nullable: true),
                    RemoteControl = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastConnect = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // With AUTOINCREMENT, SQLite never hands out an id again, even after its row
                    // is deleted, so ids only grow. Every table below uses the same key pattern
                    // and a PK_ name for its key constraint.
                    table.PrimaryKey("PK_Api", x => x.ApiId);
                });

            // Audit lacks the LastModified, Deleted and CreatedUserId columns that most tables
            // have. UserId is a plain nullable integer with no foreign key to User. An audit row
            // may therefore keep an id that no longer matches any user, and deleting a user never
            // touches audit rows.
            migrationBuilder.CreateTable(
                name: "Audit",
                columns: table => new
                {
                    AuditId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    Source = table.Column<string>(type: "TEXT", nullable: true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: true),
                    ClientIP = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Because AUTOINCREMENT ids only rise, AuditId grows with insertion order,
                    // independent of the text in Created.
                    table.PrimaryKey("PK_Audit", x => x.AuditId);
                });

            // ButtonAppearance holds only display data and is referenced from SatelliteButton and
            // ControlSurfaceAssignment through nullable keys. FontSize is a NOT NULL REAL, so an
            // unset size on the double property is stored as 0 rather than null. The colours and
            // icon are free text.
            migrationBuilder.CreateTable(
                name: "ButtonAppearance",
                columns: table => new
                {
                    ButtonAppearanceId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Icon = table.Column<string>(type: "TEXT", nullable: true),
                    FontSize = table.Column<double>(type: "REAL", nullable: false),
                    BackgroundColorOn = table.Column<string>(type: "TEXT", nullable: true),
                    BackgroundColorOff = table.Column<string>(type: "TEXT", nullable: true),
                    IndicatorColorOn = table.Column<string>(type: "TEXT", nullable: true),
                    IndicatorColorOff = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ButtonAppearance", x => x.ButtonAppearanceId);
                });

            // ContinuousAction holds a Type name and a PlayCode as text and has no timestamps.
            // Only ControlSurfaceAssignment points at it.
            migrationBuilder.CreateTable(
                name: "ContinuousAction",
                columns: table => new
                {
                    ContinuousActionId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    PlayCode = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContinuousAction", x => x.ContinuousActionId);
                });

            // Cue keeps Code, Name, OnlyAdmin, SoundId and ContentHash as columns beside the Value
            // JSON. SoundId has no foreign key, so the database does not check that a matching
            // Sound row exists. Created is NOT NULL with no default, here and in every table that
            // has it, so each insert must supply a value.
            migrationBuilder.CreateTable(
                name: "Cue",
                columns: table => new
                {
                    CueId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    OnlyAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    SoundId = table.Column<int>(type: "INTEGER", nullable: true),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Cue", x => x.CueId);
                });

            // CueFadeMask has a Name column, but Transform reads and writes only its id and Value.
            migrationBuilder.CreateTable(
                name: "CueFadeMask",
                columns: table => new
                {
                    CueFadeMaskId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CueFadeMask", x => x.CueFadeMaskId);
                });

            // CustomMenuSetting has no Deleted column, unlike the entities that implement IRecord.
            // ContentHash and LastBackupContentHash are both nullable TEXT kept side by side.
            // Enabled and OnlyAdmin are NOT NULL flags.
            migrationBuilder.CreateTable(
                name: "CustomMenuSetting",
                columns: table => new
                {
                    CustomMenuSettingId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    LastBackupContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    OnlyAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomMenuSetting", x => x.CustomMenuSettingId);
                });

            // DeviceDetails has only Created and LastModified as timestamps. DeviceKey has no
            // index, unique or otherwise, so the schema allows several rows for one key, and a
            // lookup by key scans the table.
            migrationBuilder.CreateTable(
                name: "DeviceDetails",
                columns: table => new
                {
                    DeviceDetailsId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceKey = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DeviceDetails", x => x.DeviceDetailsId);
                });

            // Effect has the plain code-record shape: Code, Name, Value and the four audit
            // columns. No table here has a unique index on Code, so the schema does not stop two
            // records from sharing a code.
            migrationBuilder.CreateTable(
                name: "Effect",
                columns: table => new
                {
                    EffectId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Effect", x => x.EffectId);
                });

            // FixtureProfile has ExternalId instead of a Code. It must exist before
            // FixtureInstance, whose nullable FixtureProfileId points at it.
            migrationBuilder.CreateTable(
                name: "FixtureProfile",
                columns: table => new
                {
                    FixtureProfileId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    ExternalId = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FixtureProfile", x => x.FixtureProfileId);
                });

            // InputMapping has no Code. Its Value is free text that Transform passes through
            // unparsed.
            migrationBuilder.CreateTable(
                name: "InputMapping",
                columns: table => new
                {
                    InputMappingId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InputMapping", x => x.InputMappingId);
                });

            // MidiBinding stores Channel and Number in INTEGER columns backing byte properties.
            // The column itself does not limit the range; the 0 to 255 limit comes from the
            // property type. MessageType is the message kind as text, and the table has no
            // timestamps.
            migrationBuilder.CreateTable(
                name: "MidiBinding",
                columns: table => new
                {
                    MidiBindingId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Channel = table.Column<byte>(type: "INTEGER", nullable: false),
                    MessageType = table.Column<string>(type: "TEXT", nullable: true),
                    Number = table.Column<byte>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MidiBinding", x => x.MidiBindingId);
                });

            // MonitoredAttribute and MonitoredDevice share one shape: DeviceKey and Name beside
            // Value, with the four audit columns. No foreign key links the two tables. Both simply
            // carry a DeviceKey, and neither table indexes it.
            migrationBuilder.CreateTable(
                name: "MonitoredAttribute",
                columns: table => new
                {
                    MonitoredAttributeId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceKey = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoredAttribute", x => x.MonitoredAttributeId);
                });

            // MonitoredDevice mirrors MonitoredAttribute column for column. Transform keeps
            // DeviceKey and Name as columns and serializes the whole device into Value.
            migrationBuilder.CreateTable(
                name: "MonitoredDevice",
                columns: table => new
                {
                    MonitoredDeviceId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    DeviceKey = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MonitoredDevice", x => x.MonitoredDeviceId);
                });

            // OscBinding holds just an Address, with no timestamps. Within this schema only
            // ControlSurfaceAssignment.OscBindingId refers to it.
            migrationBuilder.CreateTable(
                name: "OscBinding",
                columns: table => new
                {
                    OscBindingId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Address = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OscBinding", x => x.OscBindingId);
                });

            // OscClient is created before ControlSurface, whose nullable OscClientId references
            // it. Transform keeps Name as a column and serializes the whole client into Value.
            migrationBuilder.CreateTable(
                name: "OscClient",
                columns: table => new
                {
                    OscClientId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OscClient", x => x.OscClientId);
                });

            // Output has a Name column beside Code and Value, though Transform's Output mapping
            // uses only the id, Code and Value.
            migrationBuilder.CreateTable(
                name: "Output",
                columns: table => new
                {
                    OutputId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Output", x => x.OutputId);
                });

            // OutputEvent has exactly the columns of Output, and Transform also maps its Name.
            migrationBuilder.CreateTable(
                name: "OutputEvent",
                columns: table => new
                {
                    OutputEventId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OutputEvent", x => x.OutputEventId);
                });

            // PluginSetting has only Created among the timestamps, with no LastModified, Deleted
            // or CreatedUserId. PluginName is nullable and not indexed, so several rows may carry
            // the same plugin name. ContentHash and LastBackupContentHash sit beside Value, as in
            // CustomMenuSetting.
            migrationBuilder.CreateTable(
                name: "PluginSetting",
                columns: table => new
                {
                    PluginSettingId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PluginName = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    LastBackupContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PluginSetting", x => x.PluginSettingId);
                });

            // Preset carries three NOT NULL flags, OnlyAdmin, IsAmbient and Favorite, beside Code,
            // Name and Value. Of the three, Transform's preset mapping reads and writes only
            // IsAmbient as a column.
            migrationBuilder.CreateTable(
                name: "Preset",
                columns: table => new
                {
                    PresetId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    OnlyAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsAmbient = table.Column<bool>(type: "INTEGER", nullable: false),
                    Favorite = table.Column<bool>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Preset", x => x.PresetId);
                });

            // Role keeps Permissions as TEXT holding a JSON array, which Transform turns into a
            // set. It is created before User because User.RoleId references it.
            migrationBuilder.CreateTable(
                name: "Role",
                columns: table => new
                {
                    RoleId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Permissions = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Role", x => x.RoleId);
                });

            // Satellite stores a Name, a Type and a SettingsValue text, like ControlSurface. Its
            // buttons live in SatelliteButton, whose rows are deleted with it through a cascade.
            migrationBuilder.CreateTable(
                name: "Satellite",
                columns: table => new
                {
                    SatelliteId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    SettingsValue = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Satellite", x => x.SatelliteId);
                });

            // ScheduleSnooze stores Until as a DateTime rather than a DateTimeOffset, so unlike
            // every other timestamp here it carries no offset. It has no foreign key to Schedule,
            // so the schema does not tie a snooze to any one schedule. It also has no Deleted or
            // LastModified columns.
            migrationBuilder.CreateTable(
                name: "ScheduleSnooze",
                columns: table => new
                {
                    ScheduleSnoozeId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Until = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScheduleSnooze", x => x.ScheduleSnoozeId);
                });

            // Sound matches Cue without SoundId: Code, Name, OnlyAdmin, ContentHash and Value,
            // plus the audit columns.
            migrationBuilder.CreateTable(
                name: "Sound",
                columns: table => new
                {
                    SoundId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    OnlyAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Sound", x => x.SoundId);
                });

            // Timeline has an OnlyAdmin column beside Code, Name and Value, which Transform's
            // timeline mapping does not use. Its events are stored as TimelineEvent rows rather
            // than inside Value.
            migrationBuilder.CreateTable(
                name: "Timeline",
                columns: table => new
                {
                    TimelineId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    OnlyAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Timeline", x => x.TimelineId);
                });

            // TriggerAction is one table shared by InputTrigger, Schedule, SatelliteButton and
            // ControlSurfaceAssignment, each pointing at it through a nullable TriggerActionId.
            // The row has no key back to its owner, and no unique index guards those keys, so the
            // schema does not stop two owners from sharing one action. Type and Mode are enum
            // names in TEXT. Loop, the fades, DimmerScale and Volume are nullable, while
            // RunToCompletion is NOT NULL. TargetControlSurfaceId and TargetBankIndex are plain
            // integers without a foreign key.
            migrationBuilder.CreateTable(
                name: "TriggerAction",
                columns: table => new
                {
                    TriggerActionId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    Mode = table.Column<string>(type: "TEXT", nullable: true),
                    PlayCode = table.Column<string>(type: "TEXT", nullable: true),
                    Loop = table.Column<int>(type: "INTEGER", nullable: true),
                    FadeInDurationMS = table.Column<int>(type: "INTEGER", nullable: true),
                    FadeOutDurationMS = table.Column<int>(type: "INTEGER", nullable: true),
                    DimmerScale = table.Column<double>(type: "REAL", nullable: true),
                    Volume = table.Column<double>(type: "REAL", nullable: true),
                    RunToCompletion = table.Column<bool>(type: "INTEGER", nullable: false),
                    TargetControlSurfaceId = table.Column<int>(type: "INTEGER", nullable: true),
                    TargetBankIndex = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TriggerAction", x => x.TriggerActionId);
                });

            // Zone is the last table without foreign keys. FixtureInstance.ZoneId points at it.
            migrationBuilder.CreateTable(
                name: "Zone",
                columns: table => new
                {
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Zone", x => x.ZoneId);
                });

            // ControlSurface is the first table with a foreign key, so it comes after OscClient.
            // Type and SettingsValue are columns here but are not read by Transform's
            // ControlSurface mapping.
            migrationBuilder.CreateTable(
                name: "ControlSurface",
                columns: table => new
                {
                    ControlSurfaceId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true),
                    SettingsValue = table.Column<string>(type: "TEXT", nullable: true),
                    OscClientId = table.Column<int>(type: "INTEGER", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ControlSurface", x => x.ControlSurfaceId);
                    // No onDelete is given, so the constraint takes no action. While foreign keys
                    // are enforced, deleting an OscClient still named by a surface fails instead
                    // of clearing the surface's OscClientId. The other links below without
                    // onDelete behave the same way.
                    table.ForeignKey(
                        name: "FK_ControlSurface_OscClient_OscClientId",
                        column: x => x.OscClientId,
                        principalTable: "OscClient",
                        principalColumn: "OscClientId");
                });

            // User comes after Role because of its RoleId foreign key. Name, Pin and RoleId are
            // columns, and Value holds only what UserToDb puts there: FriendlyName and
            // AutoLogOffMinutes.
            migrationBuilder.CreateTable(
                name: "User",
                columns: table => new
                {
                    UserId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Pin = table.Column<string>(type: "TEXT", nullable: true),
                    RoleId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_User", x => x.UserId);
                    // While foreign keys are enforced, a Role still used by a user cannot be
                    // deleted, and RoleId is not cleared to allow it.
                    table.ForeignKey(
                        name: "FK_User_Role_RoleId",
                        column: x => x.RoleId,
                        principalTable: "Role",
                        principalColumn: "RoleId");
                });

            // Each TimelineEvent row belongs to one Timeline through a NOT NULL TimelineId. The
            // rows' autoincrement ids give the order Transform sorts events by, and Value holds
            // one serialized entry per row.
            migrationBuilder.CreateTable(
                name: "TimelineEvent",
                columns: table => new
                {
                    TimelineEventId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TimelineId = table.Column<int>(type: "INTEGER", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TimelineEvent", x => x.TimelineEventId);
                    // Cascade: when foreign keys are enforced, deleting a Timeline row also
                    // deletes its events, so removing a timeline needs no separate delete of its
                    // events.
                    table.ForeignKey(
                        name: "FK_TimelineEvent_Timeline_TimelineId",
                        column: x => x.TimelineId,
                        principalTable: "Timeline",
                        principalColumn: "TimelineId",
                        onDelete: ReferentialAction.Cascade);
                });

            // InputTrigger links to its action through a nullable TriggerActionId. A trigger with
            // no action row reads back in Transform with a default action.
            migrationBuilder.CreateTable(
                name: "InputTrigger",
                columns: table => new
                {
                    InputTriggerId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    TriggerActionId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_InputTrigger", x => x.InputTriggerId);
                    // There is no cascade, so deleting a trigger leaves its TriggerAction row
                    // behind. Deleting an action that a trigger still uses fails while foreign
                    // keys are enforced.
                    table.ForeignKey(
                        name: "FK_InputTrigger_TriggerAction_TriggerActionId",
                        column: x => x.TriggerActionId,
                        principalTable: "TriggerAction",
                        principalColumn: "TriggerActionId");
                });

            // SatelliteButton has a required SatelliteId, optional TriggerActionId and
            // ButtonAppearanceId, and a ButtonIndex giving the button's place. No unique index
            // covers SatelliteId and ButtonIndex together, so two rows may claim the same index on
            // one satellite.
            migrationBuilder.CreateTable(
                name: "SatelliteButton",
                columns: table => new
                {
                    SatelliteButtonId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SatelliteId = table.Column<int>(type: "INTEGER", nullable: false),
                    ButtonIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    TriggerActionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ButtonAppearanceId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SatelliteButton", x => x.SatelliteButtonId);
                    // The appearance link is optional and takes no action on delete. While foreign
                    // keys are enforced, an appearance still used by a button cannot be deleted.
                    table.ForeignKey(
                        name: "FK_SatelliteButton_ButtonAppearance_ButtonAppearanceId",
                        column: x => x.ButtonAppearanceId,
                        principalTable: "ButtonAppearance",
                        principalColumn: "ButtonAppearanceId");
                    // Only this link cascades, so removing a satellite removes its buttons but
                    // leaves the actions and appearances they pointed at.
                    table.ForeignKey(
                        name: "FK_SatelliteButton_Satellite_SatelliteId",
                        column: x => x.SatelliteId,
                        principalTable: "Satellite",
                        principalColumn: "SatelliteId",
                        onDelete: ReferentialAction.Cascade);
                    // A button's action row outlives the button and cannot be removed while a
                    // button still points at it.
                    table.ForeignKey(
                        name: "FK_SatelliteButton_TriggerAction_TriggerActionId",
                        column: x => x.TriggerActionId,
                        principalTable: "TriggerAction",
                        principalColumn: "TriggerActionId");
                });

            // Schedule keeps Enabled as a NOT NULL column beside Code, Name and Value, and links
            // to its action the same way InputTrigger does.
            migrationBuilder.CreateTable(
                name: "Schedule",
                columns: table => new
                {
                    ScheduleId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    TriggerActionId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Schedule", x => x.ScheduleId);
                    // As with InputTrigger, the action row outlives its schedule and stays
                    // protected from deletion while it is referenced.
                    table.ForeignKey(
                        name: "FK_Schedule_TriggerAction_TriggerActionId",
                        column: x => x.TriggerActionId,
                        principalTable: "TriggerAction",
                        principalColumn: "TriggerActionId");
                });

            // FixtureInstance is created after both FixtureProfile and Zone, which it references.
            // Both links are optional and neither cascades, so a profile or zone still in use
            // cannot be deleted while foreign keys are enforced.
            migrationBuilder.CreateTable(
                name: "FixtureInstance",
                columns: table => new
                {
                    FixtureInstanceId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Code = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    FixtureProfileId = table.Column<int>(type: "INTEGER", nullable: true),
                    ZoneId = table.Column<int>(type: "INTEGER", nullable: true),
                    Value = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    LastModified = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Deleted = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CreatedUserId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FixtureInstance", x => x.FixtureInstanceId);
                    // The profile link is nullable, so an instance without a FixtureProfileId is
                    // allowed.
                    table.ForeignKey(
                        name: "FK_FixtureInstance_FixtureProfile_FixtureProfileId",
                        column: x => x.FixtureProfileId,
                        principalTable: "FixtureProfile",
                        principalColumn: "FixtureProfileId");
                    table.ForeignKey(
                        name: "FK_FixtureInstance_Zone_ZoneId",
                        column: x => x.ZoneId,
                        principalTable: "Zone",
                        principalColumn: "ZoneId");
                });

            // ControlSurfaceBank belongs to one surface and is deleted with it. BankIndex is a NOT
            // NULL integer with no unique index, so two banks of one surface may share an index.
            // Transform sorts by it and keeps only the resulting list position.
            migrationBuilder.CreateTable(
                name: "ControlSurfaceBank",
                columns: table => new
                {
                    ControlSurfaceBankId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ControlSurfaceId = table.Column<int>(type: "INTEGER", nullable: false),
                    BankIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultIndicatorColorOn = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultIndicatorColorOff = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ControlSurfaceBank", x => x.ControlSurfaceBankId);
                    // Cascade: when foreign keys are enforced, deleting a surface deletes its
                    // banks in the same statement.
                    table.ForeignKey(
                        name: "FK_ControlSurfaceBank_ControlSurface_ControlSurfaceId",
                        column: x => x.ControlSurfaceId,
                        principalTable: "ControlSurface",
                        principalColumn: "ControlSurfaceId",
                        onDelete: ReferentialAction.Cascade);
                });

            // ControlSurfaceSection likewise belongs to one surface and is deleted with it. Its
            // Name and Type are free text.
            migrationBuilder.CreateTable(
                name: "ControlSurfaceSection",
                columns: table => new
                {
                    ControlSurfaceSectionId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ControlSurfaceId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ControlSurfaceSection", x => x.ControlSurfaceSectionId);
                    table.ForeignKey(
                        name: "FK_ControlSurfaceSection_ControlSurface_ControlSurfaceId",
                        column: x => x.ControlSurfaceId,
                        principalTable: "ControlSurface",
                        principalColumn: "ControlSurfaceId",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserToken rows belong to one user and are deleted with it. Expires is nullable, and
            // Token has no index, so finding a token by its value scans the table.
            migrationBuilder.CreateTable(
                name: "UserToken",
                columns: table => new
                {
                    UserTokenId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    Token = table.Column<string>(type: "TEXT", nullable: true),
                    Created = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Expires = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserToken", x => x.UserTokenId);
                    // Cascade: when foreign keys are enforced, removing a user removes its tokens,
                    // so no token outlives its user.
                    table.ForeignKey(
                        name: "FK_UserToken_User_UserId",
                        column: x => x.UserId,
                        principalTable: "User",
                        principalColumn: "UserId",
                        onDelete: ReferentialAction.Cascade);
                });

            // ControlSurfaceAssignment comes last because it references eight tables: the surface,
            // bank, section, MIDI and OSC bindings, trigger and continuous actions, and button
            // appearance. Only ControlSurfaceId and ControlIndex are required; every other link
            // may be null.
            migrationBuilder.CreateTable(
                name: "ControlSurfaceAssignment",
                columns: table => new
                {
                    ControlSurfaceAssignmentId = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ControlSurfaceId = table.Column<int>(type: "INTEGER", nullable: false),
                    ControlSurfaceBankId = table.Column<int>(type: "INTEGER", nullable: true),
                    ControlSurfaceSectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ControlIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    Label = table.Column<string>(type: "TEXT", nullable: true),
                    MidiBindingId = table.Column<int>(type: "INTEGER", nullable: true),
                    OscBindingId = table.Column<int>(type: "INTEGER", nullable: true),
                    TriggerActionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ContinuousActionId = table.Column<int>(type: "INTEGER", nullable: true),
                    ButtonAppearanceId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ControlSurfaceAssignment", x => x.ControlSurfaceAssignmentId);
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_ButtonAppearance_ButtonAppearanceId",
                        column: x => x.ButtonAppearanceId,
                        principalTable: "ButtonAppearance",
                        principalColumn: "ButtonAppearanceId");
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_ContinuousAction_ContinuousActionId",
                        column: x => x.ContinuousActionId,
                        principalTable: "ContinuousAction",
                        principalColumn: "ContinuousActionId");
                    // The bank and section links do not cascade. While foreign keys are enforced,
                    // a bank or section cannot be deleted on its own while an assignment still
                    // points at it.
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_ControlSurfaceBank_ControlSurfaceBankId",
                        column: x => x.ControlSurfaceBankId,
                        principalTable: "ControlSurfaceBank",
                        principalColumn: "ControlSurfaceBankId");
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_ControlSurfaceSection_ControlSurfaceSectionId",
                        column: x => x.ControlSurfaceSectionId,
                        principalTable: "ControlSurfaceSection",
                        principalColumn: "ControlSurfaceSectionId");
                    // Deleting a surface removes its assignments through this cascade, as it does
                    // its banks and sections.
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_ControlSurface_ControlSurfaceId",
                        column: x => x.ControlSurfaceId,
                        principalTable: "ControlSurface",
                        principalColumn: "ControlSurfaceId",
                        onDelete: ReferentialAction.Cascade);
                    // None of the binding, action or appearance links cascade, so deleting an
                    // assignment leaves those rows in their tables.
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_MidiBinding_MidiBindingId",
                        column: x => x.MidiBindingId,
                        principalTable: "MidiBinding",
                        principalColumn: "MidiBindingId");
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_OscBinding_OscBindingId",
                        column: x => x.OscBindingId,
                        principalTable: "OscBinding",
                        principalColumn: "OscBindingId");
                    table.ForeignKey(
                        name: "FK_ControlSurfaceAssignment_TriggerAction_TriggerActionId",
                        column: x => x.TriggerActionId,
                        principalTable: "TriggerAction",
                        principalColumn: "TriggerActionId");
                });

            // One non-unique index per foreign-key column follows. SQLite does not index
            // foreign-key columns on its own. Without these indexes, a lookup of a principal's
            // dependents, or the check made when a principal row is deleted, would scan the
            // dependent table.
            migrationBuilder.CreateIndex(
                name: "IX_ControlSurface_OscClientId",
                table: "ControlSurface",
                column: "OscClientId");

            // Each of the eight assignment indexes covers one link column, so finding the
            // assignments that use a given binding, action, bank, section or appearance is an
            // index lookup.
            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_ButtonAppearanceId",
                table: "ControlSurfaceAssignment",
                column: "ButtonAppearanceId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_ContinuousActionId",
                table: "ControlSurfaceAssignment",
                column: "ContinuousActionId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_ControlSurfaceBankId",
                table: "ControlSurfaceAssignment",
                column: "ControlSurfaceBankId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_ControlSurfaceId",
                table: "ControlSurfaceAssignment",
                column: "ControlSurfaceId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_ControlSurfaceSectionId",
                table: "ControlSurfaceAssignment",
                column: "ControlSurfaceSectionId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_MidiBindingId",
                table: "ControlSurfaceAssignment",
                column: "MidiBindingId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_OscBindingId",
                table: "ControlSurfaceAssignment",
                column: "OscBindingId");

            // Together with the TriggerActionId indexes on InputTrigger, SatelliteButton and
            // Schedule, this covers every table that may point at an action.
            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceAssignment_TriggerActionId",
                table: "ControlSurfaceAssignment",
                column: "TriggerActionId");

            // Banks and sections are found per surface through these two indexes, and the surface
            // cascade uses them too.
            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceBank_ControlSurfaceId",
                table: "ControlSurfaceBank",
                column: "ControlSurfaceId");

            migrationBuilder.CreateIndex(
                name: "IX_ControlSurfaceSection_ControlSurfaceId",
                table: "ControlSurfaceSection",
                column: "ControlSurfaceId");

            migrationBuilder.CreateIndex(
                name: "IX_FixtureInstance_FixtureProfileId",
                table: "FixtureInstance",
                column: "FixtureProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_FixtureInstance_ZoneId",
                table: "FixtureInstance",
                column: "ZoneId");

            migrationBuilder.CreateIndex(
                name: "IX_InputTrigger_TriggerActionId",
                table: "InputTrigger",
                column: "TriggerActionId");

            migrationBuilder.CreateIndex(
                name: "IX_SatelliteButton_ButtonAppearanceId",
                table: "SatelliteButton",
                column: "ButtonAppearanceId");

            // Finds a satellite's buttons. It covers SatelliteId alone and is not unique, so it
            // does not police ButtonIndex.
            migrationBuilder.CreateIndex(
                name: "IX_SatelliteButton_SatelliteId",
                table: "SatelliteButton",
                column: "SatelliteId");

            migrationBuilder.CreateIndex(
                name: "IX_SatelliteButton_TriggerActionId",
                table: "SatelliteButton",
                column: "TriggerActionId");

            migrationBuilder.CreateIndex(
                name: "IX_Schedule_TriggerActionId",
                table: "Schedule",
                column: "TriggerActionId");

            // Serves loading a timeline's events by TimelineId, the way Transform's timeline
            // mapping reads them.
            migrationBuilder.CreateIndex(
                name: "IX_TimelineEvent_TimelineId",
                table: "TimelineEvent",
                column: "TimelineId");

            // Serves finding the users of a role, and the check made when a role is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_User_RoleId",
                table: "User",
                column: "RoleId");

            // Finds a user's tokens and serves the cascade when a user is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_UserToken_UserId",
                table: "UserToken",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops each table before any table it references. First go the tables nothing
            // points at, such as Api and Audit, together with the dependents like
            // ControlSurfaceAssignment, SatelliteButton, TimelineEvent and UserToken. The
            // principals they referenced follow, ending with Role and OscClient.
            migrationBuilder.DropTable(
                name: "Api");

            migrationBuilder.DropTable(
                name: "Audit");

            // ControlSurfaceAssignment goes early because it references eight of the tables
            // dropped later.
            migrationBuilder.DropTable(
                name: "ControlSurfaceAssignment");

            migrationBuilder.DropTable(
                name: "Cue");

            migrationBuilder.DropTable(
                name: "CueFadeMask");

            migrationBuilder.DropTable(
                name: "CustomMenuSetting");

            migrationBuilder.DropTable(
                name: "DeviceDetails");

            migrationBuilder.DropTable(
                name: "Effect");

            migrationBuilder.DropTable(
                name: "FixtureInstance");

            migrationBuilder.DropTable(
                name: "InputMapping");

            migrationBuilder.DropTable(
                name: "InputTrigger");

            migrationBuilder.DropTable(
                name: "MonitoredAttribute");

            migrationBuilder.DropTable(
                name: "MonitoredDevice");

            migrationBuilder.DropTable(
                name: "Output");

            migrationBuilder.DropTable(
                name: "OutputEvent");

            migrationBuilder.DropTable(
                name: "PluginSetting");

            migrationBuilder.DropTable(
                name: "Preset");

            // SatelliteButton goes before Satellite, TriggerAction and ButtonAppearance.
            migrationBuilder.DropTable(
                name: "SatelliteButton");

            migrationBuilder.DropTable(
                name: "Schedule");

            migrationBuilder.DropTable(
                name: "ScheduleSnooze");

            migrationBuilder.DropTable(
                name: "Sound");

            // TimelineEvent goes before Timeline.
            migrationBuilder.DropTable(
                name: "TimelineEvent");

            // UserToken goes before User, which in turn goes before Role.
            migrationBuilder.DropTable(
                name: "UserToken");

            // Every table from here on was referenced by tables already dropped, so each one now
            // has nothing left pointing at it.
            migrationBuilder.DropTable(
                name: "ContinuousAction");

            migrationBuilder.DropTable(
                name: "ControlSurfaceBank");

            migrationBuilder.DropTable(
                name: "ControlSurfaceSection");

            migrationBuilder.DropTable(
                name: "MidiBinding");

            migrationBuilder.DropTable(
                name: "OscBinding");

            migrationBuilder.DropTable(
                name: "FixtureProfile");

            migrationBuilder.DropTable(
                name: "Zone");

            migrationBuilder.DropTable(
                name: "ButtonAppearance");

            migrationBuilder.DropTable(
                name: "Satellite");

            // TriggerAction follows all four tables that pointed at it.
            migrationBuilder.DropTable(
                name: "TriggerAction");

            migrationBuilder.DropTable(
                name: "Timeline");

            migrationBuilder.DropTable(
                name: "User");

            // ControlSurface follows its banks, sections and assignments, and precedes OscClient.
            migrationBuilder.DropTable(
                name: "ControlSurface");

            migrationBuilder.DropTable(
                name: "Role");

            // OscClient, like Role, is dropped only after its one dependent table.
            migrationBuilder.DropTable(
                name: "OscClient");
        }
    }
}
