/*
 * Checks the static Encrypt and Decrypt pair from Cryptograph. It covers round trips with byte and
 * string passwords, that a different password does not recover the data, and in-place file
 * encryption, both sync and async. A cancelled async call must leave the file's text and its
 * directory untouched.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static Cryptograph.Cryptograph;

public class CryptographTests
{
    [Fact]
    public void DecryptWithThePasswordGivesTheDataBack()
    {
        var data = Encoding.UTF8.GetBytes("master data");
        // Assert.Equal on byte arrays compares contents, so this passes only if every byte
        // survives the round trip.
        Assert.Equal(data, Decrypt(Encrypt(data, Encoding.UTF8.GetBytes("key")), Encoding.UTF8.GetBytes("key")));
        // The string overload gets a string password but is decrypted with that password's UTF-8
        // bytes, so both paths must derive the same key.
        Assert.Equal("text", Encoding.UTF8.GetString(Decrypt(Encrypt("text", "pass"), Encoding.UTF8.GetBytes("pass"))));
    }

    [Fact]
    public void AnotherPasswordDoesNotGiveTheDataBack()
    {
        var data = Encoding.UTF8.GetBytes("a secret longer than one block of sixteen bytes");
        var encrypted = Encrypt(data, Encoding.UTF8.GetBytes("right"));
        // A wrong password may either throw CryptographicException or return other bytes, and the
        // test accepts both.
        try
        {
            Assert.NotEqual(data, Decrypt(encrypted, Encoding.UTF8.GetBytes("wrong")));
        }
        catch (CryptographicException)
        {
        }
    }

    [Fact]
    public async Task EncryptFileEncryptsInPlace()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "file content");
        // The key here is two raw bytes, not encoded text.
        EncryptFile(file, new byte[] { 1, 2 });
        Assert.Equal("file content", Encoding.UTF8.GetString(Decrypt(File.ReadAllBytes(file), new byte[] { 1, 2 })));

        File.WriteAllText(file, "async content");
        await EncryptFileAsync(file, new byte[] { 3 }, CancellationToken.None);
        Assert.Equal("async content", Encoding.UTF8.GetString(Decrypt(File.ReadAllBytes(file), new byte[] { 3 })));

        File.WriteAllText(file, "kept content");
        // The token is already cancelled, so the call must throw OperationCanceledException or a
        // derived type.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => EncryptFileAsync(file, new byte[] { 3 }, new CancellationToken(true)));
        Assert.Equal("kept content", File.ReadAllText(file));
        // The pattern matches the file plus any file whose name starts with it, so Single proves
        // nothing extra was left beside it.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*"));
        File.Delete(file);
    }
}
