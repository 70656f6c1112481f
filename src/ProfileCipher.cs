using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Cylenor;

internal static partial class ProfileCipher
{
    const byte Version = 1;
    const int KeySize = 32;
    const int NonceSize = 12;
    const int TagSize = 16;
    /// <summary>
    /// Layout: Magic, version byte, Int32 LE wrapped-key length, nonce (13-24), wrapped key from
    /// 25, 16-byte tag, ciphertext. NonceOffset must equal Magic.Length + 5.
    /// </summary>
    const int NonceOffset = 13;
    const int WrappedKeyOffset = 25;
    /// <summary>
    /// Unlike the backup magic ("CYLENOR") within its first seven bytes, and unlike the start of a
    /// PNG, JSON or text file, so plaintext is never taken for an envelope.
    /// </summary>
    static ReadOnlySpan<byte> Magic => "CYLNPROF"u8;

    internal static bool IsEnvelope(ReadOnlySpan<byte> data)
        => data.StartsWith(Magic);

    /// <summary>
    /// The purpose is DPAPI entropy, so an envelope only opens for the purpose it was written with.
    /// </summary>
    static byte[] Entropy(string purpose)
        => Encoding.UTF8.GetBytes("Cylenor/Profile/v1/" + purpose);

    internal static byte[] Encrypt(byte[] plaintext, string purpose)
    {
        // Each file gets a fresh random key, wrapped with DPAPI for the current user.
        var key = RandomNumberGenerator.GetBytes(KeySize);
        try
        {
            var wrapped = ProtectedData.Protect(
                key, Entropy(purpose), DataProtectionScope.CurrentUser);
            // checked makes oversized input throw instead of wrapping. For a 230-byte wrapped key
            // the tag is at 255 and the ciphertext at 271.
            var tagOffset = checked(WrappedKeyOffset + wrapped.Length);
            var result = new byte[checked(tagOffset + TagSize + plaintext.Length)];
            Magic.CopyTo(result);
            result[Magic.Length] = Version;
            BinaryPrimitives.WriteInt32LittleEndian(
                result.AsSpan(Magic.Length + 1), wrapped.Length);
            var nonce = result.AsSpan(NonceOffset, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            wrapped.CopyTo(result, WrappedKeyOffset);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plaintext,
                result.AsSpan(tagOffset + TagSize),
                result.AsSpan(tagOffset, TagSize),
                result.AsSpan(0, tagOffset));
            return result;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static byte[] Decrypt(byte[] envelope, string purpose)
    {
        // The 41-byte minimum guarantees the length field and the tag are in range before they are
        // read.
        if (envelope.Length < WrappedKeyOffset + TagSize ||
            !IsEnvelope(envelope) || envelope[Magic.Length] != Version)
            throw new CryptographicException(
                "Das verschlüsselte Dateiformat konnte nicht gelesen werden.");
        var wrappedLength = BinaryPrimitives.ReadInt32LittleEndian(
            envelope.AsSpan(Magic.Length + 1));
        // The bounds keep tagOffset + TagSize within the envelope, so the plaintext length is
        // never negative.
        if (wrappedLength <= 0 || wrappedLength > envelope.Length -
            WrappedKeyOffset - TagSize || wrappedLength > 64 * 1024)
            throw new CryptographicException(
                "Der verschlüsselte Dateikopf ist beschädigt.");
        var tagOffset = WrappedKeyOffset + wrappedLength;
        var key = ProtectedData.Unprotect(
            envelope.AsSpan(WrappedKeyOffset, wrappedLength).ToArray(),
            Entropy(purpose), DataProtectionScope.CurrentUser);
        try
        {
            // Unprotect returns whatever was wrapped, so the length is checked before use.
            if (key.Length != KeySize) throw
                new CryptographicException("Ungültige Schlüssellänge.");
            var plaintext = new byte[envelope.Length - tagOffset - TagSize];
            try
            {
                using var aes = new AesGcm(key, TagSize);
                aes.Decrypt(envelope.AsSpan(
                        NonceOffset, NonceSize),
                    envelope.AsSpan(tagOffset + TagSize),
                    envelope.AsSpan(tagOffset, TagSize),
                    plaintext, envelope.AsSpan(0, tagOffset));
                return plaintext;
            }
            catch
            {
                // On failure the buffer is cleared before rethrowing; on success the caller owns
                // it.
                CryptographicOperations.ZeroMemory(plaintext);
                throw;
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }
}
