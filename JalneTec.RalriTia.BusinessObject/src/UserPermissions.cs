/*
 * Permissions checked against the current user, with Description attributes supplying display text
 * for some members. Values are positional, starting from Unknown at zero. Inserting a member
 * mid-list therefore shifts every later number, while the aliases at the end add no new values.
 */
using System.ComponentModel;

namespace JalneTec.RalriTia.BusinessObject
{
    public enum UserPermissions
    {
        Unknown = 0,
        [Description("Allow access to items set for 'Only Admins'")]
        AccessOnlyAdminItems,
        ChangeCustomMenu,
        ChangeNetworkSettings,
        ChangeOutputSettings,
        ChangePluginSettings,
        ChangePreferenceSettings,
        ChangeScreenUnlockPin,
        ChangeSystemSettings,
        ChangeUserSettings,
        CreateCloudBackup,
        CreateDemoData,
        CreateLocalBackup,
        DeleteCue,
        DeletePreset,
        DeleteSchedule,
        DeleteSound,
        DeleteUser,
        [Description("Allow Device Operations")]
        DeviceOperations,
        DownloadLogs,
        EditCue,
        EditCueFadeMasks,
        EditFixtures,
        EditPreset,
        EditRemoteControl,
        EditSchedule,
        EditSound,
        EditUser,
        [Description("Access File Explorer")]
        FileExplorer,
        FileExplorerDelete,
        FileExplorerDownload,
        FileExplorerRename,
        FileExplorerMove,
        FileExplorerUpload,
        FileExplorerUploadTransfer,
        FileExplorerAction,
        /// <summary>
        /// Pairs with CustomMenuOnly: its description says it lets a user ignore that restriction.
        /// </summary>
        [Description("Allow user to ignore `Custom Menu Only`")]
        OverrideCustomMenuOnly,
        ProcessCues,
        Record,
        RestoreCloudBackup,
        RestoreLocalBackup,
        SnoozeSchedules,
        [Description("Allow to Start/Stop output")]
        StartStopOutput,
        UpgradeSoftware,
        UserManagement,
        EditInputTrigger,
        DeleteInputTrigger,
        DeleteTimeline,
        EditTimeline,
        EditOutputEvent,
        DeleteOutputEvent,
        EditOutput,
        DeleteOutput,
        /// <summary>
        /// The only member tagged RestrictivePermission; its description says it narrows what the
        /// user sees instead of granting access.
        /// </summary>
        [RestrictivePermission]
        [Description("Restrict user to only see custom menu *")]
        CustomMenuOnly,
        ManageAmbientPresets,
        ManipulatePlayback,
        EditZones,
        ViewAuditLog,
        /// <summary>
        /// Aliases share numbers: ChangeSystemSettings counts to 8, so SystemSettings and
        /// Configuration both equal 8 and cannot be told apart at runtime.
        /// </summary>
        SystemSettings = ChangeSystemSettings,
        OutputSettings = ChangeOutputSettings,
        Configuration = ChangeSystemSettings,
        Themes = ChangePreferenceSettings,
        ManageUsers = UserManagement,
        Plugins = ChangePluginSettings,
    }
}
