/*
 * Encrypts a script file into a .aes file beside it. The text is read once, tagged in plaintext
 * with GenerateHmac, encrypted with EncryptScript, and the tag, salt, IV and ciphertext are
 * written in a fixed order that RunAesFile reads back.
 */
using System.IO;
using System.Management.Automation;

namespace SecureScripting
{
    [Cmdlet(VerbsCommon.New, "AesFile")]
    public class NewAesFileCommand : Cmdlet
    {
        [Parameter(Mandatory = true, Position = 0)]
        public string InputFile { get; set; }

        [Parameter(Mandatory = true)]
        public string Passphrase { get; set; }

        protected override void ProcessRecord()
        {
            if (!File.Exists(InputFile))
            {
                ThrowTerminatingError(new ErrorRecord(
                    new FileNotFoundException("Input file not found.", InputFile),
                    "InputFileNotFound",
                    ErrorCategory.ObjectNotFound,
                    InputFile));
            }

            var aesCrypto = new AesCrypto();

            string script = File.ReadAllText(InputFile);
            // The tag is computed over the plaintext, because New-RunAesFile verifies it after
            // decrypting.
            byte[] hmac = aesCrypto.GenerateHmac(script, Passphrase);

            byte[] salt;
            byte[] iv;
            byte[] encryptedScript = aesCrypto.EncryptScript(script, Passphrase, out salt, out iv);

            // The extension is swapped, so scripts\deploy.ps1 becomes scripts\deploy.aes;
            // FileMode.Create overwrites any existing file.
            string outputFile = Path.ChangeExtension(InputFile, ".aes");
            using (var fs = new FileStream(outputFile, FileMode.Create))
            {
                // Widths are 32, 16, 16, then the rest; RunAesFile reads these fixed sizes, so
                // changing order or size breaks decryption.
                fs.Write(hmac, 0, hmac.Length);
                fs.Write(salt, 0, salt.Length);
                fs.Write(iv, 0, iv.Length);
                fs.Write(encryptedScript, 0, encryptedScript.Length);
            }

            WriteVerbose($"Encrypted script saved to {outputFile}");
        }
    }
}
