// Stand-in for Plugin.Permissions: answers as the phone's settings do, which grant what is asked.
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.Permissions.Abstractions;

namespace Plugin.Permissions
{
    public class CrossPermissions
    {
        private readonly Dictionary<Permission, PermissionStatus> _statuses = new Dictionary<Permission, PermissionStatus>();

        public static CrossPermissions Current { get; } = new CrossPermissions();

        /// <summary>
        /// Unknown until the permission was asked for.
        /// </summary>
        public async Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            // The phone answers later, through the activity.
            await Task.Yield();
            lock (_statuses)
            {
                return _statuses.TryGetValue(permission, out var status) ? status : PermissionStatus.Unknown;
            }
        }

        /// <summary>
        /// The user allows each asked permission; the answers are kept for later checks.
        /// </summary>
        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            await Task.Yield();
            var result = new Dictionary<Permission, PermissionStatus>();
            lock (_statuses)
            {
                foreach (var permission in permissions)
                {
                    _statuses[permission] = PermissionStatus.Granted;
                    result[permission] = PermissionStatus.Granted;
                }
            }

            return result;
        }
    }
}
