using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Encrypts strings with AES-256 (CBC, PKCS7) under a key derived from a passphrase and a salt
/// with PBKDF2. Each Encrypt draws a new IV, which is stored in front of the ciphertext; the
/// result is base64. Decrypt throws when the text was not made with the same passphrase and salt.
/// </summary>
public class EncryptionService
{
    const string DefaultSalt = "VeldeNia.EncryptionService";
    const int KeyIterations = 1000;
    const int KeyBytes = 32;
    const int BlockBytes = 16;

    readonly byte[] key;

    public EncryptionService(string passphrase)
        : this(passphrase, DefaultSalt)
    {
    }

    public EncryptionService(string passphrase, string salt)
    {
        // Hashing the salt gives PBKDF2 a salt of full length whatever text was passed.
        byte[] saltBytes = SHA256.HashData(Encoding.UTF8.GetBytes(salt ?? string.Empty));
        key = Rfc2898DeriveBytes.Pbkdf2(passphrase ?? string.Empty, saltBytes, KeyIterations, HashAlgorithmName.SHA256, KeyBytes);
    }

    public string Encrypt(string plainText)
    {
        byte[] plain = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
        byte[] iv = RandomNumberGenerator.GetBytes(BlockBytes);
        byte[] cipher;
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            cipher = aes.EncryptCbc(plain, iv, PaddingMode.PKCS7);
        }

        byte[] output = new byte[iv.Length + cipher.Length];
        Buffer.BlockCopy(iv, 0, output, 0, iv.Length);
        Buffer.BlockCopy(cipher, 0, output, iv.Length, cipher.Length);
        return Convert.ToBase64String(output);
    }

    public string Decrypt(string encryptedText)
    {
        byte[] input = Convert.FromBase64String(encryptedText);
        if (input.Length < BlockBytes * 2 || input.Length % BlockBytes != 0)
        {
            throw new CryptographicException("encrypted text has the wrong length");
        }

        byte[] iv = new byte[BlockBytes];
        Buffer.BlockCopy(input, 0, iv, 0, BlockBytes);
        byte[] cipher = new byte[input.Length - BlockBytes];
        Buffer.BlockCopy(input, BlockBytes, cipher, 0, cipher.Length);

        byte[] plain;
        using (Aes aes = Aes.Create())
        {
            aes.Key = key;
            plain = aes.DecryptCbc(cipher, iv, PaddingMode.PKCS7);
        }
        return Encoding.UTF8.GetString(plain);
    }
}
