using System.Threading.Tasks;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;

namespace QualeTra.Helpers
{
    public class PermissionManager
    {
        // True when the app may use the camera; asks the person if not yet.
        public async Task<bool> CheckCameraPermission()
        {
            PermissionStatus status = await CrossPermissions.Current.CheckPermissionStatusAsync<CameraPermission>();
            if (status != PermissionStatus.Granted)
            {
                status = await CrossPermissions.Current.RequestPermissionAsync<CameraPermission>();
            }
            return status == PermissionStatus.Granted;
        }
    }
}
