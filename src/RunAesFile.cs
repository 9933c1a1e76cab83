/*
 * Decrypts a file written by New-AesFile and runs the recovered script in a nested PowerShell
 * instance, optionally as another Windows account. ProcessRecord reads the header at fixed widths,
 * decrypts, checks the tag against the plaintext, and only on a match passes the text to
 * ExecuteInCurrentContext, either directly or through ExecuteWithCredentials, which logs on and
 * impersonates before making the same call. Failure at any of these stages ends the command with a
 * terminating error, while the script's own output and error records are forwarded to this
 * cmdlet's streams.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Security.Principal;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "RunAesFile")]
    public class RunAesFile : Cmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string InputFile { get; set; }

        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        [Parameter(Mandatory = false)]
        public PSCredential Credential { get; set; }

        /// <summary>
        /// Each key becomes a parameter name for the script and each value its argument.
        /// </summary>
        [Parameter(Mandatory = false)]
        public Hashtable ScriptParameters { get; set; }

        /// <summary>
        /// Win32 logon declarations; SetLastError lets the failure code be read back after
        /// LogonUser returns false.
        /// </summary>
        internal static class AdvApi32
        {
            public const int LOGON32_LOGON_INTERACTIVE = 2;
            public const int LOGON32_PROVIDER_DEFAULT = 0;

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool CloseHandle(IntPtr hObject);
        }

        protected override void ProcessRecord()
        {
            WriteVerbose("Starting New-RunAesFile execution");

            if (!File.Exists(InputFile))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new FileNotFoundException("Input file not found.", InputFile),
                    "InputFileNotFound",
                    ErrorCategory.ObjectNotFound,
                    InputFile));
                return;
            }

            WriteVerbose("Reading encrypted file");
            byte[] hmac, salt, iv, encryptedScript;
            using (var fs = new FileStream(InputFile, FileMode.Open, FileAccess.Read))
            {
                // Sizes mirror the write order in NewAesFileCommand; whatever follows byte 64 is
                // ciphertext, so a 112-byte file yields 48 bytes.
                hmac = new byte[32];
                salt = new byte[16];
                iv = new byte[16];
                fs.Read(hmac, 0, hmac.Length);
                fs.Read(salt, 0, salt.Length);
                fs.Read(iv, 0, iv.Length);
                encryptedScript = new byte[fs.Length - fs.Position];
                fs.Read(encryptedScript, 0, encryptedScript.Length);
            }

            var aesCrypto = new AesCrypto();
            WriteVerbose("Decrypting script");
            string script;
            try
            {
               // Decryption must come first because the tag was computed over the plaintext, not
               // the ciphertext.
               script = aesCrypto.DecryptScript(encryptedScript, Passphrase, salt, iv);
            }
            catch (CryptographicException)
            {
                // Reported as the tag failure below, so a padding failure cannot be told apart.
                ThrowTerminatingError(new ErrorRecord(
                    new System.Security.SecurityException("HMAC verification failed. Script may have been tampered with."),
                    "HmacVerificationFailed",
                    ErrorCategory.SecurityError,
                    null));
                return;
            }

            WriteVerbose("Verifying HMAC");
            // A mismatch ends the command here, before any script text reaches a pipeline.
            if (!aesCrypto.VerifyHmac(script, hmac, Passphrase))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new System.Security.SecurityException("HMAC verification failed. Script may have been tampered with."),
                    "HmacVerificationFailed",
                    ErrorCategory.SecurityError,
                    null));
                return;
            }

            WriteVerbose(Credential != null ? "Executing with Credentials" : "Executing without Credentials");

            try
            {
                // A supplied credential routes through logon and impersonation; otherwise the
                // script runs as the current user.
                if (Credential != null)
                    ExecuteWithCredentials(script, ScriptParameters, Credential);
                else
                    ExecuteInCurrentContext(script, ScriptParameters);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(new ErrorRecord(
                    ex,
                    "ScriptExecutionFailed",
                    ErrorCategory.InvalidOperation,
                    null));
            }
            finally
            {
                // The finally block runs after success and failure alike; it drops this method's
                // reference to the plaintext and forces a collection.
                WriteVerbose("Clearing sensitive data");
                script = null;
                GC.Collect();
            }
        }

        /// <summary>
        /// Builds a new PowerShell instance, adds the script and its named parameters, invokes it,
        /// then relays results and errors.
        /// </summary>
        private void ExecuteInCurrentContext(string script, Hashtable scriptParameters)
        {
            WriteVerbose("Executing in current context");
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript(script);
                if (scriptParameters != null)
                {
                    WriteVerbose("Building parameter arguments");
                    foreach (var key in scriptParameters.Keys)
                    {
                        // Keys are converted with ToString, so a key Path supplies -Path; the
                        // order follows Hashtable enumeration.
                        string name = key.ToString();
                        WriteVerbose($"Parameter: -{name}");
                        ps.AddParameter(name, scriptParameters[key]);
                    }
                }
                // Invoke runs synchronously, so objects are written only after the script
                // finishes.
                foreach (var result in ps.Invoke())
                {
                    WriteObject(result);
                }
                // Script errors stay non-terminating: they are copied to this cmdlet's error
                // stream and the output already written is kept.
                if (ps.HadErrors)
                {
                    foreach (var err in ps.Streams.Error)
                    {
                        WriteError(err);
                    }
                }
            }
        }

        /// <summary>
        /// Splits the account name into user and domain, obtains a logon token, and runs the script
        /// while impersonating that token.
        /// </summary>
        private void ExecuteWithCredentials(string script, Hashtable scriptParameters, PSCredential credential)
        {
            WriteVerbose("Executing with credentials using impersonation");

            string userName = credential.UserName;
            string domain = "";
            if (userName.Contains("\\"))
            {
                // DOMAIN\alice gives domain DOMAIN and user alice; only the first two segments are
                // used.
                var parts = userName.Split('\\');
                domain = parts[0];
                userName = parts[1];
                WriteVerbose("Domain: " + domain);
                WriteVerbose("userName: " + userName);
            }
            else if (userName.Contains("@"))
            {
                domain = userName.Split('@')[1];
                WriteVerbose("Domain (UPN): " + domain);
                WriteVerbose("userName: " + userName);
            }
            else
            {
                WriteVerbose("No domain specified (local account)");
            }

            IntPtr userToken = IntPtr.Zero;
            try
            {
                // GetNetworkCredential exposes the password as a plain string for the native call;
                // the logon type is interactive.
                bool result = AdvApi32.LogonUser(userName, domain, credential.GetNetworkCredential().Password,
                    AdvApi32.LOGON32_LOGON_INTERACTIVE, AdvApi32.LOGON32_PROVIDER_DEFAULT, ref userToken);

                if (!result)
                {
                    // Read right after the failed call, which SetLastError makes possible.
                    int errorCode = Marshal.GetLastWin32Error();
                    WriteVerbose($"LogonUser failed with error code: {errorCode}");
                    throw new Win32Exception(errorCode, "LogonUser failed.");
                }

                // Impersonation lasts until the inner using disposes its context, and the nested
                // script runs entirely inside that scope.
                using (var identity = new WindowsIdentity(userToken))
                using (identity.Impersonate())
                {
                    WriteVerbose("Impersonating user");
                    ExecuteInCurrentContext(script, scriptParameters);
                }
            }
            catch (Exception ex)
            {
                WriteVerbose("Impersonation error: " + ex.Message);
                // The credential is attached as the error's target object, so the account involved
                // appears in the error record.
                ThrowTerminatingError(new ErrorRecord(
                    ex,
                    "ImpersonationError",
                    ErrorCategory.AuthenticationError,
                    credential));
            }
            finally
            {
                // Zero means LogonUser never returned a token; any token obtained is closed
                // whether execution succeeded or threw.
                if (userToken != IntPtr.Zero)
                    AdvApi32.CloseHandle(userToken);
            }
        }
    }
}
