/*
 * Checks EncryptionHelper's file methods on temporary files: an encrypt and decrypt round trip, a
 * wrong password, and a missing source.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace TelraTia.Tests;

public class EncryptionHelperTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void EncryptThenDecryptGivesTheSameBytes()
    {
        string source = _temp.File("rapor.docx", "Gizli rapor içeriği");
        string encrypted = source + ".telratia";
        string decrypted = Path.Combine(_temp.Path, "cozulen.docx");

        EncryptionHelper.EncryptFile(source, encrypted, "parola");
        EncryptionHelper.DecryptFile(encrypted, decrypted, "parola");

        // The encrypted bytes must differ from the plain bytes, and decrypting must give back
        // exactly the original bytes.
        Assert.NotEqual(File.ReadAllBytes(source), File.ReadAllBytes(encrypted));
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(decrypted));
    }

    [Fact]
    public void WrongPasswordKeepsTheTargetFileAndMissingSourceThrows()
    {
        string source = _temp.File("rapor.docx", "Gizli rapor içeriği");
        EncryptionHelper.EncryptFile(source, source + ".telratia", "parola");

        // Decrypts into the source path itself with the wrong password. The test expects a
        // CryptographicException and also expects the existing target file to be left unchanged.
        Assert.ThrowsAny<CryptographicException>(() =>
            EncryptionHelper.DecryptFile(source + ".telratia", source, "yanlis"));
        Assert.Equal("Gizli rapor içeriği", File.ReadAllText(source));
        // Encrypting a file that does not exist must throw FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() =>
            EncryptionHelper.EncryptFile(Path.Combine(_temp.Path, "yok.docx"), Path.Combine(_temp.Path, "yok.enc"), "parola"));
    }
}
