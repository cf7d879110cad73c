/*
 * Encrypts and decrypts whole files with AES, deriving the key and IV from the password through
 * PBKDF2 with a fixed salt. The same password therefore always yields the same key and IV. Output
 * holds only ciphertext with no header, so decryption needs identical password, salt and
 * derivation settings.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TelraTia
{
    public static class EncryptionHelper
    {
        /// <summary>
        /// Shared by both methods. Changing it makes existing encrypted files undecryptable.
        /// </summary>
        private static readonly byte[] Salt = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; // SALT_PLACEHOLDER

        public static void EncryptFile(string sourceFile, string destFile, string password)
        {
            if (!File.Exists(sourceFile)) throw new FileNotFoundException("Şifrelenecek kaynak dosya bulunamadı.", sourceFile);

            using var aes = Aes.Create();
            using var pbkdf2 = new Rfc2898DeriveBytes(password, Salt, 1000, HashAlgorithmName.SHA256);
            
            // The first 32 derived bytes are the key and the next 16 the IV, and DecryptFile must
            // request them in the same order.
            aes.Key = pbkdf2.GetBytes(32); // 256-bit AES key
            aes.IV = pbkdf2.GetBytes(16);  // 128-bit IV

            using var fsDest = new FileStream(destFile, FileMode.Create, FileAccess.Write);
            using var cryptoStream = new CryptoStream(fsDest, aes.CreateEncryptor(), CryptoStreamMode.Write);
            using var fsSource = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
            
            // Using declarations dispose in reverse order, so the CryptoStream writes its final
            // padded block before the destination stream closes.
            fsSource.CopyTo(cryptoStream);
        }

        public static void DecryptFile(string sourceFile, string destFile, string password)
        {
            if (!File.Exists(sourceFile)) throw new FileNotFoundException("Şifresi çözülecek kaynak dosya bulunamadı.", sourceFile);

            using var aes = Aes.Create();
            using var pbkdf2 = new Rfc2898DeriveBytes(password, Salt, 1000, HashAlgorithmName.SHA256);
            
            aes.Key = pbkdf2.GetBytes(32);
            aes.IV = pbkdf2.GetBytes(16);

            using var fsSource = new FileStream(sourceFile, FileMode.Open, FileAccess.Read);
            using var cryptoStream = new CryptoStream(fsSource, aes.CreateDecryptor(), CryptoStreamMode.Read);
            // Önce geçici dosyaya çöz: yanlış parola mevcut hedef dosyayı bozmasın
            string tempFile = destFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // A wrong password usually fails at the final block. The temporary file is then
            // deleted and any existing destination is left untouched.
            try
            {
                using (var fsDest = new FileStream(tempFile, FileMode.Create, FileAccess.Write))
                    cryptoStream.CopyTo(fsDest);
                // After the overwrite move, File.Delete in finally finds no file and does nothing.
                File.Move(tempFile, destFile, true);
            }
            finally { File.Delete(tempFile); }
        }
    }
}
