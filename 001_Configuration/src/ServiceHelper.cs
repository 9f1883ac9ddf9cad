using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace Configuration
{
    /// <summary>
    /// Changes what ServiceController cannot: the start type of an installed service.
    /// </summary>
    public static class ServiceHelper
    {
        private const uint SERVICE_NO_CHANGE = 0xFFFFFFFF;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(SafeHandle hService, uint nServiceType, uint nStartType, uint nErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies,
            string lpServiceStartName, string lpPassword, string lpDisplayName);

        public static void ChangeStartMode(ServiceController service, ServiceStartMode mode)
        {
            // ServiceStartMode holds the service control manager's own start type values.
            if (!ChangeServiceConfig(service.ServiceHandle, SERVICE_NO_CHANGE, (uint)mode, SERVICE_NO_CHANGE,
                null, null, IntPtr.Zero, null, null, null, null))
            {
                throw new Win32Exception();
            }
        }
    }
}
