/*
 * Checks whether a PDF needs an open password and writes locked or unlocked copies of it with
 * Syncfusion. Each method calls SyncfusionSetup.EnsureReady before using the library. Each catch
 * handles only PdfInvalidPasswordException as a wrong or missing password, so other errors
 * propagate. RemovePassword calls NeedsPassword first, so it reads the input twice.
 */
using System.IO;
using SfPdf = Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using Wheel.Conversion;

namespace Wheel.Tools
{
    /// <summary>Password-protects or unlocks a PDF.</summary>
    public static class PdfPasswords
    {
        /// <summary>True if it only opens with a password.</summary>
        public static bool NeedsPassword(string path)
        {
            SyncfusionSetup.EnsureReady();
            try
            {
                using var stream = File.OpenRead(path);
                // Unprotected files load without a password. Only the invalid-password exception
                // becomes true; a missing file or other failure still throws.
                using var document = new PdfLoadedDocument(stream);
                return false;
            }
            catch (SfPdf.PdfInvalidPasswordException)
            {
                return true;
            }
        }

        public static bool PasswordOpens(string path, string password)
        {
            SyncfusionSetup.EnsureReady();
            try
            {
                using var stream = File.OpenRead(path);
                // Same probe as NeedsPassword, but with the password supplied; only an
                // invalid-password failure maps to false.
                using var document = new PdfLoadedDocument(stream, password);
                return true;
            }
            catch (SfPdf.PdfInvalidPasswordException)
            {
                return false;
            }
        }

        /// <summary>AES-256; allows printing, editing and copying once opened.</summary>
        public static string AddPassword(string input, string password, string outputFolder)
        {
            // Checked before the input is read, so a null or empty password fails at once.
            if (string.IsNullOrEmpty(password))
                throw new System.ArgumentException("Choose a password first");

            SyncfusionSetup.EnsureReady();
            using var stream = File.OpenRead(input);
            PdfLoadedDocument document;
            // Opening without a password also tests for existing protection: a locked file becomes
            // an InvalidOperationException instead of being encrypted again.
            try { document = new PdfLoadedDocument(stream); }
            catch (SfPdf.PdfInvalidPasswordException)
            {
                throw new System.InvalidOperationException("it already has a password. Remove it first, then add a new one");
            }

            using (document)
            {
                var security = document.Security;
                security.Algorithm = SfPdf.Security.PdfEncryptionAlgorithm.AES;
                security.KeySize = SfPdf.Security.PdfEncryptionKeySize.Key256Bit;
                security.UserPassword = password;
                // The same password is set for both the user and the owner.
                security.OwnerPassword = password;
                security.Permissions = SfPdf.Security.PdfPermissionsFlags.Print
                                     | SfPdf.Security.PdfPermissionsFlags.EditContent
                                     | SfPdf.Security.PdfPermissionsFlags.CopyContent
                                     | SfPdf.Security.PdfPermissionsFlags.FullQualityPrint;

                // The input stream declared above stays open until the method returns, after Save
                // has run.
                using var output = OutputPaths.CreateUnique(input, "pdf", outputFolder, out var path, " locked");
                document.Save(output);
                return path;
            }
        }

        public static string RemovePassword(string input, string password, string outputFolder)
        {
            SyncfusionSetup.EnsureReady();
            // Files that already open without a password are refused here, so only protected input
            // is unlocked.
            if (!NeedsPassword(input))
                throw new System.InvalidOperationException("it doesn't have an open password");

            using var stream = File.OpenRead(input);
            PdfLoadedDocument document;
            try { document = new PdfLoadedDocument(stream, password); }
            catch (SfPdf.PdfInvalidPasswordException)
            {
                throw new System.InvalidOperationException("the password isn't right");
            }

            using (document)
            {
                document.Security.UserPassword = string.Empty;
                document.Security.OwnerPassword = string.Empty;
                document.Security.Permissions = SfPdf.Security.PdfPermissionsFlags.Default;
                document.Security.EncryptionOptions = SfPdf.Security.PdfEncryptionOptions.EncryptAllContents;

                using var output = OutputPaths.CreateUnique(input, "pdf", outputFolder, out var path, " unlocked");
                document.Save(output);
                return path;
            }
        }
    }
}
