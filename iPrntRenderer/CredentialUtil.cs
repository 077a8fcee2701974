/*
 * Gathers a Windows account from console prompts, checks it with LogonUser, and impersonates it
 * with the token that the check returns. The password is kept as a read-only SecureString and is
 * turned into plain text or unmanaged memory only for the call that needs it.
 * AuthenticateCredentials splits the name into domain and user, logs on interactively and hands
 * the token to the caller as a SafeTokenHandle, which the caller then owns. That token goes to
 * ImpersonateUser, and the context it returns is reverted through CloseImpersonationContext.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace iPrntRenderer
{
    /// <summary>
    /// Reads, checks and impersonates the Windows account the rendering service is to run under.
    /// </summary>
    public class CredentialUtil
    {
        private static IRendererLog log = RendererLogManager.GetLogger(typeof(CredentialUtil));
        /// <summary>
        /// Logon type and provider codes, passed unchanged to LogonUser.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// The password is an IntPtr so it can come from an unmanaged buffer that is zeroed
        /// afterwards. Unicode matches SecureStringToGlobalAllocUnicode, and SetLastError lets
        /// Marshal.GetLastWin32Error report why a logon failed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, IntPtr lpszPassword,
            int dwLogonType, int dwLogonProvider, out SafeTokenHandle phToken);

        public class WindowsAdminCredentials
        {
            public string UserName { get; set; }
            public SecureString Password { get; set; }
        }

        /// <summary>
        /// Because zero and -1 are treated as invalid, ReleaseHandle runs only for a real token.
        /// </summary>
        public sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// The constructor is private, so only the interop marshaler creates instances; true
            /// means this object owns the handle and closes it on dispose.
            /// </summary>
            private SafeTokenHandle()
                : base(true)
            {
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            private static extern bool CloseHandle(IntPtr handle);

            protected override bool ReleaseHandle()
            {
                return CloseHandle(handle);
            }
        }

        /// <summary>
        /// A null value gives an empty string. The result is made read-only, so a later AppendChar
        /// on it throws.
        /// </summary>
        public static SecureString convertToSecureString(string value)
        {
            SecureString secure = new SecureString();
            if (value != null)
            {
                foreach (char c in value)
                    secure.AppendChar(c);
            }
            secure.MakeReadOnly();
            return secure;
        }

        /// <summary>
        /// Plain text of a SecureString ("" for null), for APIs that take the password as a string.
        /// </summary>
        internal static string convertToUnsecureString(SecureString value)
        {
            if (value == null)
                return String.Empty;
            // The password is copied into an unmanaged buffer, and the finally block zeroes that
            // buffer before freeing it, even if the read throws.
            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }

        /// <summary>
        /// Reads a password from the console without echo; Enter ends it. Returns null when the input has
        /// ended (redirected input is read as a line).
        /// </summary>
        public static string GetPassword()
        {
            // Console.ReadKey cannot read redirected input, so piped input is read as a whole
            // line; that line may be null at end of stream.
            if (Console.IsInputRedirected)
                return Console.ReadLine();
            StringBuilder password = new StringBuilder();
            while (true)
            {
                // Intercepting the key keeps the password from being echoed.
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                    break;
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace drops the last character and is ignored when nothing has been
                    // typed yet.
                    if (password.Length > 0)
                        password.Length--;
                }
                else if (key.KeyChar != '\0')
                {
                    // Keys without a character, such as arrows or function keys, have KeyChar '\0'
                    // and were skipped by the test above.
                    password.Append(key.KeyChar);
                }
            }
            // The Enter key was not echoed, so this moves the cursor to the next line.
            Console.WriteLine();
            return password.ToString();
        }

        /// <summary>
        /// Prompts for user name and password. ccode is 0 with the credentials, or the SERVICE_REGISTRATION
        /// error of the missing part with null. A user name without domain names a local account.
        /// </summary>
        public static WindowsAdminCredentials PromptCredentialsCmdLineLocal(string userPrompt, string pwdPrompt, ref int ccode)
        {
            Console.Write(userPrompt);
            string user = Console.ReadLine();
            // Null means console input has ended, which differs from an empty line.
            if (user == null)
            {
                ccode = Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_INTERRUPTED;
                return null;
            }
            // Trimming makes a name of only spaces count as empty.
            user = user.Trim();
            if (user.Length == 0)
            {
                ccode = Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL;
                return null;
            }
            Console.Write(pwdPrompt);
            // Unlike the user name, the password is not trimmed.
            string password = GetPassword();
            if (password == null)
            {
                ccode = Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_INTERRUPTED;
                return null;
            }
            if (password.Length == 0)
            {
                ccode = Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_NULL;
                return null;
            }
            // A bare name is made local: "printadmin" becomes ".\printadmin", while "CORP\bob" and
            // "bob@domain" stay as they are.
            if (!user.Contains("\\") && !user.Contains("@"))
                user = ".\\" + user;
            ccode = Global.GlobalErrors.SUCCESS_OK;
            WindowsAdminCredentials creds = new WindowsAdminCredentials();
            creds.UserName = user;
            creds.Password = convertToSecureString(password);
            return creds;
        }

        /// <summary>
        /// Logs the account on interactively; true with its token when the credentials are valid.
        /// </summary>
        public bool AuthenticateCredentials(WindowsAdminCredentials creds, out SafeTokenHandle handle)
        {
            // Every path that returns false leaves handle null.
            handle = null;
            if (creds == null || String.IsNullOrEmpty(creds.UserName))
                return false;
            string user = creds.UserName;
            // Example: ".\printadmin" gives domain "." (the local machine) and user "printadmin",
            // and "CORP\bob" gives "CORP" and "bob". A user@domain name is passed whole, with a
            // null domain.
            string domain = ".";
            int sep = user.IndexOf('\\');
            if (sep >= 0)
            {
                domain = user.Substring(0, sep);
                user = user.Substring(sep + 1);
            }
            else if (user.Contains("@"))
            {
                domain = null;
            }
            IntPtr password = IntPtr.Zero;
            try
            {
                // A null password is replaced by an empty one, because marshalling a null
                // SecureString throws.
                password = Marshal.SecureStringToGlobalAllocUnicode(creds.Password ?? new SecureString());
                SafeTokenHandle token;
                if (LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    // Ownership of the token passes to the caller.
                    handle = token;
                    return true;
                }
                log.Error("AuthenticateCredentials: logon of {0} failed, error {1}", creds.UserName, Marshal.GetLastWin32Error());
                // Even on failure, the out token may be a handle object, and it is disposed here.
                if (token != null)
                    token.Dispose();
                return false;
            }
            catch (Exception e)
            {
                log.Error("AuthenticateCredentials: logon of {0} failed: {1}", creds.UserName, e.Message);
                return false;
            }
            finally
            {
                // The pointer stays Zero if marshalling threw, so only a buffer that was really
                // allocated is freed.
                if (password != IntPtr.Zero)
                    Marshal.ZeroFreeGlobalAllocUnicode(password);
            }
        }

        /// <summary>
        /// Takes the raw handle of a token from AuthenticateCredentials; a null handle throws here.
        /// The returned context is undone through CloseImpersonationContext.
        /// </summary>
        public WindowsImpersonationContext ImpersonateUser(SafeTokenHandle handle)
        {
            return WindowsIdentity.Impersonate(handle.DangerousGetHandle());
        }

        public void CloseImpersonationContext(WindowsImpersonationContext ctx)
        {
            // Null is accepted, so callers can call this from a finally block even when
            // impersonation never began.
            if (ctx != null)
                ctx.Undo();
        }
    }
}
