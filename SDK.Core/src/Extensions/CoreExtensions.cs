using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SDK.Core.Extensions;

public static class CoreExtensions
{
    /// <summary>
    /// True for every method that returns a Task, whether or not it is declared async.
    /// </summary>
    public static bool IsAsync(this MethodInfo method)
    {
        return typeof(Task).IsAssignableFrom(method.ReturnType);
    }

    /// <summary>
    /// Gives the local Users group full control of the file or folder (Windows only).
    /// </summary>
    public static void GrantPermissionsForAllUsers(this FileSystemInfo info)
    {
        if (!OperatingSystem.IsWindows() || !info.Exists)
            return;

        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        if (info is DirectoryInfo directory)
        {
            DirectorySecurity security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        else if (info is FileInfo file)
        {
            FileSecurity security = file.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.FullControl, AccessControlType.Allow));
            file.SetAccessControl(security);
        }
    }
}
