/*
 * Checks the AES helpers of ENG_Cripto. A firmware text that is encrypted and Base64-encoded must
 * decrypt with a plain .NET Aes that uses the same derived key and secretkey as IV. A short name
 * must become a 32-byte key, and empty plaintext must be rejected.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CoSA;
using Xunit;

public class CriptoTests
{
    readonly ENG_Cripto c = new ENG_Cripto();

    [Fact]
    public void FirmwareFileDecryptsWithSameKeyAndIv()
    {
        // As BTN_Encr_Click writes a .enc file and BTN_FW_click reads it back.
        const string hex = ":100000000C9434000C9446000C9446000C944600A4\r\n:00000001FF\r\n";
        byte[] key = c.AesKeyFromString("HexFirmware");
        // The Base64 text stands in for the file contents, and the test relies on KeyFromBase64
        // turning it back into the cipher bytes.
        string file = Convert.ToBase64String(c.EncryptStringToBytes_Aes(hex, key, c.secretkey));

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = c.secretkey;
        using var reader = new StreamReader(new CryptoStream(new MemoryStream(c.KeyFromBase64(file)),
            aes.CreateDecryptor(), CryptoStreamMode.Read));
        Assert.Equal(hex, reader.ReadToEnd());
    }

    [Fact]
    public void AesKeyFillsShortNameTo32Bytes()
    {
        // The expected key drops the space and appends the counting digits 0 through 15 until it
        // is exactly 32 bytes long.
        Assert.Equal("MarioRossi0123456789101112131415", Encoding.ASCII.GetString(c.AesKeyFromString("Mario Rossi")));
    }

    [Fact]
    public void EmptyTextThrows()
    {
        Assert.Throws<ArgumentNullException>(() => c.EncryptStringToBytes_Aes("", c.AesKeyFromString("HexFirmware"), c.secretkey));
    }
}
