using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cylenor;

internal static partial class PortableBackup
{
    /// <summary>
    /// File layout: Magic with the version in byte 7 (0-7), salt (8-23), nonce (24-35), tag
    /// (36-51), then ciphertext. The header is 8 + 16 + 12 = 36 bytes, and the overhead is 36 + 16
    /// = 52.
    /// </summary>
    const int PrefixSize = 8, SaltSize = 16, NonceSize = 12,
        TagSize = 16, HeaderSize = 36;
    internal const int Overhead = 52;
    internal const int MaxContentBytes = 32 * 1024 * 1024;
    const int Iterations = 600_000;

    /// <summary>"CYLENOR"; Save writes the version after it, in byte 7.</summary>
    static ReadOnlySpan<byte> Magic => "CYLENOR"u8;

    internal static bool IsBackup(ReadOnlySpan<byte> prefix)
        => prefix.StartsWith(Magic);

    internal static bool ValidNewPassword(ReadOnlySpan<char> password)
    {
        var count = 0;
        // Counts runes, so a surrogate pair counts as one character.
        foreach (var _ in password.EnumerateRunes()) count++;
        return count >= NonceSize && !password.IsWhiteSpace();
    }

    internal static void Save(
        string path, MigrationData data, ReadOnlySpan<char> password)
    {
        if (!ValidNewPassword(password))
            throw new InvalidDataException(
                "Verwende ein Passwort mit mindestens 12 Zeichen.");
        var json = JsonSerializer.SerializeToUtf8Bytes(data);
        // A 32-byte key selects AES-256.
        Span<byte> key = stackalloc byte[SaltSize * 2];
        try
        {
            // The size check sits inside the try, so the serialized data is cleared even when it
            // is rejected.
            if (json.Length > MaxContentBytes) throw new
                InvalidDataException("Die Browserdaten überschreiten 32 MB.");
            var result = new byte[Overhead + json.Length];
            Magic.CopyTo(result);
            result[7] = 1;
            var salt = result.AsSpan(PrefixSize, SaltSize);
            var nonce = result.AsSpan(
                PrefixSize + SaltSize, NonceSize);
            RandomNumberGenerator.Fill(salt);
            RandomNumberGenerator.Fill(nonce);
            Rfc2898DeriveBytes.Pbkdf2(password, salt, key,
                Iterations, HashAlgorithmName.SHA256);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, json,
                result.AsSpan(Overhead),
                result.AsSpan(HeaderSize, TagSize),
                result.AsSpan(0, HeaderSize));
            WriteAtomically(path, result);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static MigrationData Open(
        byte[] file, ReadOnlySpan<char> password)
    {
        // A file of exactly 52 bytes has no ciphertext and is rejected along with foreign or
        // other-version files.
        if (file.Length <= Overhead ||
            !IsBackup(file) || file[7] != 1)
            throw new InvalidDataException(
                "Unbekannte oder beschädigte Cylenor-Sicherung.");
        if (password.IsEmpty)
            throw new InvalidDataException(
                "Diese Sicherung benötigt ein Passwort.");
        var json = new byte[file.Length - Overhead];
        Span<byte> key = stackalloc byte[SaltSize * 2];
        try
        {
            Rfc2898DeriveBytes.Pbkdf2(password, file.AsSpan(
                    PrefixSize, SaltSize), key,
                Iterations, HashAlgorithmName.SHA256);
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(file.AsSpan(
                    PrefixSize + SaltSize, NonceSize),
                file.AsSpan(Overhead), file.AsSpan(HeaderSize, TagSize),
                json, file.AsSpan(0, HeaderSize));
            using var document =
                JsonDocument.Parse(json);
            return BrowserMigration.NativeData(document.RootElement);
        }
        catch (AuthenticationTagMismatchException e)
        {
            // A wrong password and a tampered file both fail the tag check and cannot be told
            // apart.
            throw new InvalidDataException(
                "Die Sicherung lässt sich nicht öffnen. Prüfe das " +
                "Passwort und die Datei.", e);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(json);
        }
    }

    internal static void WriteAtomically(string path, byte[] bytes)
    {
        var destination = Path.GetFullPath(path);
        // The temporary file is in the destination directory, so the move replaces the destination
        // in one step.
        var temporary = Path.Combine(
            Path.GetDirectoryName(destination)!,
            $".cylenor-backup-{Guid.NewGuid():N}.tmp");
        // temporaryPending is true only while a temporary file exists that has not yet been moved;
        // the finally block then deletes it.
        var temporaryPending = false;
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                temporaryPending = true;
                stream.Write(bytes);
                // Flushes to disk before the rename, so the destination never points at unwritten
                // data.
                stream.Flush(true);
            }
            File.Move(temporary, destination, overwrite: true);
            temporaryPending = false;
        }
        finally
        {
            if (temporaryPending) File.Delete(temporary);
        }
    }
}
