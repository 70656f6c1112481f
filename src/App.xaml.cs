/*
 * Runs the browser as a single instance per Windows user and profile directory. A mutex named from
 * a hash of the user SID and profile path decides ownership; a later process sends its window
 * request over a pipe of the same name and exits, while the owner opens the profile, shows a
 * window and keeps listening on that pipe. Exit code 3 means another instance holds the profile
 * under --protect-profile, 2 means the profile could not be opened, and 0 with --protect-profile
 * means it was prepared. OnExit stops the listener, disposes the store and releases the mutex.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;

namespace Cylenor;

public partial class App : Application
{
    private readonly CancellationTokenSource shutdown = new();
    private Mutex? singleInstance;
    /// <summary>
    /// True only when this process created the mutex; ReleaseMutex from a non-owner would throw, so
    /// OnExit checks it.
    /// </summary>
    private bool ownsInstance;
    internal string ProfileRoot { get; private set; } = "";
    internal BrowserStore? Store { get; private set; }
    /// <summary>
    /// At most one normal window is tracked and reused; private windows are created fresh each time
    /// and not tracked.
    /// </summary>
    private MainWindow? normalWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The environment variable overrides the location; GetFullPath and the upper-casing below
        // make different spellings of one path give one name.
        ProfileRoot = Path.GetFullPath(Environment.GetEnvironmentVariable("CYLENOR_PROFILE_DIRECTORY")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolviVo"));
        var userSid = WindowsIdentity.GetCurrent().User?.Value;
        var identity = userSid + ProfileRoot.ToUpperInvariant();
        // The first 24 hex digits of the hash; the same name serves the mutex and the pipe.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..24];
        var name = "SolviVo-" + hash;
        singleInstance = new Mutex(true, @"Local\" + name, out ownsInstance);
        var protectProfile = e.Args.Contains("--protect-profile", StringComparer.OrdinalIgnoreCase);
        var privateWindow = e.Args.Contains("--private", StringComparer.OrdinalIgnoreCase);
        // The first argument that is an http(s) URL, or null; other arguments are ignored.
        var candidate = e.Args.FirstOrDefault(BrowserAddress.IsWebUrl);

        if (!ownsInstance)
        {
            // A profile-protection run must not touch a profile another instance holds, so it
            // exits with code 3 without forwarding.
            if (protectProfile)
            {
                Shutdown(3);
                return;
            }
            try
            {
                using var pipe = new NamedPipeClientStream(".", name, PipeDirection.Out);
                pipe.Connect(4000);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
                // One line: 'P' or 'N' for the window kind, then the address, which is empty when
                // candidate is null; ListenAsync parses exactly this form.
                writer.WriteLine((privateWindow ? "P" : "N") + candidate);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
            {
                BrowserDialog.Inform(null, "Cylenor-Fenster nicht erreichbar",
                    "Das bereits geöffnete Cylenor-Fenster ist gerade nicht erreichbar.", "logo");
            }
            Shutdown();
            return;
        }

        try
        {
            // Existing files are prepared and migrated before BrowserStore opens them.
            EncryptedWebStorage.PrepareExisting(ProfileRoot);
            CustomBackground.MigrateExisting(ProfileRoot);
            Store = new BrowserStore(ProfileRoot);
            if (!Store.IsProfileReady)
                throw new CryptographicException(Store.LastError ?? "Das Browserprofil konnte nicht sicher geöffnet werden.");
        }
        catch (Exception ex) when (ex is EncryptedWebStorageException or CryptographicException
            || CustomBackground.IsImageError(ex))
        {
            // Image errors from migration get a generic hint instead of their own message.
            var message = ex is EncryptedWebStorageException or CryptographicException
                ? ex.Message
                : "Die vorhandenen Profildateien konnten nicht sicher umgestellt werden. Prüfe den freien Speicherplatz und die Zugriffsrechte des Profilordners.";
            // Closing the dialog must not end the app with exit code 0 before Shutdown(2) below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            if (protectProfile) Console.Error.WriteLine(message);
            else BrowserDialog.Inform(null, "Browserprofil schützen", message, "logo");
            Shutdown(2);
            return;
        }
        if (protectProfile)
        {
            Shutdown(0);
            return;
        }
        ShowBrowser(privateWindow, candidate);
        // Started without awaiting; it runs until the shutdown token is cancelled.
        _ = ListenAsync(name, shutdown.Token);
    }

    internal void ShowBrowser(bool privateWindow, string? address = null)
    {
        // A request for a normal window reuses the open one, adding a tab for the address and
        // restoring it if minimized.
        if (!privateWindow && normalWindow is { } window)
        {
            if (address is not null) window.OpenAddressInNewTab(address);
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
            return;
        }
        var newWindow = new MainWindow(this, privateWindow, address);
        if (!privateWindow)
        {
            normalWindow = newWindow;
            // Cleared on close so the next request creates a new window.
            newWindow.Closed += (_, _) => normalWindow = null;
        }
        newWindow.Show();
        newWindow.Activate();
    }

    private async Task ListenAsync(string name, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                // One server instance at a time, limited to the same user; a new one is made each
                // pass, so clients are served one by one.
                using var server = new NamedPipeServerStream(name, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(TimeSpan.FromSeconds(4));
                using var reader = new StreamReader(server, Encoding.UTF8);
                // One marker character plus up to 8192 address characters; a read that fills the
                // buffer means the message was too long and it is dropped.
                var buffer = new char[8193];
                var count = await reader.ReadBlockAsync(buffer, timeout.Token).ConfigureAwait(false);
                if (count < 1 || count == buffer.Length || buffer[0] is not ('N' or 'P')) continue;
                var candidate = new string(buffer, 1, count - 1).TrimEnd('\r', '\n');
                // Windows must be created on the UI thread; the address is checked again since any
                // local process of this user may write here.
                await Dispatcher.InvokeAsync(() => ShowBrowser(buffer[0] == 'P',
                    BrowserAddress.IsWebUrl(candidate) ? candidate : null));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                break;
            }
            // A client that sends nothing within four seconds ends only its own read.
            catch (Exception exception) when (exception is IOException or OperationCanceledException) { /* Einzelnen fehlerhaften Start ignorieren. */ }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancelling first ends the listen loop before the store is disposed.
        shutdown.Cancel();
        Store?.Dispose();
        if (ownsInstance) singleInstance?.ReleaseMutex();
        singleInstance?.Dispose();
        base.OnExit(e);
    }
}
