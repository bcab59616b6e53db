/*
 * Lists SQL Server instances for selection. It combines locally installed instances from the
 * registry with the server names that ODBC browsing returns, using P/Invoke into odbc32.dll with
 * safe handles for the environment and connection. The environment handle must be set to ODBC 3
 * before a connection handle is allocated and browsed. Any ODBC failure returns only the registry
 * names found so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using Microsoft.Win32.SafeHandles;

namespace Brarebex.NoSpamProxy.Setup.Settings
{
    // Based on SqlDataSourceEnumerator.Enumerate()
    // https://referencesource.microsoft.com/#System.Data/System/Data/SqlClient/SqlDataSourceEnumerator.cs,012b41b7dad9b38d
    internal static class SqlEnumerator
    {
        private const int SqlMaxOutput = 8192;
        private const string SqlDriverPrefix = "Driver={SQL Server}";
        /// <summary>
        /// Passed as the input string length to mean the input is null-terminated.
        /// </summary>
        private const short SqlNts = -3;
        private const int SqlAttrOdbcVersion = 200;
        private const int SqlOvOdbc3 = 3;

        /// <summary>
        /// The list is sorted only when browsing gets as far as SqlBrowseConnect; the earlier
        /// failure returns give the registry names in registry order.
        /// </summary>
        public static IReadOnlyCollection<string> EnumerateSqlInstances()
        {
            short outLen = 0;
            var servers = new List<string>();

            var instances = RegistryReader.ReadStringArrayKey(@"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances");
            if (instances != null)
            {
                foreach (var instance in instances)
                {
                    // The default instance is named by the host alone, and named instances are
                    // given as "(local)\name".
                    if (instance == "MSSQLSERVER")
                    {
                        servers.Add("(local)");
                    }
                    else
                    {
                        servers.Add("(local)\\" + instance);
                    }
                }
            }

            // The Zero handle stands in for "no parent handle" when the environment handle is
            // allocated.
            var retCode = SafeNativeMethods.SqlAllocHandle(OdbcHandleType.Environment, EnvironmentOdbcSafeHandle.Zero, out EnvironmentOdbcSafeHandle environmentHandle);
            if (retCode != OdbcResult.Success && retCode != OdbcResult.SuccessWithInfo)
            {
                return servers;
            }

            using (environmentHandle)
            {
                // Sets the ODBC version attribute to ODBC 3, which must be done before a
                // connection handle can be allocated from this environment.
                retCode = SafeNativeMethods.SqlSetEnvAttr(environmentHandle, SqlAttrOdbcVersion, new IntPtr(SqlOvOdbc3), 0);
                if (retCode != OdbcResult.Success && retCode != OdbcResult.SuccessWithInfo)
                {
                    Trace.WriteLine("Could not get environment handle. Error: " + retCode);
                    return servers;
                }

                Trace.WriteLine("Got environment handle.");

                retCode = SafeNativeMethods.SqlAllocHandle(OdbcHandleType.Connection, environmentHandle, out ConnectionOdbcSafeHandle connectionHandle);
                if (retCode != OdbcResult.Success && retCode != OdbcResult.SuccessWithInfo)
                {
                    Trace.WriteLine("Could not get connection handle. Error: " + retCode);
                    return servers;
                }

                Trace.WriteLine("Got connection handle.");

                using (connectionHandle)
                {
                    var outString = new StringBuilder(SqlMaxOutput);
                    // The buffer capacity and its length argument share SqlMaxOutput, which still
                    // fits in the short the call expects; outLen receives the length of the
                    // returned string.
                    retCode = SafeNativeMethods.SqlBrowseConnect(connectionHandle, new StringBuilder(SqlDriverPrefix), SqlNts, outString, SqlMaxOutput, ref outLen);
                    // Ends the browse session on the connection before its handle is freed at the
                    // end of the using block.
                    SafeNativeMethods.SqlDisconnect(connectionHandle);

                    Trace.WriteLine("SqlBrowseConnect() return code: " + retCode);

                    // NeedData means the driver returned the list of available servers as the next
                    // attribute to choose from.
                    if (retCode == OdbcResult.NeedData)
                    {
                        var connString = outString.ToString();
                        Trace.WriteLine("SqlBrowseConnect() return string: " + connString);
                        // Only the first {...} group is read. A list longer than the buffer is cut
                        // off before its closing brace, so only its names up to the last comma are
                        // whole; without an opening brace there is no list.
                        var start = connString.IndexOf("{", StringComparison.Ordinal) + 1;
                        var end = connString.IndexOf("}", start, StringComparison.Ordinal);
                        // Example: in "SERVER:Server={A,B,C" the brace is not found, so count runs
                        // from after "{" to the last comma and gives "A,B". With a closing brace
                        // present, the whole "A,B,C" is taken.
                        var count = (end < 0 ? connString.LastIndexOf(",", StringComparison.Ordinal) : end) - start;
                        var instanceNames = start > 0 && count > 0 ? connString.Substring(start, count) : string.Empty;

                        // Names are skipped only when they match a registry entry exactly, so the
                        // same server in another spelling can appear twice.
                        foreach (var name in instanceNames.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(name => !servers.Contains(name)))
                        {
                            servers.Add(name);
                        }
                    }
                    else
                    {
                        Trace.WriteLine("SqlBrowseConnect() failed. Error: " + retCode);
                    }

                    servers.Sort();
                    return servers;
                }
            }
        }

        private enum OdbcHandleType : short
        {
            None = 0,
            Environment = 1,
            Connection = 2
        }

        private enum OdbcResult : short
        {
            Success = 0,
            SuccessWithInfo = 1,
            NeedData = 99
        }

        private class ConnectionOdbcSafeHandle : GenericOdbcSafeHandle
        {
            protected override OdbcHandleType HandleType => OdbcHandleType.Connection;
        }

        private class EnvironmentOdbcSafeHandle : GenericOdbcSafeHandle
        {
            protected override OdbcHandleType HandleType => OdbcHandleType.Environment;

            /// <summary>
            /// Has no handle value, so it is treated as invalid and never released.
            /// </summary>
            public static readonly EnvironmentOdbcSafeHandle Zero = new EnvironmentOdbcSafeHandle();
        }

        private class GenericOdbcSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Passing true means the handle owns its native resource and frees it through
            /// ReleaseHandle.
            /// </summary>
            protected GenericOdbcSafeHandle()
                : base(true)
            {
            }

            protected virtual OdbcHandleType HandleType => OdbcHandleType.None;

            protected override bool ReleaseHandle()
            {
                // A handle of type None is reported as released without calling SQLFreeHandle.
                return HandleType == OdbcHandleType.None || SafeNativeMethods.SqlFreeHandle(HandleType, handle) == OdbcResult.Success;
            }
        }

        private static class SafeNativeMethods
        {
            /// <summary>
            /// The two overloads of the same entry point differ only in the out type, so the
            /// marshaller creates the matching SafeHandle subclass for each handle type.
            /// </summary>
            [DllImport("odbc32.dll", EntryPoint = "SQLAllocHandle")]
            public static extern OdbcResult SqlAllocHandle(OdbcHandleType type, GenericOdbcSafeHandle inputHandle, out ConnectionOdbcSafeHandle outputHandlePtr);

            [DllImport("odbc32.dll", EntryPoint = "SQLAllocHandle")]
            public static extern OdbcResult SqlAllocHandle(OdbcHandleType type, GenericOdbcSafeHandle inputHandle, out EnvironmentOdbcSafeHandle outputHandlePtr);

            [DllImport("odbc32.dll", EntryPoint = "SQLSetEnvAttr")]
            public static extern OdbcResult SqlSetEnvAttr(EnvironmentOdbcSafeHandle environmentHandle, int attribute, IntPtr value, int stringLength);

            [DllImport("odbc32.dll", EntryPoint = "SQLBrowseConnect")]
            public static extern OdbcResult SqlBrowseConnect(ConnectionOdbcSafeHandle hdbc, StringBuilder szConnStrIn, short cbConnStrIn, StringBuilder szConnStrOut, short cbConnStrOutMax, ref short pcbConnStrOut);

            [DllImport("odbc32.dll", EntryPoint = "SQLDisconnect")]
            public static extern OdbcResult SqlDisconnect(ConnectionOdbcSafeHandle connectionHandle);

            [DllImport("odbc32.dll", EntryPoint = "SQLFreeHandle")]
            public static extern OdbcResult SqlFreeHandle(OdbcHandleType handleType, IntPtr handle);
        }
    }
}
