/*
 * Builds one Entity Framework Core runtime model for MainDbContext, once, when the type is first
 * used, and hands it out through Instance. The static constructor creates the model and runs
 * Initialize, either on the calling thread or on a separate thread with a larger stack, then
 * finalizes the result. Initialize works in three passes: it registers every entity type, then
 * wires 21 foreign keys between them, then attaches each type's relational annotations.
 * MidiBindingEntityType shows the per-entity pattern: Create declares the properties and the
 * primary key, and CreateAnnotations maps the entity to its table.
 */
namespace JalneTec.RalriTia.DataModel.CompiledModels
{
    using System;
    using System.Reflection;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Metadata;
    using Microsoft.EntityFrameworkCore.Storage;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.EntityFrameworkCore.Storage.Json;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Microsoft.EntityFrameworkCore.Update;
    using Microsoft.EntityFrameworkCore.ValueGeneration;

    /// <summary>
    /// Ties this model to MainDbContext, so Entity Framework Core can pick this prebuilt model for
    /// that context type instead of building one by convention.
    /// </summary>
    [global::Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(global::JalneTec.RalriTia.DataModel.MainDbContext))]
    public class MainDbContextModel : RuntimeModel
    {
        /// <summary>
        /// The switch is read once, during type initialization. The field is true only when the
        /// switch exists and is set to true; a missing switch gives false, so the separate-thread
        /// path below is the default.
        /// </summary>
        private static readonly bool _useOldBehavior31751 =
            global::System.AppContext.TryGetSwitch("Microsoft.EntityFrameworkCore.Issue31751", out var enabled31751) && enabled31751;

        /// <summary>
        /// Runs once, before the first read of Instance. If Initialize or FinalizeModel throws
        /// here, the type initializer fails, and every later use of the type throws
        /// TypeInitializationException.
        /// </summary>
        static MainDbContextModel()
        {
            var model = new MainDbContextModel();

            if (_useOldBehavior31751)
            {
                model.Initialize();
            }
            else
            {
                // The thread gets a maximum stack of 10485760 bytes (10 × 1024 × 1024, so 10 MiB).
                // Join blocks the static constructor until Initialize returns, so FinalizeModel
                // never runs on a half-built model.
                var thread = new global::System.Threading.Thread(start: model.Initialize, maxStackSize: 10485760);
                thread.Start();
                thread.Join();
            }

            // FinalizeModel returns an IModel, so the result is cast back to this type before it
            // is stored. Instance then serves this finalized object, not the pre-finalize model.
            _instance = (MainDbContextModel)model.FinalizeModel();
        }

        /// <summary>
        /// The constructor is private, so the static constructor is the only place a model is
        /// built. entityTypeCount is 38, which matches the 38 Create calls in Initialize; adding or
        /// removing an entity type needs both changed together.
        /// </summary>
        private MainDbContextModel()
            : base(skipDetectChanges: false, modelId: new Guid("da8b42c9-346b-4309-8535-591aa7532776"), entityTypeCount: 38, typeConfigurationCount: 0)
        {
        }

        /// <summary>
        /// Stays null until the static constructor assigns it. Because the static constructor runs
        /// before any read of Instance, callers never see that null.
        /// </summary>
        private static MainDbContextModel _instance;
        public static IModel Instance => _instance;

        /// <summary>
        /// The order of the three passes matters. Every entity type must exist before a foreign key
        /// can refer to it, and annotations are added only after the keys are in place.
        /// </summary>
        private void Initialize()
        {
            var api = ApiEntityType.Create(this);
            var audit = AuditEntityType.Create(this);
            var buttonAppearance = ButtonAppearanceEntityType.Create(this);
            var continuousAction = ContinuousActionEntityType.Create(this);
            var controlSurface = ControlSurfaceEntityType.Create(this);
            var controlSurfaceAssignment = ControlSurfaceAssignmentEntityType.Create(this);
            var controlSurfaceBank = ControlSurfaceBankEntityType.Create(this);
            var controlSurfaceSection = ControlSurfaceSectionEntityType.Create(this);
            var cue = CueEntityType.Create(this);
            var cueFadeMask = CueFadeMaskEntityType.Create(this);
            var customMenuSetting = CustomMenuSettingEntityType.Create(this);
            var deviceDetails = DeviceDetailsEntityType.Create(this);
            var effect = EffectEntityType.Create(this);
            var fixtureInstance = FixtureInstanceEntityType.Create(this);
            var fixtureProfile = FixtureProfileEntityType.Create(this);
            var inputMapping = InputMappingEntityType.Create(this);
            var inputTrigger = InputTriggerEntityType.Create(this);
            var midiBinding = MidiBindingEntityType.Create(this);
            var monitoredAttribute = MonitoredAttributeEntityType.Create(this);
            var monitoredDevice = MonitoredDeviceEntityType.Create(this);
            var oscBinding = OscBindingEntityType.Create(this);
            var oscClient = OscClientEntityType.Create(this);
            var output = OutputEntityType.Create(this);
            var outputEvent = OutputEventEntityType.Create(this);
            var pluginSetting = PluginSettingEntityType.Create(this);
            var preset = PresetEntityType.Create(this);
            var role = RoleEntityType.Create(this);
            var satellite = SatelliteEntityType.Create(this);
            var satelliteButton = SatelliteButtonEntityType.Create(this);
            var schedule = ScheduleEntityType.Create(this);
            var scheduleSnooze = ScheduleSnoozeEntityType.Create(this);
            var sound = SoundEntityType.Create(this);
            var timeline = TimelineEntityType.Create(this);
            var timelineEvent = TimelineEventEntityType.Create(this);
            var triggerAction = TriggerActionEntityType.Create(this);
            var user = UserEntityType.Create(this);
            var userToken = UserTokenEntityType.Create(this);
            var zone = ZoneEntityType.Create(this);

            // Each CreateForeignKeyN call takes the entity type that declares the key first and
            // the referenced type second. ControlSurfaceAssignment declares eight of them,
            // numbered 1 to 8, and each points at a different type. The numbering must line up
            // with the methods defined on that entity-type class.
            ControlSurfaceEntityType.CreateForeignKey1(controlSurface, oscClient);
            ControlSurfaceAssignmentEntityType.CreateForeignKey1(controlSurfaceAssignment, buttonAppearance);
            ControlSurfaceAssignmentEntityType.CreateForeignKey2(controlSurfaceAssignment, continuousAction);
            ControlSurfaceAssignmentEntityType.CreateForeignKey3(controlSurfaceAssignment, controlSurfaceBank);
            ControlSurfaceAssignmentEntityType.CreateForeignKey4(controlSurfaceAssignment, controlSurface);
            ControlSurfaceAssignmentEntityType.CreateForeignKey5(controlSurfaceAssignment, controlSurfaceSection);
            ControlSurfaceAssignmentEntityType.CreateForeignKey6(controlSurfaceAssignment, midiBinding);
            ControlSurfaceAssignmentEntityType.CreateForeignKey7(controlSurfaceAssignment, oscBinding);
            ControlSurfaceAssignmentEntityType.CreateForeignKey8(controlSurfaceAssignment, triggerAction);
            ControlSurfaceBankEntityType.CreateForeignKey1(controlSurfaceBank, controlSurface);
            ControlSurfaceSectionEntityType.CreateForeignKey1(controlSurfaceSection, controlSurface);
            FixtureInstanceEntityType.CreateForeignKey1(fixtureInstance, fixtureProfile);
            FixtureInstanceEntityType.CreateForeignKey2(fixtureInstance, zone);
            InputTriggerEntityType.CreateForeignKey1(inputTrigger, triggerAction);
            SatelliteButtonEntityType.CreateForeignKey1(satelliteButton, buttonAppearance);
            SatelliteButtonEntityType.CreateForeignKey2(satelliteButton, satellite);
            SatelliteButtonEntityType.CreateForeignKey3(satelliteButton, triggerAction);
            ScheduleEntityType.CreateForeignKey1(schedule, triggerAction);
            TimelineEventEntityType.CreateForeignKey1(timelineEvent, timeline);
            UserEntityType.CreateForeignKey1(user, role);
            UserTokenEntityType.CreateForeignKey1(userToken, user);

            // Adds table, schema and view mappings for each of the 38 entity types, one call per
            // type. This pass relies on the entity types created above.
            ApiEntityType.CreateAnnotations(api);
            AuditEntityType.CreateAnnotations(audit);
            ButtonAppearanceEntityType.CreateAnnotations(buttonAppearance);
            ContinuousActionEntityType.CreateAnnotations(continuousAction);
            ControlSurfaceEntityType.CreateAnnotations(controlSurface);
            ControlSurfaceAssignmentEntityType.CreateAnnotations(controlSurfaceAssignment);
            ControlSurfaceBankEntityType.CreateAnnotations(controlSurfaceBank);
            ControlSurfaceSectionEntityType.CreateAnnotations(controlSurfaceSection);
            CueEntityType.CreateAnnotations(cue);
            CueFadeMaskEntityType.CreateAnnotations(cueFadeMask);
            CustomMenuSettingEntityType.CreateAnnotations(customMenuSetting);
            DeviceDetailsEntityType.CreateAnnotations(deviceDetails);
            EffectEntityType.CreateAnnotations(effect);
            FixtureInstanceEntityType.CreateAnnotations(fixtureInstance);
            FixtureProfileEntityType.CreateAnnotations(fixtureProfile);
            InputMappingEntityType.CreateAnnotations(inputMapping);
            InputTriggerEntityType.CreateAnnotations(inputTrigger);
            MidiBindingEntityType.CreateAnnotations(midiBinding);
            MonitoredAttributeEntityType.CreateAnnotations(monitoredAttribute);
            MonitoredDeviceEntityType.CreateAnnotations(monitoredDevice);
            OscBindingEntityType.CreateAnnotations(oscBinding);
            OscClientEntityType.CreateAnnotations(oscClient);
            OutputEntityType.CreateAnnotations(output);
            OutputEventEntityType.CreateAnnotations(outputEvent);
            PluginSettingEntityType.CreateAnnotations(pluginSetting);
            PresetEntityType.CreateAnnotations(preset);
            RoleEntityType.CreateAnnotations(role);
            SatelliteEntityType.CreateAnnotations(satellite);
            SatelliteButtonEntityType.CreateAnnotations(satelliteButton);
            ScheduleEntityType.CreateAnnotations(schedule);
            ScheduleSnoozeEntityType.CreateAnnotations(scheduleSnooze);
            SoundEntityType.CreateAnnotations(sound);
            TimelineEntityType.CreateAnnotations(timeline);
            TimelineEventEntityType.CreateAnnotations(timelineEvent);
            TriggerActionEntityType.CreateAnnotations(triggerAction);
            UserEntityType.CreateAnnotations(user);
            UserTokenEntityType.CreateAnnotations(userToken);
            ZoneEntityType.CreateAnnotations(zone);

            // Stores the product version string as a model-level annotation.
            AddAnnotation("ProductVersion", "10.0.9");
        }
    }

    /// <summary>
    /// The attribute marks this class as Entity Framework Core infrastructure. Only Initialize
    /// above calls its two methods, first Create and later CreateAnnotations.
    /// </summary>
    [EntityFrameworkInternal]
    public class MidiBindingEntityType
    {
        /// <summary>
        /// baseEntityType defaults to null, which registers MidiBinding with no base type. The
        /// counts presize the entity type: 4 properties, no navigations, no complex properties and
        /// 1 key. They must match the AddProperty and AddKey calls below.
        /// </summary>
        public static RuntimeEntityType Create(RuntimeModel model, RuntimeEntityType baseEntityType = null)
        {
            var runtimeEntityType = model.AddEntityType(
                "JalneTec.RalriTia.DataModel.MidiBinding",
                typeof(MidiBinding),
                baseEntityType,
                sharedClrType: false,
                indexerPropertyInfo: null,
                propertyCount: 4,
                navigationCount: 0,
                complexPropertyCount: 0,
                keyCount: 1);

            // The key value is generated when a row is added. A value equal to the sentinel 0
            // counts as unset, so a new MidiBinding with MidiBindingId 0 gets a generated value.
            // afterSaveBehavior Throw makes changing the key of an already saved entity throw.
            var midiBindingId = runtimeEntityType.AddProperty(
                "MidiBindingId",
                typeof(int),
                propertyInfo: typeof(MidiBinding).GetProperty("MidiBindingId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(MidiBinding).GetField("<MidiBindingId>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                valueGenerated: ValueGenerated.OnAdd,
                afterSaveBehavior: PropertySaveBehavior.Throw,
                sentinel: 0);
            // Both the property and its auto-property backing field are found by reflection, so
            // renaming the property in MidiBinding breaks this lookup. Sentinel 0 is the byte
            // value treated as unset.
            runtimeEntityType.AddProperty(
                "Channel",
                typeof(byte),
                propertyInfo: typeof(MidiBinding).GetProperty("Channel", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(MidiBinding).GetField("<Channel>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                sentinel: (byte)0);
            // Unlike the byte properties, MessageType is a reference type and gets no sentinel, so
            // the default for that type applies.
            runtimeEntityType.AddProperty(
                "MessageType",
                typeof(string),
                propertyInfo: typeof(MidiBinding).GetProperty("MessageType", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(MidiBinding).GetField("<MessageType>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!);
            runtimeEntityType.AddProperty(
                "Number",
                typeof(byte),
                propertyInfo: typeof(MidiBinding).GetProperty("Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                fieldInfo: typeof(MidiBinding).GetField("<Number>k__BackingField", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.DeclaredOnly)!,
                sentinel: (byte)0);

            // The primary key has one column, MidiBindingId. It is built from the property object
            // returned by AddProperty above, so that property must be added before the key.
            var key = runtimeEntityType.AddKey(
                new[] { midiBindingId });
            runtimeEntityType.SetPrimaryKey(key);

            return runtimeEntityType;
        }

        /// <summary>
        /// Called from Initialize only after all entity types and foreign keys exist. It maps this
        /// entity to a table rather than to a view, a function or a raw SQL query.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // The null annotations leave no function, schema, SQL query, view or view schema
            // configured for this entity.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            // Rows for this entity live in the table named MidiBinding.
            runtimeEntityType.AddAnnotation("Relational:TableName", "MidiBinding");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
