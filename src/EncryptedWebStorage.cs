/*
 * Keeps the WebView2 profile and private-session folders under an application root encrypted with
 * EFS, and refuses storage reached through links. Each entry point runs inside WithFolder, which
 * holds a handle on the root and checks its final path first. EncryptTree walks a tree through
 * Open, rejecting reparse points and hard links. EnsureEncrypted sets the encrypted attribute and
 * re-reads it through the held handle. CheckRuntimeOverrides separately rejects environment
 * variables and registry policies that would move WebView2 data or log files elsewhere.
 */
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace Cylenor;

internal static partial class EncryptedWebStorage
{
    /// <summary>
    /// Unavailable covers Windows failures and storage that stays unencrypted; Linked covers links,
    /// redirected folders and malformed session IDs.
    /// </summary>
    private const string
        Unavailable = "Windows konnte den Browser-Profilspeicher nicht mit EFS verschlüsseln oder prüfen. Schließe weitere Cylenor-Fenster und verwende ein lokales NTFS-Laufwerk mit verfügbarem EFS.",
        Linked = "Der Browser-Profilspeicher enthält eine Dateiverknüpfung oder einen umgeleiteten Ordner. Cylenor benötigt einen eigenständigen lokalen Profilordner.";

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
    /// <summary>
    /// Follows the field order of Win32 BY_HANDLE_FILE_INFORMATION; only Attributes and
    /// NumberOfLinks are read, and the private fields only keep the layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        internal FileAttributes Attributes;
        private System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        private uint Volume, SizeHigh, SizeLow;
        internal uint NumberOfLinks;
        private uint IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation info);
    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint size, uint flags);
    /// <summary>
    /// On a directory, EncryptFileW marks it so that files created inside afterwards are encrypted
    /// as well.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "EncryptFileW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern bool EncryptFileW(string path);

    /// <summary>
    /// Encrypts storage left from earlier runs without creating anything: the shared WebView2 tree,
    /// the Private folder itself, and GUID-named session folders that hold a session marker or an
    /// EBWebView folder.
    /// </summary>
    internal static void PrepareExisting(string root)
    {
        WithFolder(root, false, storage =>
        {
            var profile = Path.Combine(storage, "WebView2");
            if (Exists(profile)) EncryptTree(profile);
            var sessions = Path.Combine(storage, "Private");
            if (!Exists(sessions)) return;
            using var parent = Open(sessions, true, out var info);
            EnsureEncrypted(sessions, parent, info);
            // Only names that parse as a 32-digit GUID in N format are considered; other entries
            // under Private are left untouched.
            foreach (var folder in new DirectoryInfo(sessions).EnumerateDirectories())
                if (Guid.TryParseExact(folder.Name, "N", out _))
                {
                    using var sessionHandle = Open(folder.FullName, true, out _);
                    if (Exists(Path.Combine(folder.FullName, ".cylenor-session")) || Exists(Path.Combine(folder.FullName, "EBWebView"))) EncryptTree(folder.FullName);
                }
        });
    }

    /// <summary>
    /// With no privateId the shared WebView2 profile is created and encrypted; otherwise Private
    /// and the named session folder are created.
    /// </summary>
    internal static void PrepareSession(string root, string? privateId)
    {
        WithFolder(root, true, storage =>
        {
            if (privateId is null)
            {
                var profile = Path.Combine(storage, "WebView2");
                Directory.CreateDirectory(profile);
                EncryptTree(profile);
                return;
            }
            // The N format limits the ID to 32 hex digits, so it can carry no separator or dot
            // segment into the combined path.
            if (!Guid.TryParseExact(privateId, "N", out _)) throw new EncryptedWebStorageException(EncryptedWebStorage.Linked, null);
            var sessions = Path.Combine(storage, "Private");
            Directory.CreateDirectory(sessions);
            using var parent = Open(sessions, true, out var info);
            // Private is encrypted before the session folder is created inside it, so the new
            // folder starts under an encrypted parent; EncryptTree still verifies it.
            EnsureEncrypted(sessions, parent, info);
            var folder = Path.Combine(sessions, privateId);
            Directory.CreateDirectory(folder);
            EncryptTree(folder);
        });
    }

    /// <summary>
    /// Runs the action on the Private path while handles on the root and on Private are held; a
    /// missing Private folder means the action is never called.
    /// </summary>
    internal static void InPrivateContainer(string root, Action<string> action)
    {
        WithFolder(root, false, storage =>
        {
            var sessions = Path.Combine(storage, "Private");
            if (!Exists(sessions)) return;
            using var parent = Open(sessions, true, out _);
            action(sessions);
        });
    }
    /// <summary>
    /// Holds a handle on the profile folder while the action runs, and refuses a folder whose final
    /// path differs from the given one, i.e. one reached through a link. Without create, a missing
    /// folder runs nothing. Windows errors count as unverifiable storage.
    /// </summary>
    private static void WithFolder(string root, bool create, Action<string> action)
    {
        try
        {
            var storage = Path.GetFullPath(root);
            if (create) Directory.CreateDirectory(storage);
            else if (!Exists(storage)) return;
            using var folder = Open(storage, true, out _);
            // A junction or symbolic link anywhere in the path makes the final path differ from
            // the requested one. Case and a trailing separator are ignored, so C:\Data\ and
            // c:\data match.
            if (!Path.TrimEndingDirectorySeparator(FinalPath(folder)).Equals(Path.TrimEndingDirectorySeparator(storage), StringComparison.OrdinalIgnoreCase))
                throw new EncryptedWebStorageException(Linked, null);
            action(storage);
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException)
        {
            throw new EncryptedWebStorageException(Unavailable, exception);
        }
    }
    /// <summary>
    /// Covers files and directories alike; only not-found errors mean absent, so access denied and
    /// other failures reach the caller's handling.
    /// </summary>
    private static bool Exists(string path)
    {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    private static void EncryptTree(string folder, int depth = 0)
    {
        // Depths 0 through 256 are walked, so a folder 257 levels below the start stops the walk
        // with an error.
        if (depth > 256) throw new EncryptedWebStorageException("Der Browser-Profilspeicher enthält zu tief verschachtelte Unterordner für eine sichere Prüfung.", null);
        using var folderHandle = Open(folder, true, out var info);
        EnsureEncrypted(folder, folderHandle, info);
        foreach (var child in new DirectoryInfo(folder).EnumerateFileSystemInfos())
        {
            var attributes = child.Attributes;
            // The attributes come from the enumeration, so any symbolic link or junction among the
            // children fails the whole tree instead of being followed.
            if ((attributes & FileAttributes.ReparsePoint) != 0) throw new EncryptedWebStorageException(EncryptedWebStorage.Linked, null);
            if ((attributes & FileAttributes.Directory) != 0) EncryptTree(child.FullName, depth + 1);
            else if ((attributes & FileAttributes.Encrypted) == 0)
            {
                using var file = Open(child.FullName, false, out var fileInfo);
                // A count other than one means the file data is also reachable under another name,
                // so hard-linked files are refused.
                if (fileInfo.NumberOfLinks != 1) throw new EncryptedWebStorageException(EncryptedWebStorage.Linked, null);
                EnsureEncrypted(child.FullName, file, fileInfo);
            }
        }
    }
    private static SafeFileHandle Open(string path, bool folder, out FileInformation info)
    {
        // The \\?\ prefix passes the path without further normalization. 0x02000000 is backup
        // semantics, needed to open a directory, and 0x00200000 opens a link itself instead of its
        // target. Leaving out FileShare.Delete blocks others from deleting or renaming the object
        // while the handle is held.
        var file = CreateFileW(@"\\?\" + path, 0, FileShare.ReadWrite, 0, FileMode.Open, 0x0200_0000 | 0x0020_0000, 0);
        if (file.IsInvalid || !GetFileInformationByHandle(file, out info))
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            file.Dispose();
            throw error;
        }
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || ((info.Attributes & FileAttributes.Directory) != 0) != folder)
        {
            file.Dispose();
            throw new EncryptedWebStorageException(EncryptedWebStorage.Linked, null);
        }
        return file;
    }
    /// <summary>
    /// After encrypting by path, the attributes are re-read through the held handle, so the check
    /// applies to the object opened earlier rather than to whatever the path names now.
    /// </summary>
    private static void EnsureEncrypted(string path, SafeFileHandle file, FileInformation info)
    {
        if ((info.Attributes & FileAttributes.Encrypted) != 0) return;
        if (!EncryptFileW(@"\\?\" + path) || !GetFileInformationByHandle(file, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if ((info.Attributes & FileAttributes.Encrypted) == 0) throw new EncryptedWebStorageException(EncryptedWebStorage.Unavailable, null);
    }
    private static string FinalPath(SafeFileHandle file)
    {
        const uint normalizedDosPath = 0;
        var result = new StringBuilder(512);
        var length = GetFinalPathNameByHandleW(file, result, (uint)result.Capacity, normalizedDosPath);
        // When the buffer is too small, the API returns the size needed including the terminating
        // null, so a 600-character path first returns 601 and the call is repeated with more room.
        if (length >= result.Capacity)
        {
            result.EnsureCapacity(checked((int)length + 1));
            length = GetFinalPathNameByHandleW(file, result, (uint)result.Capacity, normalizedDosPath);
        }
        // Zero means failure; a length still at or above capacity means the second call did not
        // fit either.
        if (length == 0 || length >= result.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error());
        var path = result.ToString();
        return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ApplicationIdentity
    {
        public string? AppUserModelID;
        public string? Executable;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct PolicyRead
    {
        public RegistryKey? Paths;
    }
    [DllImport("shell32.dll", ExactSpelling = true)]
    private static extern int GetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] out string id);

    // WebView2 lets policies and environment variables override the user-data location. Such an override would
    // make every protection point at a different folder than the one the browser really uses, so startup is refused.
    internal static void CheckRuntimeOverrides(string folder)
    {
        try
        {
            var variable = Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER");
            var arguments = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
            CheckFolder(variable, folder);
            CheckArguments(arguments);
            var identity = new ApplicationIdentity
            {
                Executable = Path.GetFileName(Environment.ProcessPath),
            };
            GetCurrentProcessExplicitAppUserModelID(out identity.AppUserModelID);
            // All four pairs of machine or user hive with 64-bit or 32-bit view are checked, so a
            // policy in any of them is found.
            var roots = new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser };
            var views = new[] { RegistryView.Registry64, RegistryView.Registry32 };
            for (var h = 0; h != roots.Length; h++)
            for (var v = 0; v != views.Length; v++)
            using (var root = RegistryKey.OpenBaseKey(roots[h], views[v]))
            {
                var policyRead = new PolicyRead
                {
                    Paths = root.OpenSubKey(@"Software\Policies\Microsoft\Edge\WebView2\UserDataFolder"),
                };
                using var folderPolicyKey = policyRead.Paths;
                using (var subkey = root.OpenSubKey(@"Software\Policies\Microsoft\Edge\WebView2\AdditionalBrowserArguments"))
                {
                    // The folder policy is compared only while the environment variable is unset;
                    // a set variable was already compared above.
                    if (string.IsNullOrEmpty(variable)) CheckFolder(Read(ref identity, ref policyRead), folder);
                    // When the arguments variable is set, registry arguments are skipped for this
                    // view; continue still disposes both keys.
                    if (!string.IsNullOrEmpty(arguments)) continue;
                    // Names are tried in order AppUserModelID, executable name, wildcard; only the
                    // first present value is checked.
                    foreach (var e in new[] { identity.AppUserModelID, identity.Executable, "*" })
                        if (!string.IsNullOrEmpty(e))
                        {
                            var value = subkey?.GetValue(e)?.ToString();
                            if (value is not null)
                            {
                                CheckArguments(value);
                                break;
                            }
                        }
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new EncryptedWebStorageException(Unavailable, exception);
        }
    }
    /// <summary>
    /// An unset or empty value passes. A relative path is refused even if it would resolve to the
    /// expected folder; otherwise C:\Profile\ against c:\profile passes.
    /// </summary>
    internal static void CheckFolder(string? actual, string expected)
    {
        if (!string.IsNullOrEmpty(actual) && (!Path.IsPathFullyQualified(actual) ||
                !Path.TrimEndingDirectorySeparator(actual).Equals(Path.TrimEndingDirectorySeparator(expected), StringComparison.OrdinalIgnoreCase)))
            throw new EncryptedWebStorageException("Eine WebView2-Vorgabe leitet den Browser-Profilspeicher um. Entferne die abweichende Vorgabe für Cylenor.", null
            );
    }
    /// <summary>
    /// A case-insensitive substring test, so any mention of these names, such as
    /// --User-Data-Dir=D:\x, refuses startup wherever it appears.
    /// </summary>
    private static void CheckArguments(string? arguments)
    {
        if (arguments is null) return;
        foreach (var option in new[] { "user-data-dir", "disk-cache-dir", "log-file", "log-net-log", "crash-dumps-dir", "trace-startup-file" })
            if (arguments.Contains(option, StringComparison.OrdinalIgnoreCase))
                throw new EncryptedWebStorageException("WebView2-Startargumente legen einen eigenen Speicher- oder Protokollpfad fest. Entferne diese Vorgabe für Cylenor.", null);
    }
    /// <summary>
    /// The AppUserModelID value wins; the executable-name value is used only when the ID is null or
    /// has no value, and a missing key gives null.
    /// </summary>
    private static string? Read(ref ApplicationIdentity application, ref PolicyRead policy)
        => (application.AppUserModelID is null ? null : policy.Paths?.GetValue(application.AppUserModelID)?.ToString()) ??
           (application.Executable is null ? null : policy.Paths?.GetValue(application.Executable)?.ToString());
}
