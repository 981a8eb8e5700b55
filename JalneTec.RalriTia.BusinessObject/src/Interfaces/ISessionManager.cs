/*
 * Contract for the logged-on user session: logging on and off, PIN changes, permission checks, and
 * observable state for locking, menu restriction, connections and the current user.
 */
using Haukcode.Reactive.Linq;
using Haukcode.Reactive.Subjects;
using System.Threading.Tasks;

namespace JalneTec.RalriTia.BusinessObject.Interfaces
{
    public interface ISessionManager
    {
        Task LogOnUser(int userId, bool autoLogon = false);
        void UpdateAdminLockDown();
        void UpdateCustomMenuOnly();
        void LogOffUser();

        IObservableWithValue<bool> IsCustomMenuOnly { get; }
        IObservableWithValue<bool> IsAdminLockDown { get; }
        IObservableWithValue<bool> LockScreen { get; }

        Task ChangePin(string currentPin, string newPin);
        Task<string> GetCurrentPin();

        void UpdateUser(User user);
        void UpdateRole(Role role);
        void ScreenIsUnlocked();

        IObservableWithValue<bool?> RemoteConnected { get; }
        /// <summary>
        /// The only member typed as a subject instead of an observable.
        /// </summary>
        ISubjectWithValue<bool?> PluginConnected { get; }

        IObservableWithValue<User> CurrentUser { get; }

        bool HasPermission(UserPermissions permission);

        /// <summary>
        /// Takes params, so callers can pass any number of permissions inline.
        /// </summary>
        bool HasAnyPermissions(params UserPermissions[] permissions);

    }
}
