/*
 * Checks the error codes that ServiceUtil, CredentialUtil and SystemUtil return, against the
 * constants in Global.GlobalErrors. Service cases make throwaway service entries as registry keys
 * under HKLM's Services key. These have random names and are deleted in finally, so no real
 * service is touched. Prompt cases swap Console.In and Console.Out for string streams, feed typed
 * answers, and restore the real streams afterwards.
 */
using System;
using System.IO;
using iPrntRenderer;
using Microsoft.Win32;
using Xunit;

namespace iPrntRenderer.Tests
{
    /// <summary>
    /// The error codes of the service and account helpers the service configuration rests on.
    /// </summary>
    public class ServiceUtilTests
    {
        /// <summary>
        /// The trailing backslash lets a service name be appended directly.
        /// </summary>
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// A name with no registry entry gives SERVICE_NOT_FOUND for each operation; a bare key is
        /// enough to be found, but restart then gives SERVICE_RST_FAILED.
        /// </summary>
        [Theory]
        [InlineData("start", false, Global.GlobalErrors.SERVICE_NOT_FOUND)]
        [InlineData("stop", false, Global.GlobalErrors.SERVICE_NOT_FOUND)]
        [InlineData("restart", false, Global.GlobalErrors.SERVICE_NOT_FOUND)]
        [InlineData("configure", false, Global.GlobalErrors.SERVICE_NOT_FOUND)]
        [InlineData("restart", true, Global.GlobalErrors.SERVICE_RST_FAILED)]   // installed, but it cannot be stopped here
        public void ServiceOperationsGiveTheirErrorCodes(string operation, bool installed, int expected)
        {
            // "N" formatting gives 32 hex digits without hyphens, so the name cannot clash with a
            // real service or with a run that was left behind.
            string name = "RendTest" + Guid.NewGuid().ToString("N");
            if (installed)
                Registry.LocalMachine.CreateSubKey(ServicesKey + name).Close();
            try
            {
                CredentialUtil.WindowsAdminCredentials creds = new CredentialUtil.WindowsAdminCredentials { UserName = @".\renderuser", Password = CredentialUtil.convertToSecureString("secret") };
                // Any operation other than start, stop or restart goes to ConfigureService, the
                // only call that uses creds.
                int code = operation == "start" ? ServiceUtil.StartService(name)
                    : operation == "stop" ? ServiceUtil.StopService(name)
                    : operation == "restart" ? ServiceUtil.RestartService(name)
                    : ServiceUtil.ConfigureService(name, creds);
                Assert.Equal(expected, code);
            }
            finally
            {
                if (installed)
                    Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
            }
        }

        [Fact]
        public void ConfigureServiceRefusesMissingCredentials()
        {
            Assert.Equal(Global.GlobalErrors.SERVICE_REGISTRATION_CREDENTIALS_NULL, ServiceUtil.ConfigureService(Global.RenderingServiceName, null));
            // No password is set here; the empty UserName alone must give the username code.
            Assert.Equal(Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL,
                ServiceUtil.ConfigureService(Global.RenderingServiceName, new CredentialUtil.WindowsAdminCredentials { UserName = "" }));
        }

        /// <summary>
        /// The account is stored as the service key's ObjectName value; only the local user account
        /// gives true, the two built-in accounts give false, and null creates no key at all.
        /// </summary>
        [Theory]
        [InlineData(@".\renderuser", true)]
        [InlineData("LocalSystem", false)]
        [InlineData(@"NT AUTHORITY\LocalService", false)]
        [InlineData(null, false)]   // no such service
        public void VerifyServiceRunsUserAccountReadsTheLogonAccount(string account, bool expected)
        {
            string name = "RendTest" + Guid.NewGuid().ToString("N");
            if (account != null)
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + name))
                    key.SetValue("ObjectName", account);
            }
            try
            {
                Assert.Equal(expected, ServiceUtil.VerifyServiceRunsUserAccount(name));
            }
            finally
            {
                if (account != null)
                    Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + name);
            }
        }

        [Fact]
        public void AccountChecksThatCannotBeMadeFail()
        {
            // The same local account name with a password that does not authenticate; the login
            // must fail, leave the handle null, and make the log-on-as-a-service check give
            // USER_ACCOUNT_ACCESS_FAILED.
            CredentialUtil.WindowsAdminCredentials creds = new CredentialUtil.WindowsAdminCredentials { UserName = @".\renderuser", Password = CredentialUtil.convertToSecureString("wrong") };
            CredentialUtil.SafeTokenHandle handle;
            Assert.False(new CredentialUtil().AuthenticateCredentials(creds, out handle));
            Assert.Null(handle);
            Assert.Equal(Global.GlobalErrors.USER_ACCOUNT_ACCESS_FAILED, SystemUtil.checkLogOnAsAServiceRight(creds));
        }

        private static CredentialUtil.WindowsAdminCredentials Prompt(string input, out int code)
        {
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            // Starts at -1 so the assertions see only what the prompt itself wrote through ref.
            code = -1;
            try
            {
                Console.SetIn(new StringReader(input));
                // Prompt text goes to a throwaway writer; the finally restores both real streams
                // even if the prompt throws.
                Console.SetOut(new StringWriter());
                return CredentialUtil.PromptCredentialsCmdLineLocal("user: ", "password: ", ref code);
            }
            finally
            {
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
        }

        /// <summary>
        /// Empty input ends before any name is read, giving the interrupted code; a line holding
        /// one space counts as a missing name.
        /// </summary>
        [Theory]
        [InlineData("", Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_INTERRUPTED)]
        [InlineData(" \n", Global.GlobalErrors.SERVICE_REGISTRATION_USERNAME_NULL)]
        public void PromptingEndsWithTheCodeOfAMissingUserName(string input, int expected)
        {
            int code;
            Assert.Null(Prompt(input, out code));
            Assert.Equal(expected, code);
        }

        /// <summary>
        /// Name then end of input gives the password-interrupted code; an empty second line gives
        /// the empty-password code; "renderuser" plus a password gives SUCCESS_OK and the name
        /// ".\renderuser".
        /// </summary>
        [Theory]
        [InlineData("renderuser\n", Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_INTERRUPTED, null)]
        [InlineData("renderuser\n\n", Global.GlobalErrors.SERVICE_REGISTRATION_PASSWORD_NULL, null)]
        [InlineData("renderuser\nsecret\n", Global.GlobalErrors.SUCCESS_OK, @".\renderuser")]   // a bare name is a local account
        public void PromptingReadsThePassword(string input, int expected, string user)
        {
            // IsInputRedirected looks at the process's real standard input, not the reader set by
            // Console.SetIn, so from a terminal this test returns without checking anything.
            if (!Console.IsInputRedirected)
                return;   // the password is then read from the keyboard, not from Console.In
            int code;
            CredentialUtil.WindowsAdminCredentials creds = Prompt(input, out code);
            Assert.Equal(expected, code);
            Assert.Equal(user, creds == null ? null : creds.UserName);
        }
    }
}
