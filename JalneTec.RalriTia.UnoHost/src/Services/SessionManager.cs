/*
 * Keeps the session state in subjects that always hold a current value, so a subscriber gets the
 * latest user, lock-down, custom-menu-only and lock-screen state at once. Every change of user
 * goes through SetUser, whether it is a log-on, a log-off, or an edit of the user or its role.
 * SetUser publishes the user and then works out lock-down and custom-menu-only again from that
 * user's permissions. A one-second timer compares the I/O manager's idle time with the configured
 * seconds and raises the lock screen. A log-on or ScreenIsUnlocked lowers it again.
 */
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using JalneTec.RalriTia.BusinessObject;
using JalneTec.RalriTia.BusinessObject.Interfaces;

namespace JalneTec.RalriTia.Services;

/// <summary>
/// The panel's session: the logged-on user (read with its role from the storage manager), what the
/// role permits, the lock-down and custom-menu-only states the host config asks for, and the screen
/// lock after LockScreenSeconds without user activity.
/// </summary>
public class SessionManager : ISessionManager, IDisposable
{
    private readonly ILogger log;
    private readonly StorageManager storageManager;
    private readonly IConfigManager configManager;
    private readonly IIoManager ioManager;
    /// <summary>
    /// Starts with no user. A null user means nobody is logged on, and every permission check then
    /// gives false.
    /// </summary>
    private readonly SubjectWithValue<User> currentUser = new(null!);
    private readonly SubjectWithValue<bool> isCustomMenuOnly = new(false);
    private readonly SubjectWithValue<bool> isAdminLockDown = new(false);
    private readonly SubjectWithValue<bool> lockScreen = new(false);
    /// <summary>
    /// Starts as null until a value is published, so subscribers can tell that state apart from
    /// false.
    /// </summary>
    private readonly SubjectWithValue<bool?> remoteConnected = new(null);
    private readonly Timer lockTimer;

    public SessionManager(ILogger<SessionManager> logger, StorageManager storageManager, IConfigManager configManager, IIoManager ioManager)
    {
        log = logger;
        this.storageManager = storageManager;
        this.configManager = configManager;
        this.ioManager = ioManager;
        // The first check runs one second after construction and then every second on a
        // thread-pool thread, so lockScreen can be raised off the UI thread.
        lockTimer = new Timer(_ => CheckLockScreen(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public IObservableWithValue<bool> IsCustomMenuOnly => isCustomMenuOnly.AsObservableWithValue();
    public IObservableWithValue<bool> IsAdminLockDown => isAdminLockDown.AsObservableWithValue();
    public IObservableWithValue<bool> LockScreen => lockScreen.AsObservableWithValue();
    public IObservableWithValue<bool?> RemoteConnected => remoteConnected.AsObservableWithValue();
    public ISubjectWithValue<bool?> PluginConnected { get; } = new SubjectWithValue<bool?>(null);
    public IObservableWithValue<User> CurrentUser => currentUser.AsObservableWithValue();

    public async Task LogOnUser(int userId, bool autoLogon = false)
    {
        var user = await storageManager.GetFullUser(userId);
        if (user == null)
        {
            // A deleted or unknown auto log-on user leaves nobody logged on, and the start goes on
            if (!autoLogon)
                throw new ArgumentException($"Unknown user {userId}");
            log.LogWarning("Auto logon user {UserId} is unknown or deleted: nobody is logged on", userId);
            return;
        }
        log.LogInformation("User {Name} logged on{Auto}", user.Name, autoLogon ? " automatically" : "");
        storageManager.SetAuditInfo(user.UserId, AuditSources.UserLocal, null!);
        SetUser(user);
        // A log-on always lowers the lock screen, even one raised for inactivity.
        lockScreen.OnNext(false);
    }

    public void LogOffUser()
    {
        log.LogInformation("User logged off");
        storageManager.SetAuditInfo(null, AuditSources.UserLocal, null!);
        SetUser(null);
    }

    /// <summary>
    /// Gives false when nobody is logged on or the user has no role, because the null checks end in
    /// false instead of throwing.
    /// </summary>
    public bool HasPermission(UserPermissions permission) => currentUser.Value?.Role?.Permissions.Contains(permission) == true;

    /// <summary>
    /// True when at least one of the permissions is held; an empty list gives false.
    /// </summary>
    public bool HasAnyPermissions(params UserPermissions[] permissions) => permissions.Any(HasPermission);

    /// <summary>
    /// Lock-down applies only when the host config asks for it and the user lacks
    /// AccessOnlyAdminItems. With lock-down on and nobody logged on, the result is true.
    /// </summary>
    public void UpdateAdminLockDown() =>
        isAdminLockDown.OnNext(configManager.CurrentHostConfig.AdminLockDown && !HasPermission(UserPermissions.AccessOnlyAdminItems));

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the user's own CustomMenuOnly permission always
    /// wins. Otherwise the host setting applies unless the user holds OverrideCustomMenuOnly; for
    /// example, host setting on and a user with only the override gives false.
    /// </summary>
    public void UpdateCustomMenuOnly() =>
        isCustomMenuOnly.OnNext(HasPermission(UserPermissions.CustomMenuOnly)
            || configManager.CurrentHostConfig.CustomMenuOnly && !HasPermission(UserPermissions.OverrideCustomMenuOnly));

    /// <summary>
    /// Gives an empty string, not null, when nobody is logged on.
    /// </summary>
    public Task<string> GetCurrentPin() => Task.FromResult(currentUser.Value?.Pin ?? string.Empty);

    public async Task ChangePin(string currentPin, string newPin)
    {
        // Checks are made in order: first a logged-on user, then the matching current PIN, and
        // only then is anything stored.
        var user = currentUser.Value ?? throw new UnauthorizedAccessException("No user is logged on");
        if (user.Pin != currentPin)
            throw new UnauthorizedAccessException("The current PIN is wrong");

        await storageManager.SetNewPin(user.UserId, newPin);
        // The session's user object takes the new PIN only after storage accepted it. If the save
        // throws, the old PIN stays in force for later checks.
        user.Pin = newPin;
    }

    /// <summary>
    /// The logged-on user was edited: the session takes the new details, keeping the role when none came.
    /// </summary>
    public void UpdateUser(User user)
    {
        // Edits of other users are ignored. With nobody logged on the ids also differ, since a
        // null id never equals the edited user's id.
        if (currentUser.Value?.UserId != user.UserId)
            return;

        // An edit that arrives without its role keeps the session's current role, so the user's
        // permissions do not drop away.
        user.Role ??= currentUser.Value.Role;
        SetUser(user);
    }

    public void UpdateRole(Role role)
    {
        // Only the logged-on user's role matters. The same user object is kept and published again
        // with the new role.
        if (currentUser.Value is not { } user || user.RoleId != role.RoleId)
            return;

        user.Role = role;
        SetUser(user);
    }

    public void ScreenIsUnlocked()
    {
        // Reports activity to the I/O manager before lowering the lock, since the lock timer
        // measures idle time from that manager.
        ioManager.UserActivity();
        lockScreen.OnNext(false);
    }

    private void SetUser(User? user)
    {
        // Null is published as it is for a log-off; the ! only silences the nullable warning.
        currentUser.OnNext(user!);
        UpdateAdminLockDown();
        UpdateCustomMenuOnly();
    }

    private void CheckLockScreen()
    {
        int seconds = configManager.CurrentHostConfig.LockScreenSeconds;
        // A value of zero or less turns the lock off. For example, with 60 seconds set and 75 s
        // idle, the lock is raised once; later ticks skip it while it is already up.
        if (seconds > 0 && !lockScreen.Value && ioManager.TimeSinceLastUserActivity >= TimeSpan.FromSeconds(seconds))
            lockScreen.OnNext(true);
    }

    public void Dispose()
    {
        lockTimer.Dispose();
        GC.SuppressFinalize(this);
    }
}
