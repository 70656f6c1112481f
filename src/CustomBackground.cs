/*
 * Keeps a per-profile start-page background image encrypted on disk through ProfileCipher and
 * caches its decoded bitmap on DesignOptions. LoadAsync decodes the stored file off the caller's
 * thread and keeps the task keyed by image id. ImportAsync decodes and normalizes a source image,
 * re-encodes it as PNG and writes it through a randomly named staging file, promoting it only
 * while its revision is still current. MigrateExisting seals and adopts older plaintext files and
 * removes leftover staging files. Two locks share the work: Gate serializes file-system changes
 * and the options lock guards id, cache and revision, taken in that order wherever both are held.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Media.Imaging;

namespace Cylenor;

internal static partial class CustomBackground
{
    private const string ImageFile = "startpage-background.cylenor";
    private const string LegacyFile = "startpage-background.png";
    /// <summary>
    /// Recovery names for quarantined files; QuarantinePlaintext never replaces an existing file
    /// with one of these names.
    /// </summary>
    private const string PendingRecovery = "startpage-background.pending.cylenor";
    private const string LegacyRecovery = "startpage-background.legacy.cylenor";
    /// <summary>
    /// Passed to every Encrypt and Decrypt call here, so every envelope this code writes or reads
    /// uses this purpose.
    /// </summary>
    private const string Purpose = "background";
    /// <summary>
    /// Limit for the longer edge: a 6000x4000 image decodes at width 4096, and BitmapImage scales
    /// the height to keep the aspect ratio.
    /// </summary>
    private const int LongEdge = 4096;
    /// <summary>
    /// MaxFileBytes limits an import source, MaxOwnedBytes the re-encoded PNG, and MaxEnvelopeBytes
    /// leaves 128 KiB on top of that for the cipher envelope when files are read back.
    /// </summary>
    private const long MaxFileBytes = 128L * 1024 * 1024;
    private const int MaxOwnedBytes = 160 * 1024 * 1024;
    private const int MaxEnvelopeBytes = MaxOwnedBytes + 128 * 1024;
    /// <summary>
    /// A 10000x9000 image has 90,000,000 pixels and is refused; DecodeNormalized multiplies as long
    /// so the product cannot overflow int.
    /// </summary>
    private const long MaxPixels = 80_000_000L;
    /// <summary>
    /// Serializes file-system changes in the profile folder across import, migration and reset.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Pairs an id with its decode task so that callers asking for the same id share one task.
    /// </summary>
    internal sealed record CachedImage(string Id, Task<BitmapSource?> Bitmap);

    // Reading, decryption and bitmap decode happen off the render thread.
    internal static Task<BitmapSource?> LoadAsync(DesignOptions options, string profileRoot)
    {
        // The options object is the lock for BackgroundImageId, BackgroundCache and
        // BackgroundRevision.
        lock (options)
        {
            var id = options.BackgroundImageId;
            if (id is null) return Task.FromResult<BitmapSource?>(null);
            var cached = options.BackgroundCache;
            // A cached task is returned even if it finished with null, so a failed load is not
            // retried until the id or cache changes. Private ids are only served here, because the
            // "private-" prefix fails the parse below.
            if (cached?.Id == id) return cached.Bitmap;
            // An invalid id is treated as unset.
            if (!Guid.TryParseExact(id, "N", out _)) return Task.FromResult<BitmapSource?>(null);
            var decode = Task.Run<BitmapSource?>(() =>
            {
                try
                {
                    // The id only keys the cache; the bytes always come from the single managed
                    // image file.
                    var file = Path.Combine(profileRoot, ImageFile);
                    var bytes = DecryptDurable(file);
                    try
                    {
                        using var stream = new MemoryStream(bytes, writable: false);
                        return DecodeNormalized(stream);
                    }
                    finally
                    {
                        // DecodeNormalized loads with OnLoad caching, so the pixels are copied out
                        // before the decrypted bytes are wiped.
                        CryptographicOperations.ZeroMemory(bytes);
                    }
                }
                catch (Exception ex) when (IsImageError(ex))
                {
                    // Exceptions outside IsImageError fault the task, and that faulted task stays
                    // in the cache.
                    return null;
                }
            });
            // The task is cached before it finishes, so concurrent callers for the same id get
            // this task instead of starting another decode.
            options.BackgroundCache = new CachedImage(id, decode);
            return decode;
        }
    }

    internal static Task<bool> ImportAsync(
        DesignOptions options,
        string profileRoot,
        string sourcePath,
        bool isPrivate,
        CancellationToken cancellation = default)
    {
        // The revision is taken before any work starts, so a later reset or
        // import wins.
        long revision;
        lock (options)
        {
            // Every import and every reset increments the revision, so only the most recent one
            // can still match at commit time.
            revision = ++options.BackgroundRevision;
        }

        return Task.Run(() =>
        {
            using var source = new FileStream(
                sourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // Empty and oversized sources are both rejected before any decode.
            if (source.Length is > MaxFileBytes or 0)
                throw new InvalidDataException("Wähle ein Bild mit höchstens 128 MB.");

            // The source stays open while it is decoded.
            var bitmap = DecodeNormalized(source);
            var id = Guid.NewGuid().ToString("N");
            // A private image stays in memory only: nothing is written, and any file already in
            // the profile is left as it is.
            if (isPrivate)
            {
                lock (options)
                {
                    // If a reset or a newer import has changed the revision, this import gives up
                    // and returns false.
                    if (revision != options.BackgroundRevision) return false;
                    cancellation.ThrowIfCancellationRequested();
                    Publish(options, "private-" + id, bitmap);
                    return true;
                }
            }

            // PngBuffer wipes its buffers when it grows and when it is disposed.
            using var png = new PngBuffer();
            cancellation.ThrowIfCancellationRequested();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(png);
            cancellation.ThrowIfCancellationRequested();
            if (png.Length > MaxOwnedBytes)
                throw new InvalidDataException("Das normalisierte Bild ist zu groß.");
            // Trims the buffer to the PNG length so GetBuffer hands exactly the PNG bytes to
            // encryption, without trailing unused capacity.
            png.Capacity = (int)png.Length;

            lock (Gate)
            {
                // Gate stays held from the staging write through promotion, so Reset cannot delete
                // files in between.
                Directory.CreateDirectory(profileRoot);
                // The final check and promotion happen under the options lock.
                return WriteEncryptedFile(
                    Path.Combine(profileRoot, ImageFile),
                    png.GetBuffer(),
                    verifyRoundTrip: false,
                    beforeCommit: staging =>
                    {
                        lock (options)
                        {
                            if (revision != options.BackgroundRevision) return false;
                            cancellation.ThrowIfCancellationRequested();
                            // The staging file replaces the current image and is published under
                            // the same lock as the check. If the revision is stale, the staging
                            // file is deleted by WriteEncryptedFile and false is returned.
                            File.Move(
                                staging,
                                Path.Combine(profileRoot, ImageFile),
                                overwrite: true);
                            Publish(options, id, bitmap);
                            return true;
                        }
                    });
            }
        }, cancellation);
    }

    internal static void MigrateExisting(string root)
    {
        lock (Gate)
        {
            // Directory or link-like managed paths fail closed.
            try
            {
                // A missing profile folder means nothing to migrate; a file or a reparse point in
                // its place throws.
                var rootAttributes = File.GetAttributes(root);
                if (!rootAttributes.HasFlag(FileAttributes.Directory) ||
                    rootAttributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new IOException("Der Profilordner ist kein reguläres Verzeichnis.");
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return;
            }

            var adopted = Path.Combine(root, ImageFile);
            var legacy = Path.Combine(root, LegacyFile);
            // A leftover plaintext temp file is sealed in place and then moved to PendingRecovery,
            // unless that name already exists.
            var plaintextTmp = legacy + ".tmp";
            if (ManagedFileExists(plaintextTmp))
            {
                SealPlaintextFile(plaintextTmp);
                QuarantinePlaintext(plaintextTmp, PendingRecovery);
            }
            if (ManagedFileExists(legacy))
            {
                // The legacy PNG is either adopted as the encrypted image, deleted as a duplicate
                // of it, or sealed and quarantined.
                AdoptPlaintextFile(legacy, adopted);
            }

            // Leftover staging files are removed only once the adopted image
            // decrypts to a valid PNG.
            var sealedStages = Directory
                .EnumerateFiles(root, "startpage-background.*.sealed-tmp")
                .Where(IsRandomizedManagedTemp)
                .ToArray();
            // Without stages there is nothing to clean, and without an adopted image the stages
            // may be the only copy.
            if (sealedStages.Length == 0 || !ManagedFileExists(adopted)) return;
            byte[]? decrypted = null;
            try
            {
                decrypted = DecryptDurable(adopted);
                AssertPngBytes(decrypted);
            }
            catch (Exception ex) when (IsImageError(ex))
            {
                // Stages are kept while the adopted image is unreadable.
                return;
            }
            finally
            {
                if (decrypted is not null) CryptographicOperations.ZeroMemory(decrypted);
            }

            // A stage that vanished meanwhile is skipped by ManagedFileExists.
            foreach (var stage in sealedStages)
            {
                try
                {
                    if (ManagedFileExists(stage)) File.Delete(stage);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A locked stage is left in place.
                }
            }
        }
    }

    /// <summary>
    /// Moves a legacy file into the encrypted target. Whenever its content cannot be adopted, it is
    /// sealed if still plaintext and moved to LegacyRecovery. The source is deleted only after a
    /// verified write or when it matches the existing target.
    /// </summary>
    private static void AdoptPlaintextFile(string source, string target)
    {
        // The caller serializes file-system access and verifies that the
        // source is a regular file.
        var raw = ReadEncryptedBytes(source);
        byte[]? plaintext = null;

        // Seals the source in place when asked, then quarantines it.
        void Retire(bool sealFirst)
        {
            if (sealFirst) SealFile(source, raw);
            QuarantinePlaintext(source, LegacyRecovery);
        }

        try
        {
            // The legacy file may already be an envelope, left sealed by an earlier migration.
            var wasSealed = ProfileCipher.IsEnvelope(raw);
            try
            {
                plaintext = wasSealed ? ProfileCipher.Decrypt(raw, Purpose) : raw;
            }
            catch (CryptographicException)
            {
                // An envelope that does not decrypt is wrapped in a new envelope before being
                // quarantined.
                Retire(sealFirst: true);
                return;
            }

            if (ManagedFileExists(target))
            {
                byte[] existing;
                try
                {
                    existing = DecryptDurable(target);
                }
                catch (Exception ex) when (IsImageError(ex))
                {
                    // The target exists but cannot be read, so the legacy file is kept rather than
                    // overwriting the target.
                    Retire(sealFirst: !wasSealed);
                    return;
                }

                try
                {
                    // An identical adopted image makes the old file redundant.
                    if (existing.AsSpan().SequenceEqual(plaintext))
                        File.Delete(source);
                    else
                        Retire(sealFirst: !wasSealed);
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(existing);
                }
                return;
            }

            try
            {
                // Only a file that starts with the PNG signature and fully decodes is adopted.
                AssertPngBytes(plaintext);
            }
            catch (Exception ex) when (IsImageError(ex))
            {
                Retire(sealFirst: !wasSealed);
                return;
            }

            // Promotes without overwrite, so a target that appears meanwhile makes File.Move
            // throw. The staging file is then deleted and the exception leaves MigrateExisting.
            WriteEncryptedFile(
                target,
                plaintext,
                verifyRoundTrip: true,
                beforeCommit: staging =>
                {
                    File.Move(staging, target, overwrite: false);
                    return true;
                });
            // The source is removed only after the encrypted copy has been verified and moved into
            // place.
            File.Delete(source);
        }
        finally
        {
            // For an unsealed file, plaintext is the same array as raw, which is wiped below.
            if (plaintext is not null && !ReferenceEquals(plaintext, raw))
                CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Leaves a file alone when it is already an envelope that decrypts; otherwise its bytes are
    /// sealed into an envelope in place.
    /// </summary>
    private static void SealPlaintextFile(string file)
    {
        byte[]? protectedBytes = null;
        try
        {
            protectedBytes = ReadEncryptedBytes(file);
            if (ProfileCipher.IsEnvelope(protectedBytes))
            {
                try
                {
                    // Decrypts only to test the envelope; the result is wiped right away.
                    CryptographicOperations.ZeroMemory(ProfileCipher.Decrypt(protectedBytes, Purpose));
                    return;
                }
                catch (CryptographicException)
                {
                    // An envelope that does not decrypt is sealed once more.
                }
            }

            SealFile(file, protectedBytes);
        }
        finally
        {
            if (protectedBytes is not null) CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// Replaces the file at path with a round-trip-verified encrypted copy of the given bytes.
    /// </summary>
    private static void SealFile(string path, byte[] plaintext) =>
        WriteEncryptedFile(
            path,
            plaintext,
            verifyRoundTrip: true,
            beforeCommit: staging =>
            {
                File.Move(staging, path, overwrite: true);
                return true;
            });

    private static void AssertPngBytes(byte[] bytes)
    {
        // Checks the standard 8-byte PNG signature before attempting a full decode.
        if (!bytes.AsSpan().StartsWith(PngMagic))
            throw new InvalidDataException("Die alte Hintergrunddatei ist kein gültiges PNG.");
        using var stream = new MemoryStream(bytes, writable: false);
        // A full decode is done only to confirm the bytes are a usable image within the limits;
        // the bitmap is discarded.
        _ = DecodeNormalized(stream);
    }

    private static ReadOnlySpan<byte> PngMagic => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Decodes the whole image while the stream is open, with the longer edge scaled down to at
    /// most LongEdge, as a frozen Pbgra32 bitmap. Images over MaxPixels are refused from their
    /// header, before any pixels are decoded.
    /// </summary>
    private static BitmapSource DecodeNormalized(Stream source)
    {
        // The first frame is opened without caching, so dimensions are known from the header
        // before pixels are decoded.
        var frame = BitmapDecoder.Create(source, BitmapCreateOptions.None, BitmapCacheOption.None).Frames[0];
        if ((long)frame.PixelWidth * frame.PixelHeight > MaxPixels)
            throw new InvalidDataException("Das Bild hat zu viele Pixel.");
        // Rewinds so BitmapImage reads the same stream from its start.
        source.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the longer dimension is set, which keeps the aspect ratio; Math.Min keeps small
        // images from being upscaled. Square images use the width.
        if (frame.PixelWidth >= frame.PixelHeight) image.DecodePixelWidth = Math.Min(frame.PixelWidth, LongEdge);
        else image.DecodePixelHeight = Math.Min(frame.PixelHeight, LongEdge);
        image.StreamSource = source;
        image.EndInit();
        // Converts to Pbgra32 and freezes the result so it can be handed from the worker task to
        // other threads.
        var normalized = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        normalized.Freeze();
        return normalized;
    }

    /// <summary>
    /// Moves a file to a recovery name in the same folder without replacing an existing file there.
    /// </summary>
    private static void QuarantinePlaintext(string source, string name)
    {
        var target = Path.Combine(Path.GetDirectoryName(source)!, name);
        try
        {
            if (ManagedFileExists(target)) return;
            File.Move(source, target, overwrite: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A busy file is left where it is.
        }
    }

    /// <summary>
    /// Returns true for a regular file and false when the file or its folder is missing; a
    /// directory or reparse point throws.
    /// </summary>
    private static bool ManagedFileExists(string file)
    {
        try
        {
            if ((File.GetAttributes(file) &
                 (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new IOException("Der verwaltete Bildpfad ist keine reguläre Datei.");
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    /// <summary>
    /// Accepts only names WriteEncryptedFile produces: the 21-character prefix, 32 hex digits and
    /// ".sealed-tmp", 64 characters in all.
    /// </summary>
    private static bool IsRandomizedManagedTemp(string candidate)
    {
        const string prefix = "startpage-background.";
        var name = Path.GetFileName(candidate);
        return name.Length == prefix.Length + 32 + ".sealed-tmp".Length &&
               name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               name.EndsWith(".sealed-tmp", StringComparison.OrdinalIgnoreCase) &&
               Guid.TryParseExact(
                   name.AsSpan(prefix.Length, 32),
                   "N",
                   out _);
    }

    /// <summary>
    /// Reads a file's raw bytes, sealed or not, refusing anything larger than MaxEnvelopeBytes.
    /// </summary>
    private static byte[] ReadEncryptedBytes(string file)
    {
        using var source = new FileStream(
            file,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
        if (source.Length > MaxEnvelopeBytes)
            throw new InvalidDataException("Die Hintergrunddatei übersteigt die unterstützte Größe.");
        // The size limit is below int.MaxValue, so the checked cast cannot fail here.
        var bytes = new byte[checked((int)source.Length)];
        try
        {
            source.ReadExactly(bytes);
            return bytes;
        }
        catch
        {
            // A failed read wipes the partial buffer before rethrowing.
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    /// <summary>
    /// Reads and decrypts a file, wiping the ciphertext copy; the caller owns and must wipe the
    /// returned plaintext.
    /// </summary>
    private static byte[] DecryptDurable(string file)
    {
        var protectedBytes = ReadEncryptedBytes(file);
        try
        {
            return ProfileCipher.Decrypt(protectedBytes, Purpose);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    /// <summary>
    /// Encrypts to a new staging file, optionally reads it back and compares, then lets
    /// beforeCommit move it into place and returns that callback's result.
    /// </summary>
    private static bool WriteEncryptedFile(
        string target,
        byte[] plaintext,
        bool verifyRoundTrip,
        Func<string, bool> beforeCommit)
    {
        // A random staging name keeps concurrent writers apart.
        var encrypted = ProfileCipher.Encrypt(plaintext, Purpose);
        var staging = Path.Combine(
            Path.GetDirectoryName(target)!,
            $"startpage-background.{Guid.NewGuid():N}.sealed-tmp");
        var createdStaging = false;
        try
        {
            // CreateNew fails on an existing name; ReadWrite allows the verification read-back
            // through the same handle.
            using (var output = new FileStream(
                staging,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None))
            {
                // Set only after the file was created, so the cleanup never deletes a file this
                // call did not create.
                createdStaging = true;
                output.Write(encrypted);
                // Flushed to disk before verification or promotion.
                output.Flush(flushToDisk: true);
                if (verifyRoundTrip)
                {
                    output.Position = 0;
                    // Reads the stored bytes back into the same array, which has exactly the
                    // file's length.
                    output.ReadExactly(encrypted);
                    var decrypted = ProfileCipher.Decrypt(encrypted, Purpose);
                    try
                    {
                        // FixedTimeEquals also returns false when the lengths differ.
                        if (!CryptographicOperations.FixedTimeEquals(plaintext, decrypted))
                            throw new CryptographicException(
                                "Die verschlüsselte Bildkopie konnte nicht bestätigt werden.");
                    }
                    finally
                    {
                        CryptographicOperations.ZeroMemory(decrypted);
                    }
                }
            }
            return beforeCommit(staging);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            // The staging file is removed whether promotion happened, was declined or threw.
            if (createdStaging)
            {
                try
                {
                    File.Delete(staging);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A successfully promoted stage may already be gone.
                }
            }
        }
    }

    /// <summary>
    /// Replaces the id and installs a cache entry holding an already completed task, so LoadAsync
    /// returns this bitmap without decoding.
    /// </summary>
    private static void Publish(DesignOptions options, string id, BitmapSource bitmap)
    {
        options.BackgroundImageId = id;
        options.BackgroundCache = new CachedImage(id, Task.FromResult<BitmapSource?>(bitmap));
    }

    /// <summary>
    /// Clears the background in memory and, for a non-private profile with an image set, deletes
    /// every managed file. A private reset leaves files on disk untouched.
    /// </summary>
    internal static void Reset(DesignOptions options, string profileRoot, bool isPrivate)
    {
        lock (Gate)
        {
            lock (options)
            {
                // Pending imports compare against this revision and give up.
                options.BackgroundRevision++;
                if (!isPrivate && options.BackgroundImageId is not null &&
                    Directory.Exists(profileRoot))
                {
                    File.Delete(Path.Combine(profileRoot, LegacyFile + ".tmp"));
                    File.Delete(Path.Combine(profileRoot, LegacyFile));
                    File.Delete(Path.Combine(profileRoot, PendingRecovery));
                    File.Delete(Path.Combine(profileRoot, LegacyRecovery));
                    // Only stages with a 32-digit hex middle are deleted, matching
                    // IsRandomizedManagedTemp.
                    foreach (var stage in Directory
                                 .EnumerateFiles(
                                     profileRoot,
                                     "startpage-background.*.sealed-tmp")
                                 .Where(IsRandomizedManagedTemp))
                    {
                        File.Delete(stage);
                    }
                    // The encrypted image is deleted after the temp, legacy, recovery and staging
                    // files.
                    File.Delete(Path.Combine(profileRoot, ImageFile));
                }
                options.BackgroundImageId = null;
                options.BackgroundCache = null;
            }
        }
    }

    /// <summary>
    /// Exception types counted as an unreadable or missing image rather than a fatal error by load
    /// and migration.
    /// </summary>
    internal static bool IsImageError(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or NotSupportedException or
            FormatException or ArgumentException or InvalidOperationException or
            System.Runtime.InteropServices.COMException or InvalidDataException or
            CryptographicException;

    /// <summary>
    /// MemoryStream that wipes discarded buffers so PNG bytes do not linger in freed arrays.
    /// </summary>
    private sealed class PngBuffer : MemoryStream
    {
        public override int Capacity
        {
            get => base.Capacity;
            set
            {
                // The old buffer is captured first because resizing replaces it with a new array.
                var old = GetBuffer();
                base.Capacity = value;
                if (!ReferenceEquals(old, GetBuffer()))
                    CryptographicOperations.ZeroMemory(old);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The buffer is wiped before the base class releases the stream.
            if (disposing) CryptographicOperations.ZeroMemory(GetBuffer());
            base.Dispose(disposing);
        }
    }
}
