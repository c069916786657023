/*
 * Checks a runtime permission through the Plugin.Permissions cross-platform API and, if it is not
 * granted, asks the user once. GetPermission returns true only when the check or the request ends
 * in Granted; any other status returns false.
 */
using System;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace teltaRia.Core.Helpers
{
    public class PermissionHelper
    {

        public async static Task<bool> GetPermission<TPermission>() where TPermission : BasePermission, new()
        {
            var status = await CrossPermissions.Current.CheckPermissionStatusAsync<TPermission>();
            if (status != PermissionStatus.Granted)
            {
                var status2 = await CrossPermissions.Current.RequestPermissionAsync<TPermission>();
                if (status2 != PermissionStatus.Granted)
                {
                    return false;
                }
            }
            return true;
        }
    }

}
