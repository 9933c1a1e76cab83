/*
 * Derives a 32-byte key from a passphrase and a fresh random 16-byte salt and writes the key to
 * the pipeline, followed by the salt only when -OutputSalt is set.
 */
using System.Management.Automation;
using System.Security.Cryptography;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "AesKey")]
    [OutputType(typeof(byte[]))]
    public class NewAesKeyCommand : Cmdlet
    {
        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        [Parameter(Mandatory = false)]
        public SwitchParameter OutputSalt { get; set; }

        protected override void ProcessRecord()
        {
            var aesCrypto = new AesCrypto();
            byte[] salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt); // Generate random salt
            }

            // Without -OutputSalt the random salt is dropped, and this key cannot be derived again
            // from the passphrase alone.
            byte[] key = aesCrypto.DeriveKey(Passphrase, salt);
            WriteObject(key);

            if (OutputSalt)
            {
                WriteObject(salt); // Output salt for use in decryption/encryption
            }
        }
    }
}
