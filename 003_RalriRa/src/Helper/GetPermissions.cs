using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace RalriRa.Helper
{
    /// <summary>
    /// Asks for what scanning for Bluetooth LE units needs: the location permission.
    /// </summary>
    public class GetPermissions
    {
        private readonly CrossPermissions _permissions;

        public GetPermissions(CrossPermissions permissions)
        {
            _permissions = permissions;
        }

        public async Task RequestPermissionsIfNeeded()
        {
            if (await _permissions.CheckPermissionStatusAsync(Permission.Location) != PermissionStatus.Granted)
                await _permissions.RequestPermissionsAsync(Permission.Location);
        }
    }
}
