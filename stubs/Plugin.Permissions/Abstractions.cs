// Stand-in for Plugin.Permissions: the permission kinds and answers that the app asks about.
namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Location
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }
}
