/*
 * Collects machine-level setup helpers for the renderer. They end processes by name and make sure
 * an account holds the Log on as a service right, through the LSA policy API. They also write
 * printer-log fragments with resource-translated values, open a folder's ACL to the built-in Users
 * group, and add or remove machine PATH entries. The helpers share only the logger and the
 * resource manager, and none needs another to be called first. Most log and swallow their
 * exceptions, while GrantFileAccess lets them reach the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace iPrntRenderer
{
    public class SystemUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(SystemUtil));
        private static ResourceManager resources = new ResourceManager(typeof(iPrntRendResources.Properties.Resources));

        private const string SE_SERVICE_LOGON_NAME = "SeServiceLogonRight";
        /// <summary>
        /// Both rights are requested in one LsaOpenPolicy call. The same handle then serves the
        /// enumeration and, for an account with no rights yet, the grant.
        /// </summary>
        private const uint POLICY_CREATE_ACCOUNT = 0x00000010;
        private const uint POLICY_LOOKUP_NAMES = 0x00000800;
        private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

        /// <summary>
        /// Length and MaximumLength count bytes, not characters, and Buffer need not end in a null.
        /// That is why the enumeration reads exactly Length / 2 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// The Lsa functions return NTSTATUS values, with 0 meaning success. Here they are logged
        /// as raw hex, not turned into Win32 errors.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, uint desiredAccess, out IntPtr policyHandle);
        [DllImport("advapi32.dll")]
        private static extern uint LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid, out IntPtr userRights, out uint countOfRights);
        [DllImport("advapi32.dll")]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);
        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);
        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountName(string systemName, string accountName, byte[] sid, ref uint cbSid,
            StringBuilder referencedDomainName, ref uint cchReferencedDomainName, out int use);

        /// <summary>
        /// Tries every process of that name. One that cannot be ended is logged as a warning and
        /// the rest are still tried. Kill does not wait, so a process may still be exiting when
        /// this returns.
        /// </summary>
        public static void KillProcess(string processName)
        {
            try
            {
                foreach (Process process in Process.GetProcessesByName(processName))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        log.Warn("KillProcess: unable to end {0} ({1}): {2}", processName, process.Id, e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("KillProcess: unable to list processes {0}: {1}", processName, e.Message);
            }
        }

        /// <summary>
        /// Makes sure the account holds the "Log on as a service" right, granting it when missing.
        /// 0 when held or granted, USER_ACCOUNT_RIGHTS_MISSING when it could not be granted,
        /// USER_ACCOUNT_ACCESS_FAILED when the rights could not be read.
        /// </summary>
        public static int checkLogOnAsAServiceRight(CredentialUtil.WindowsAdminCredentials creds)
        {
            IntPtr policy = IntPtr.Zero;
            try
            {
                // LookupAccountName does not resolve the .\ prefix, so it is replaced by the
                // machine name, and Substring(1) keeps the backslash: .\svcuser on PC1 becomes
                // PC1\svcuser. A null creds or UserName throws here and ends in
                // USER_ACCOUNT_ACCESS_FAILED.
                string account = creds.UserName.StartsWith(".\\") ? Environment.MachineName + creds.UserName.Substring(1) : creds.UserName;
                // 256 bytes exceed the largest possible SID of 68 bytes. An account whose domain
                // does not fit in 256 characters fails the lookup and is reported as an access
                // failure.
                byte[] sid = new byte[256];
                uint cbSid = (uint)sid.Length;
                StringBuilder domain = new StringBuilder(256);
                uint cchDomain = (uint)domain.Capacity;
                int use;
                if (!LookupAccountName(null, account, sid, ref cbSid, domain, ref cchDomain, out use))
                {
                    log.Error("checkLogOnAsAServiceRight: LookupAccountName of {0} failed, error {1}", account, Marshal.GetLastWin32Error());
                    return Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                }

                LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
                attributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
                uint status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT, out policy);
                if (status != 0)
                {
                    log.Error("checkLogOnAsAServiceRight: LsaOpenPolicy failed, status 0x{0:X8}", status);
                    return Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                }

                IntPtr rights;
                uint count;
                status = LsaEnumerateAccountRights(policy, sid, out rights, out count);
                if (status == 0)
                {
                    bool found = false;
                    int size = Marshal.SizeOf(typeof(LSA_UNICODE_STRING));
                    // The rights come back as one contiguous array, so entry i lies i * size bytes
                    // in. Size is 16 in a 64-bit process and 8 in a 32-bit one, so entry 2 sits 32
                    // or 16 bytes in. The loop stops at the first match.
                    for (int i = 0; i < count && !found; i++)
                    {
                        LSA_UNICODE_STRING right = (LSA_UNICODE_STRING)Marshal.PtrToStructure(new IntPtr(rights.ToInt64() + i * size), typeof(LSA_UNICODE_STRING));
                        found = Marshal.PtrToStringUni(right.Buffer, right.Length / 2) == SE_SERVICE_LOGON_NAME;
                    }
                    // Freed before the found test, so the buffer is released whether the method
                    // returns here or goes on to grant.
                    LsaFreeMemory(rights);
                    if (found)
                        return Global.GlobalErrors.SUCCESS_OK;
                }
                else if (status != STATUS_OBJECT_NAME_NOT_FOUND)   // not found: the account holds no rights at all
                {
                    log.Error("checkLogOnAsAServiceRight: LsaEnumerateAccountRights failed, status 0x{0:X8}", status);
                    return Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
                }

                log.Info("checkLogOnAsAServiceRight: granting {0} to {1}", SE_SERVICE_LOGON_NAME, account);
                // SE_SERVICE_LOGON_NAME has 19 characters, so Length is 38 bytes. MaximumLength is
                // 40, counting the null that StringToHGlobalUni writes.
                LSA_UNICODE_STRING[] newRights = new LSA_UNICODE_STRING[1];
                newRights[0].Buffer = Marshal.StringToHGlobalUni(SE_SERVICE_LOGON_NAME);
                newRights[0].Length = (ushort)(SE_SERVICE_LOGON_NAME.Length * 2);
                newRights[0].MaximumLength = (ushort)(newRights[0].Length + 2);
                try
                {
                    status = LsaAddAccountRights(policy, sid, newRights, 1);
                }
                finally
                {
                    Marshal.FreeHGlobal(newRights[0].Buffer);
                }
                if (status != 0)
                {
                    log.Error("checkLogOnAsAServiceRight: LsaAddAccountRights failed, status 0x{0:X8}", status);
                    return Global.GlobalErrors.USER_ACCOUNT_RIGHTS_MISSING;
                }
                return Global.GlobalErrors.SUCCESS_OK;
            }
            catch (Exception e)
            {
                log.Error("checkLogOnAsAServiceRight: unable to check the account rights: {0}", e.Message);
                return Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED;
            }
            finally
            {
                // Closes the handle on every path once LsaOpenPolicy has set it, early returns
                // included. It stays IntPtr.Zero when a failure comes first.
                if (policy != IntPtr.Zero)
                    LsaClose(policy);
            }
        }

        /// <summary>
        /// Null gives an empty string. A key that is not a resource name comes back unchanged, so
        /// literal values pass through the same path.
        /// </summary>
        private static string Lookup(string key)
        {
            if (key == null)
                return String.Empty;
            return resources.GetString(key) ?? key;
        }

        /// <summary>
        /// Appends to the printer log: value (unless it is only the separator) and the looked-up values,
        /// each followed by the separator. A call for "driverName" starts a new row. With isViaCmd each
        /// key is also shown on the console with its value.
        /// </summary>
        public static void PrinttoCsvFile(bool isViaCmd, string value, string[] keys, string[] values)
        {
            try
            {
                StringBuilder row = new StringBuilder();
                // Each call appends one fragment. Only a call whose first key is driverName starts
                // a new line, so the fragments between two such calls form one row.
                if (keys != null && keys.Length > 0 && keys[0] == "driverName")
                    row.Append(Environment.NewLine);
                // A value equal to the separator is left out, so a call can add only looked-up
                // values. A null value appends nothing.
                if (value != Global.csvSeparator)
                    row.Append(value);
                if (values != null)
                {
                    foreach (string v in values)
                        row.Append(Lookup(v) + Global.csvSeparator);
                }
                File.AppendAllText(Global.printerlogsFileName, row.ToString());

                if (isViaCmd && keys != null)
                {
                    string plain = (value != null && value.EndsWith(Global.csvSeparator)) ? value.Substring(0, value.Length - Global.csvSeparator.Length) : value;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // With values given, key i is paired with the looked-up values[i], or with
                        // an empty string when values is shorter than keys. With values null,
                        // every key shows the same value, minus one trailing separator.
                        string shown = values != null ? (i < values.Length ? Lookup(values[i]) : String.Empty) : plain;
                        Console.WriteLine(Lookup(keys[i]) + Global.colon + shown);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("PrinttoCsvFile: unable to write the printer log: {0}", e.Message);
            }
        }

        /// <summary>
        /// Gives BUILTIN\Users full control of the folder, inherited by its files and sub-folders.
        /// </summary>
        public static void GrantFileAccess(string path)
        {
            // Not wrapped in try: a missing folder or missing rights to change its ACL throws to
            // the caller. PropagationFlags.None with both inheritance flags applies the rule to
            // the folder and to every file and sub-folder below it.
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            DirectorySecurity security = dirInfo.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            dirInfo.SetAccessControl(security);
        }

        private static bool SamePath(string a, string b)
        {
            // Whitespace and trailing backslashes are ignored, and case does not matter: "
            // C:\Tools\ " matches "c:\tools".
            return String.Equals(a.Trim().TrimEnd('\\'), b.Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds path to the machine PATH when it is not there yet.
        /// </summary>
        public static void AddPathVariable(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;
            try
            {
                // Works on the machine-wide value. Writing it needs administrator rights, and
                // running processes, this one included, keep their old PATH. Example: "C:\a;C:\b;"
                // plus "C:\c" gives "C:\a;C:\b;C:\c", and an empty PATH gives just "C:\c".
                string current = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? String.Empty;
                if (current.Split(';').Any(p => SamePath(p, path)))
                    return;
                current = current.TrimEnd(';');
                Environment.SetEnvironmentVariable("Path", current.Length == 0 ? path : current + ";" + path, EnvironmentVariableTarget.Machine);
            }
            catch (Exception e)
            {
                log.Error("AddPathVariable: unable to add {0} to PATH: {1}", path, e.Message);
            }
        }

        /// <summary>
        /// Removes path from the machine PATH.
        /// </summary>
        public static void RemovePathVariable(string path)
        {
            if (String.IsNullOrEmpty(path))
                return;
            try
            {
                string current = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine);
                if (current == null)
                    return;
                string[] entries = current.Split(';');
                // Every matching entry is removed, duplicates included, while empty entries are
                // kept. PATH is rewritten only when something was removed: removing "c:\tools"
                // from "C:\a;C:\Tools\;C:\b" leaves "C:\a;C:\b".
                string[] kept = entries.Where(p => !SamePath(p, path)).ToArray();
                if (kept.Length != entries.Length)
                    Environment.SetEnvironmentVariable("Path", String.Join(";", kept), EnvironmentVariableTarget.Machine);
            }
            catch (Exception e)
            {
                log.Error("RemovePathVariable: unable to remove {0} from PATH: {1}", path, e.Message);
            }
        }
    }
}
