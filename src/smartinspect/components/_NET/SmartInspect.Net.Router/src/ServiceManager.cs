/*
 * Installs and removes Windows services by calling the native service control manager functions in
 * advapi32. Each public method first opens the local service control manager and then creates or
 * opens a service by name through that handle. Every native handle is wrapped in a SafeHandle
 * subclass whose release calls CloseServiceHandle. A failure shows up as an invalid handle or a
 * false return, and is raised as a Win32Exception carrying the recorded last error.
 */
using System;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Gurock.SmartInspect.Router
{
    /// <summary>
    /// Provides access to service manager facilities.
    /// </summary>
    public static class ServiceManager
    {
        /// <summary>
        /// Bit flags requested on a single service; each composite Generic member ORs a shared
        /// 131072 bit with specific rights, e.g. GenericExecute = 131072|256|64|16|32 = 131440.
        /// </summary>
        [Flags]
        private enum ServiceAccessRights : int
        {
            QueryConfig                  = 1,
            ChangeConfig                 = 2,
            QueryStatus                  = 4,
            EnumerateDependents          = 8,
            Start                        = 16,
            Stop                         = 32,
            PauseContinue                = 64,
            Interrogate                  = 128,
            UserDefinedControl           = 256,
            AllAccess                    = 983551,
            Delete                       = 65536,
            GenericRead                  = (131072 | Interrogate | QueryConfig | QueryStatus | EnumerateDependents),
            GenericWrite                 = (131072 | ChangeConfig),
            GenericExecute               = (131072 | UserDefinedControl | PauseContinue | Start | Stop)
        }

        /// <summary>
        /// Rights requested on the manager itself: InstallService asks only for CreateService (2),
        /// while UninstallService asks for GenericWrite = 131072|2|32 = 131106.
        /// </summary>
        [Flags]
        private enum ServiceControlAccessRights : int
        {
            Connect                      = 1,
            CreateService                = 2,
            EnumerateService             = 4,
            Lock                         = 8,
            QueryLockStatus              = 16,
            ModifyBootConfig             = 32,
            AllAccess                    = 983103,
            GenericRead                  = (131072 | EnumerateService | QueryLockStatus),
            GenericWrite                 = (131072 | CreateService | ModifyBootConfig),
            GenericExecute               = (131072 | Connect | Lock)
        }

        /// <summary>
        /// Only Win32OwnProcess is used here, which registers the service as running in a process
        /// of its own.
        /// </summary>
        [Flags]
        private enum ServiceType : int
        {
            KernelDriver                 = 1,
            FileSystemDriver             = 2,
            Adapter                      = 4,
            RecognizerDriver             = 8,
            Win32OwnProcess              = 16,
            Win32ShareProcess            = 32
        }

        /// <summary>
        /// InstallService passes AutoStart, so the manager starts the installed service itself at
        /// system startup.
        /// </summary>
        private enum ServiceStartType : int
        {
            BootStart           = 0,
            SystemStart         = 1,
            AutoStart           = 2,
            DemandStart         = 3,
            Disabled            = 4
        }

        /// <summary>
        /// Plain sequential values rather than flags; InstallService uses ErrorNormal.
        /// </summary>
        private enum ServiceErrorControl : int
        {
            ErrorIgnore         = 0,
            ErrorNormal         = 1,
            ErrorSevere         = 2,
            ErrorCritical       = 3
        }

        /// <summary>
        /// Owns a native manager or service handle with ownsHandle set to true, so disposing or
        /// finalizing it runs ReleaseHandle; the marshaller can return it directly from the imports
        /// below.
        /// </summary>
        private class ServiceHandle : SafeHandle
	    {
		    public ServiceHandle()
			    : base(IntPtr.Zero, true)
		    {
		    }

		    protected override bool ReleaseHandle()
		    {
			    return CloseServiceHandle(base.handle);
		    }

		    /// <summary>
		    /// The native open and create calls return zero on failure, so callers test IsInvalid
		    /// right after each call; a closed handle also counts as invalid.
		    /// </summary>
		    public override bool IsInvalid
		    {
			    get { return ((base.IsClosed) || (base.handle == IntPtr.Zero)); }
		    }
	    };

        /// <summary>
        /// With the default ANSI character set and no ExactSpelling, these imports bind to the ANSI
        /// variants; SetLastError keeps the error code for the Win32Exception thrown by callers.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="OpenSCManager", SetLastError=true)]
        private static extern ServiceHandle OpenSCManager(string machineName, string databaseName, ServiceControlAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint="CreateService", SetLastError=true)]
        private static extern ServiceHandle CreateService(
            ServiceHandle scManager,
            string serviceName,
            string displayName,
            ServiceAccessRights desiredAccess,
            ServiceType serviceType,
            ServiceStartType startType,
            ServiceErrorControl errorControl,
            string binaryPathName,
            string loadOrderGroup,
            int tagId,
            string dependencies,
            string serviceStartName,
            string password);

        [DllImport("advapi32.dll", EntryPoint="OpenService", SetLastError=true)]
        private static extern ServiceHandle OpenService(ServiceHandle scManager, string serviceName, ServiceAccessRights desiredAccess);

        [DllImport("advapi32.dll", EntryPoint="DeleteService", SetLastError=true)]
        private static extern bool DeleteService(ServiceHandle handle);

        /// <summary>
        /// Only ReleaseHandle calls this, and its boolean result is the only outcome used, so no
        /// last error is kept.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CloseServiceHandle")]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Registers a single service with the specified servce information (<see cref="ServiceInfo" />).
        /// </summary>
        /// <param name="info">Service information used to install the service.</param>
        public static void InstallService(ServiceInfo info)
        {
            // Open service manager
            using (ServiceHandle scm = OpenSCManager(null, null, ServiceControlAccessRights.CreateService))
            {
                // The parameterless Win32Exception reads the last error of the failed
                // OpenSCManager call, so it must be built before any other native call runs.
                if (scm.IsInvalid)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // Install service
                ServiceHandle service = CreateService
                (
                    scm,
                    info.ShortName,
                    info.DisplayName,
                    ServiceAccessRights.AllAccess,
                    ServiceType.Win32OwnProcess,
                    ServiceStartType.AutoStart,
                    ServiceErrorControl.ErrorNormal,
                    info.ServicePath,
                    null, 0, null,
                    info.ServiceUser,
                    null
                );

                // An invalid handle means CreateService failed, and the exception then carries its
                // error code.
                if (service.IsInvalid)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // The handle is only needed to confirm that the service was created, so it is
                // closed at once; the manager handle is closed when the using block ends.
                service.Dispose();
            }
        }

        /// <summary>
        /// Unregisters a single service with the specified service information (<see cref="ServiceInfo" />).
        /// </summary>
        /// <param name="info">Service information used to uninstall the service.</param>
        public static void UninstallService(ServiceInfo info)
        {
            // Open service manager for delete access
            using (ServiceHandle scm = OpenSCManager(null, null, ServiceControlAccessRights.GenericWrite))
            {
                // The manager handle only has to stay open while the service is opened by name
                // below.
                if (scm.IsInvalid)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // Open service for delete access
                ServiceHandle service = OpenService(scm, info.ShortName, ServiceAccessRights.Delete);
                // This fails when the service named info.ShortName cannot be opened with the
                // Delete right, and the error code comes from OpenService.
                if (service.IsInvalid)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                // Because this block is nested inside the manager's using block, the service
                // handle is closed before the manager handle.
                using (service)
                {
                    // Remove service
                    if (!DeleteService(service))
                    {
                        // A false return is raised with DeleteService's last error, and both using
                        // blocks still close their handles as the exception leaves them.
                        throw new System.ComponentModel.Win32Exception();
                    }
                }
            }
        }
    };
}
