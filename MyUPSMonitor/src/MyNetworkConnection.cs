using System;
using System.Runtime.InteropServices;  

namespace MyUPSMonitor
{
    /// <summary>
    /// Holds one connection to a network share from construction until Dispose or finalization.
    /// Wrapping it in a using block releases the connection at a known point.
    /// </summary>
    public class MyNetworkConnection : IDisposable
    {

        #region internal types

        /// <summary>
        /// Field order and sequential layout must match the native NETRESOURCE structure. Being a
        /// class, it is passed to the native call by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class NETRESOURCE
        {
            public ResourceScope dwScope = 0;
            public ResourceType dwType = ResourceType.RESOURCETYPE_ANY;
            public ResourceDisplayType dwDisplayType = ResourceDisplayType.RESOURCEDISPLAYTYPE_GENERIC;
            public ResourceUsage dwUsage = 0;
            /// <summary>
            /// The strings are marshalled as ANSI to match CharSet.Ansi on WNetAddConnection2;
            /// changing one without the other garbles the names.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpLocalName = null;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpRemoteName = null;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpComment = null;
            [MarshalAs(UnmanagedType.LPStr)]
            public string lpProvider;
        }

        /// <summary>
        /// The Resourcescope enumeration contains constants that specify which resources a call to the WNetEnumResource function is to examine.
        /// </summary>
        /// <remarks>This enumeration is used by the NETRESOURCE structure.</remarks>
        /// <see>NETRESOURCE</see>
        public enum ResourceScope : int
        {
            RESOURCE_CONNECTED = 0x00000001,
            RESOURCE_GLOBALNET = 0x00000002,
            RESOURCE_REMEMBERED = 0x00000003,
            RESOURCE_RECENT = 0x00000004,
            RESOURCE_CONTEXT = 0x00000005
        }

        /// <summary>
        /// The Resourcetype enumeration contains constants that specify the type of resource being enumerated or connected to.
        /// </summary>
        /// <remarks>This enumeration is used by the NETRESOURCE structure.</remarks>
        /// <see>NETRESOURCE</see>
        public enum ResourceType : int
        {
            RESOURCETYPE_ANY = 0x00000000,
            RESOURCETYPE_DISK = 0x00000001,
            RESOURCETYPE_PRINT = 0x00000002,
            RESOURCETYPE_RESERVED = 0x00000003,
        }

        /// <summary>
        /// The Resourcedisplaytype enumeration contains constants that specify how the browse list should present an object.
        /// </summary>
        /// <remarks>This enumeration is used by the NETRESOURCE structure.</remarks>
        /// <see>NETRESOURCE</see>
        public enum ResourceDisplayType : int
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0x00000000,
            RESOURCEDISPLAYTYPE_DOMAIN = 0x00000001,
            RESOURCEDISPLAYTYPE_SERVER = 0x00000002,
            RESOURCEDISPLAYTYPE_SHARE = 0x00000003,
            RESOURCEDISPLAYTYPE_FILE = 0x00000004,
            RESOURCEDISPLAYTYPE_GROUP = 0x00000005,
            RESOURCEDISPLAYTYPE_NETWORK = 0x00000006,
            RESOURCEDISPLAYTYPE_ROOT = 0x00000007,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 0x00000008,
            RESOURCEDISPLAYTYPE_DIRECTORY = 0x00000009,
            RESOURCEDISPLAYTYPE_TREE = 0x0000000A,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 0x0000000B
        }

        public enum ResourceConnection
        {
            CONNECT_UPDATE_PROFILE = 0x00000001,
            CONNECT_UPDATE_RECENT = 0x00000002,
            CONNECT_TEMPORARY = 0x00000004,
            CONNECT_INTERACTIVE = 0x00000008,
            CONNECT_PROMPT = 0x00000010,
            CONNECT_REDIRECT = 0x00000080,
            CONNECT_CURRENT_MEDIA = 0x00000200,
            CONNECT_COMMAND_LINE = 0x00000800,
            CONNECT_CMD_SAVECRED = 0x00001000,
            CONNECT_CRED_RESET = 0x00002000,
        }

        public enum ResourceUsage
        {
            RESOURCEUSAGE_CONNECTABLE = 0x00000001,
            RESOURCEUSAGE_CONTAINER = 0x00000002,
            RESOURCEUSAGE_NOLOCALDEVICE = 0x00000004,
            RESOURCEUSAGE_SIBLING = 0x00000008,
            RESOURCEUSAGE_ATTACHED = 0x00000010,
            /// <summary>
            /// With these values RESOURCEUSAGE_ALL is 0x01 | 0x02 | 0x10 = 0x13. NOLOCALDEVICE and
            /// SIBLING are not part of it.
            /// </summary>
            RESOURCEUSAGE_ALL = (RESOURCEUSAGE_CONNECTABLE | RESOURCEUSAGE_CONTAINER | RESOURCEUSAGE_ATTACHED),
        }
        #endregion

        #region dll imports
        /// <summary>
        /// The WNetAddConnection2 function makes a connection to a network resource and can redirect a local device to the network resource.
        /// </summary>
        /// <param name="lpNetResource">Pointer to a NETRESOURCE structure that specifies details of the proposed connection, such as information about the network resource, local device, and network resource provider.</param>
        /// <param name="lpPassword">Pointer to a null-terminated string that specifies the password to be used in making the connection. This parameter can be NULL.</param>
        /// <param name="lpUserName">Pointer to a null-terminated string that specifies the user name for making the connection. The string can be NULL if the network provider uses a default user name. If this parameter is an empty string, the function uses the default user name.</param>
        /// <param name="dwFlags">The dwFlags parameter can be one or more of the following connection options.</param>
        /// <returns>If this function succeeds, the return value is NO_ERROR. </returns>
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Ansi)]
        static extern int WNetAddConnection2([In] NETRESOURCE lpNetResource, [In, MarshalAs(UnmanagedType.LPStr)] string lpPassword,
        [In, MarshalAs(UnmanagedType.LPStr)] string lpUserName, [In] int dwFlags);

        /// <summary>
        /// The WNetCancelConnection2 function cancels an existing network connection. You can also call the function to remove remembered network connections that are not currently connected.
        /// </summary>
        /// <param name="lpName">Pointer to a constant null-terminated string that specifies the name of either the redirected local device or the remote network resource to disconnect from.</param>
        /// <param name="dwFlags">The dwFlags parameter can be one or more of the following values.</param>
        /// <param name="bForce">Specifies whether the disconnection should occur if there are open files or jobs on the connection. If this parameter is FALSE, the function fails if there are open files or jobs.</param>
        /// <returns>If the operation succeeds, the return value is NO_ERROR.</returns>
        [DllImport("mpr.dll")]
        static extern int WNetCancelConnection2(string lpName, [In] int dwFlags, [In] bool bForce);
        #endregion

        #region class implementation
        bool disposed = false;
        string _netName;

        /// <summary>
        /// Establishes a connection to a disk share in the local network
        /// </summary>
        /// <param name="networkName">Name of the network share</param>
        /// <param name="userName">Network user name</param>
        /// <param name="password">Network user password</param>
        public MyNetworkConnection(string networkName, string userName, string password)
        {
            // A finalizer still runs when a constructor throws; a failed connect suppresses it, so it
            // does not cancel a connection by this name that this object never made.
            _netName = networkName;
            NETRESOURCE nr = new NETRESOURCE();
            nr.dwScope = ResourceScope.RESOURCE_GLOBALNET;
            nr.dwType = ResourceType.RESOURCETYPE_DISK;
            nr.dwDisplayType = ResourceDisplayType.RESOURCEDISPLAYTYPE_SHARE;
            // The remote name is a UNC share path such as \\server\share. lpLocalName stays null,
            // so no drive letter is redirected and the share is reached by its UNC path.
            nr.lpRemoteName = networkName;         
            // The native signature takes the password before the user name. Flags 0 means the
            // connection is not stored in the user profile, so it does not reappear after logon.
            int result = WNetAddConnection2(nr, password, userName, 0);
            if (result != 0)
            {
                // A non-zero result is a Win32 error code, kept in the exception's HResult.
                GC.SuppressFinalize(this);
                throw new System.IO.IOException("Connection Error!", result);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After an explicit Dispose the finalizer is suppressed, so it does not cancel the
            // connection a second time.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes the cancel happen at most once per instance.
            if (!this.disposed)
            {
                if (disposing)
                {
                }
                // bForce true drops the connection even with files still open on it. The result is
                // ignored, so a failed cancel goes unreported. This runs on both the Dispose and
                // finalizer paths, because the connection is an unmanaged resource.
                WNetCancelConnection2(_netName, 0, true);
                disposed = true;
            }
        }

        ~MyNetworkConnection()
        {
            Dispose(false);
        }

        #endregion

    }
}
