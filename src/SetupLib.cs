/*
 * Holds shared setup settings as static fields plus helpers that use them: registry lookups under
 * HKEY_LOCAL_MACHINE, checks whether the configured server is this machine, a test query against a
 * database, and processor architecture detection through the Win32 GetSystemInfo call.
 * IsThisServer can rewrite Server, so code reading it afterwards sees "(LOCAL)".
 */
using Microsoft.Win32;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace DatabaseSynchronizer
{
    public class SetupLib
    {
        public enum eOperatingSystem
        {
            X64,
            x86,
            Itanium,
            Unknown
        }

        public static bool IsUpdate = false;

        public static string RegistryGroup = "Evvaza Teltevel";

        public static string ProgramGroup = "Accounting";

        public static ArrayList DatabasesName = new ArrayList();

        public static string DatabaseName = "Accounting";

        /// <summary>
        /// Uid, Pwd and IntegritySecurity feed the connection string built in CheckServerDatabase,
        /// which only tests Server for emptiness.
        /// </summary>
        public static string Server = "(LOCAL)";

        public static string Uid = "sa";

        public static string Pwd = "<password>";

        public static bool IntegritySecurity = false;

        public static string DBVersion = "1";


        [DllImport("kernel32.dll", EntryPoint = "GetSystemInfo")]
        public static extern void GetSystemInfo([MarshalAs(UnmanagedType.Struct)] ref SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Managed mirror of the native SYSTEM_INFO; field order and types must match the native
        /// layout for GetSystemInfo to fill it correctly.
        /// </summary>
        public struct SYSTEM_INFO
        {
            internal _PROCESSOR_INFO_UNION uProcessorInfo;
            public uint dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public uint dwNumberOfProcessors;
            public uint dwProcessorType;
            public uint dwAllocationGranularity;
            public ushort dwProcessorLevel;
            public ushort dwProcessorRevision;
        }

        /// <summary>
        /// Explicit layout overlays the 32-bit OEM id with the 16-bit architecture at offset 0 and
        /// the reserved word at offset 2, as in the native union.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct _PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            internal uint dwOemId;
            [FieldOffset(0)]
            internal ushort wProcessorArchitecture;
            [FieldOffset(2)]
            internal ushort wReserved;
        }

        /// <summary>
        /// Returns the subkey names under the given path; a missing path leaves rk null and the
        /// call throws.
        /// </summary>
        public static List<string> GetInstalledSoftwares(string Subkey)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Subkey))
            {
                return new List<string>(rk.GetSubKeyNames());
            }
        }

        /// <summary>
        /// Yields null when the value is absent, but throws when the subkey itself is absent.
        /// </summary>
        public static object GetRegistryValue(string Subkey, string Key)
        {
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(Subkey))
            {
                return rk.GetValue(Key);
            }
        }

        /// <summary>
        /// True for the machine name in any letter case, "." or "(LOCAL)", or for a name resolving
        /// to a local or loopback address, in which case Server is also set to "(LOCAL)"; any
        /// exception, such as a null Server, counts as not local.
        /// </summary>
        public static bool IsThisServer()
        {
            try
            {
                if (Server.ToUpper() == Environment.MachineName.ToUpper() || Server == "." || Server.ToUpper() == "(LOCAL)") return true;

                if (IsLocalIpAddress(Server))
                {
                    Server = "(LOCAL)";
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves both names and compares every pair of addresses. Example: "localhost" resolves
        /// to a loopback address and returns true at once; a failed resolution returns false.
        /// </summary>
        public static bool IsLocalIpAddress(string host)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                foreach (IPAddress hostIP in hostIPs)
                {
                    if (IPAddress.IsLoopback(hostIP)) return true;
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (hostIP.Equals(localIP)) return true;
                    }
                }


            }
            catch { }
            return false;
        }

        /// <summary>
        /// The connection uses Instance as its data source, not Server. Success means a SELECT
        /// getdate() ran; any exception, including bad credentials or an unreachable instance,
        /// returns false.
        /// </summary>
        public static bool CheckServerDatabase(string Database, string Instance)
        {
            if (Server == "" || Database == "")
            {
                return false;
            }

            SqlConnection cnn;

            if (IntegritySecurity)
            {
                cnn = new SqlConnection("Data Source=" + Instance + ";Initial Catalog=" + Database + ";Integrated Security=True");
            }
            else
            {
                cnn = new SqlConnection("Data Source=" + Instance + ";Initial Catalog=" + Database + ";Integrated Security=False;UID = " + Uid + ";pwd = " + Pwd + ";");
            }

            SqlDataAdapter da = new SqlDataAdapter("SELECT getdate()", cnn);

            try
            {
                da.Fill(new DataTable());
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Maps the architecture code from GetSystemInfo: 9 to X64, 6 to Itanium, 0 to x86,
        /// anything else to Unknown. A 32-bit process on 64-bit Windows receives the emulated x86
        /// value from this call.
        /// </summary>
        public static eOperatingSystem DeterminateOperatingSystem()
        {
            eOperatingSystem _OperatingSystem = eOperatingSystem.Unknown;

            SYSTEM_INFO stInfo = new SYSTEM_INFO();
            GetSystemInfo(ref stInfo);

            switch (stInfo.uProcessorInfo.wProcessorArchitecture)
            {
                case 9:
                    _OperatingSystem = eOperatingSystem.X64;

                    break;
                case 6:
                    _OperatingSystem = eOperatingSystem.Itanium;
                    break;
                case 0:
                    _OperatingSystem = eOperatingSystem.x86;
                    break;
                default:
                    _OperatingSystem = eOperatingSystem.Unknown;
                    break;
            }

            return _OperatingSystem;
        }
    }
}
