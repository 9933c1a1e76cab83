/*
 * xUnit tests that import the built module into an in-process PowerShell runspace and drive its
 * cmdlets by name: encrypting a script, running it with parameters, deriving keys, and checking
 * the error IDs that end failed runs. Each test makes its own shell with Shell and sends every
 * command through Run. Encrypt writes a plain script into the per-instance temp directory and
 * returns the path where the encrypted copy is expected. xUnit builds a new instance for each
 * test, so each test gets its own directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Xunit;

namespace SecureScripting.Tests
{
    // Loads the built module as users do, with Import-Module, and calls the cmdlets by name.
    public class CmdletTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output directory, then into src; the module must already be
        /// built as Debug for net48 or Import-Module fails.
        /// </summary>
        private static readonly string ModulePath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "..", "..", "..", "..", "src", "bin", "Debug", "net48", "SecureScripting.dll"));

        private readonly string _dir = Directory.CreateTempSubdirectory("securescripting-").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private static PowerShell Shell()
        {
            var ps = PowerShell.Create();
            // The Import-Module command stays queued on this instance, so Run must clear it before
            // adding its own.
            ps.AddCommand("Import-Module").AddArgument(ModulePath).Invoke();
            return ps;
        }

        private static List<PSObject> Run(PowerShell ps, string command, IDictionary<string, object> parameters)
        {
            // A PowerShell object keeps its queued commands after Invoke. Without this Clear, the
            // previous pipeline would run again with the new command added as a later stage. The
            // Streams are not cleared, so errors pile up over calls.
            ps.Commands.Clear();
            ps.AddCommand(command);
            foreach (var p in parameters)
                ps.AddParameter(p.Key, p.Value);
            return ps.Invoke().ToList();
        }

        private static string TerminatingErrorId(Action action)
        {
            var ex = Assert.ThrowsAny<RuntimeException>(action);
            // FullyQualifiedErrorId has the form "Id,Command". Splitting on the comma keeps only
            // the ID, so "InputFileNotFound,X" becomes "InputFileNotFound".
            return ex.ErrorRecord.FullyQualifiedErrorId.Split(',')[0];
        }

        private string Encrypt(PowerShell ps, string script)
        {
            string input = Path.Combine(_dir, "script.ps1");
            File.WriteAllText(input, script);
            Run(ps, "New-AesFile", new Dictionary<string, object> { ["InputFile"] = input, ["Passphrase"] = "secret" });
            // The cmdlet's output is ignored. This assumes New-AesFile writes its result beside
            // the input, with the extension changed to .aes.
            return Path.Combine(_dir, "script.aes");
        }

        private static void Chattr(string flag, string path)
        {
            // This needs the Linux chattr tool. Any nonzero exit code, such as when there is no
            // permission to set the immutable flag, fails the test here.
            using var chattr = System.Diagnostics.Process.Start("chattr", new[] { flag, path });
            chattr.WaitForExit();
            Assert.Equal(0, chattr.ExitCode);
        }

        [Fact]
        public void EncryptedScriptRunsWithItsParameters()
        {
            using var ps = Shell();
            string aes = Encrypt(ps, "param($Name, $Count) \"$Name has $Count\"");
            Assert.True(File.Exists(aes));

            // Immutable, so that even root may only read it.
            Chattr("+i", aes);
            List<PSObject> output;
            try
            {
                output = Run(ps, "New-RunAesFile", new Dictionary<string, object>
                {
                    ["InputFile"] = aes,
                    ["Passphrase"] = "secret",
                    ["ScriptParameters"] = new System.Collections.Hashtable { ["Name"] = "box", ["Count"] = 3 },
                });
            }
            finally
            {
                // The flag must be cleared even when the run throws, or Dispose could not delete
                // the directory.
                Chattr("-i", aes);
            }

            Assert.Equal("box has 3", Assert.Single(output).BaseObject);
        }

        [Fact]
        public void AesKeyIsDerivedFromPassphraseAndEmittedSalt()
        {
            using var ps = Shell();
            var output = Run(ps, "New-AesKey", new Dictionary<string, object> { ["Passphrase"] = "secret", ["OutputSalt"] = true });
            // With OutputSalt the cmdlet writes the key and then the salt as two separate pipeline
            // objects.
            Assert.Equal(2, output.Count);
            var key = (byte[])output[0].BaseObject;
            var salt = (byte[])output[1].BaseObject;
            Assert.Equal(32, key.Length);
            Assert.Equal(16, salt.Length);

            ps.Commands.Clear();
            ps.AddScript("param($s) [SecureScripting.AesCrypto]::new().DeriveKey('secret', $s)").AddArgument(salt);
            // PowerShell enumerates the returned byte array into one object per byte, so the array
            // is rebuilt here.
            var derived = ps.Invoke().Select(o => (byte)o.BaseObject).ToArray();
            Assert.Equal(key, derived);

            var keyOnly = Run(ps, "New-AesKey", new Dictionary<string, object> { ["Passphrase"] = "secret" });
            Assert.Equal(32, ((byte[])Assert.Single(keyOnly).BaseObject).Length);
        }

        [Fact]
        public void ErrorPathsEndInTheirErrorIds()
        {
            using var ps = Shell();
            string missing = Path.Combine(_dir, "missing.ps1");
            Assert.Equal("InputFileNotFound", TerminatingErrorId(() =>
                Run(ps, "New-AesFile", new Dictionary<string, object> { ["InputFile"] = missing, ["Passphrase"] = "secret" })));
            Assert.Equal("InputFileNotFound", TerminatingErrorId(() =>
                Run(ps, "New-RunAesFile", new Dictionary<string, object> { ["InputFile"] = missing, ["Passphrase"] = "secret" })));

            string aes = Encrypt(ps, "'ran'");
            var run = new Dictionary<string, object> { ["InputFile"] = aes, ["Passphrase"] = "wrong" };
            List<PSObject> output = null;
            // The assignment inside the lambda never happens, because Run throws first. Output
            // staying null shows that nothing came out of the decrypted script.
            Assert.Equal("HmacVerificationFailed", TerminatingErrorId(() => output = Run(ps, "New-RunAesFile", run)));
            Assert.Null(output);

            byte[] bytes = File.ReadAllBytes(aes);
            // Flipping one bit of the stored file must be caught by the HMAC check, even with the
            // right passphrase.
            bytes[0] ^= 0x01;
            File.WriteAllBytes(aes, bytes);
            run["Passphrase"] = "secret";
            Assert.Equal("HmacVerificationFailed", TerminatingErrorId(() => Run(ps, "New-RunAesFile", run)));

            run["InputFile"] = Encrypt(ps, "throw 'boom'");
            Assert.Equal("ScriptExecutionFailed", TerminatingErrorId(() => Run(ps, "New-RunAesFile", run)));
        }

        [Fact]
        public void NonTerminatingScriptErrorsAreForwarded()
        {
            using var ps = Shell();
            var run = new Dictionary<string, object> { ["InputFile"] = Encrypt(ps, "Write-Error 'soft'; 'after'"), ["Passphrase"] = "secret" };

            var output = Run(ps, "New-RunAesFile", run);

            Assert.Equal("after", Assert.Single(output).BaseObject);
            // Write-Error is non-terminating, so the script goes on to output 'after'. Its error
            // record shows up on this shell's error stream.
            Assert.Contains(ps.Streams.Error, e => e.ToString() == "soft");
        }
    }
}
