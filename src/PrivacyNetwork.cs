/*
 * Sets up the embedded WebView2 browser for private and Tor browsing. Options turns privacy
 * settings into Chromium switches. PrepareDns edits the profile's Local State JSON to force DNS
 * over HTTPS, and when that is switched off it puts back the earlier values kept in a marker file.
 * PrivacyTorProcess starts a local tor.exe, reads its control port and cookie from files,
 * authenticates and polls until bootstrap finishes, then returns the SOCKS port. VerifyTorAsync
 * loads a check page in a hidden private controller to confirm Tor is in use, and
 * PrivacyPermissions denies site permissions unless the user confirms each one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Net;
using System.Net.Sockets;

namespace Cylenor;

static class PrivacyNetwork
{
    /// <summary>
    /// Both written into Local State and compared against it, so a matching mode and template are
    /// taken as the setting this code wrote.
    /// </summary>
    internal const string DnsTemplate = "https://1.1.1.1/dns-query";
    private const string TorCheck = "https://check.torproject.org/api/ip";

    internal static CoreWebView2EnvironmentOptions Options(PrivacyOptions settings, bool tor)
    {
        var args = new List<string>();
        if (settings.ReduceFingerprint || tor)
        {
            args.Add("--disable-reading-from-canvas");
            args.Add("--disable-webgl");
            args.Add("--force-webrtc-ip-handling-policy=disable_non_proxied_udp");
        }
        if (tor)
        {
            args.Add("--proxy-server=socks5://127.0.0.1:" +
                settings.TorPort.ToString(CultureInfo.InvariantCulture));
            // Removing the implicit loopback bypass sends loopback traffic through the proxy as
            // well.
            args.Add("--proxy-bypass-list=\"<-loopback>\"");
            args.Add("--host-resolver-rules=\"MAP * ~NOTFOUND, EXCLUDE 127.0.0.1\"");
            args.Add("--disable-quic");
            args.Add("--disable-background-networking");
        }
        else if (settings.SecureDns)
        {
            // System proxy settings are ignored, so DNS-over-HTTPS traffic goes out directly.
            args.Add("--no-proxy-server");
        }
        return new CoreWebView2EnvironmentOptions
        {
            Language = "de-DE",
            AdditionalBrowserArguments = string.Join(' ', args)
        };
    }

    /// <summary>
    /// The marker file holds the mode and templates that were in place before this code first
    /// enabled secure DNS; while it exists, the change is considered owned here and can be undone.
    /// </summary>
    internal static void PrepareDns(string dataFolder, bool enabled)
    {
        var profile = Path.Combine(dataFolder, "EBWebView");
        var state = Path.Combine(profile, "Local State");
        var owned = Path.Combine(dataFolder, ".cylenor-secure-dns");
        // Disabled with no marker means there is nothing to undo, so Local State is not touched.
        if (!enabled && !File.Exists(owned)) return;
        try
        {
            Directory.CreateDirectory(profile);
            var root = !File.Exists(state)
                ? new JsonObject()
                : JsonNode.Parse(File.ReadAllBytes(state), documentOptions: new JsonDocumentOptions { MaxDepth = 128 }) as JsonObject;
            // A Local State whose root is not an object, such as an array, is reported through the
            // same wrapped exception as unreadable JSON.
            if (root == null) throw new JsonException();
            var dns = root["dns_over_https"] as JsonObject;
            if (enabled)
            {
                dns ??= (JsonObject)(root["dns_over_https"] = new JsonObject());
                // The marker is written only once, so enabling again does not replace the original
                // values with this code's own; missing keys are stored as null.
                if (!File.Exists(owned)) File.WriteAllText(owned, new JsonObject { ["mode"] = dns["mode"]?.DeepClone(), ["templates"] = dns["templates"]?.DeepClone() }.ToJsonString());
                // Already in the wanted state, so no rewrite takes place.
                if (dns["mode"]?.GetValue<string>() == "secure" && dns["templates"]?.GetValue<string>() == DnsTemplate) return;
                dns["mode"] = "secure"; dns["templates"] = DnsTemplate;
            }
            else
            {
                // If the setting was changed away from this code's values, they are no longer its
                // own to restore: the marker is dropped and Local State is left as found.
                if (dns == null || dns["mode"]?.GetValue<string>() != "secure" ||
                    dns["templates"]?.GetValue<string>() != DnsTemplate)
                { File.Delete(owned); return; }
                var previous = JsonNode.Parse(File.ReadAllBytes(owned)) as JsonObject ?? throw new JsonException();
                // A key stored as null in the marker was absent before, so it is removed rather
                // than set.
                foreach (var key in new[] { "mode", "templates" })
                    if (previous[key] is { } old) dns[key] = old.DeepClone(); else dns.Remove(key);
            }
            // Writing to a uniquely named file in the same folder and then moving it over means
            // Local State is never left half written; after a successful move the finally delete
            // finds nothing.
            var temporary = Path.Combine(profile, "Local State.cylenor-" + Guid.NewGuid().ToString("N"));
            try
            {
                File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions { MaxDepth = 128 }));
                File.Move(temporary, state, overwrite: true);
            }
            finally { File.Delete(temporary); }
            // The marker is removed only after the restored values are on disk, so a failed write
            // keeps the originals for the next attempt.
            if (!enabled) File.Delete(owned);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { throw new PrivacyNetworkException("Die DNS-Einstellungen für dieses Browserprofil konnten nicht sicher übernommen werden.", ex); }
    }

    /// <summary>
    /// The returned controller is hidden, in private mode and suspended, and the caller then owns
    /// it; on any failure it is closed here. The random query value makes the checked URI unique,
    /// so responses and navigations are matched exactly against it.
    /// </summary>
    internal static async Task<CoreWebView2Controller> VerifyTorAsync(CoreWebView2Environment env, int port)
    {
        var options = env.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = true;
        var controller = await env.CreateCoreWebView2ControllerAsync(new IntPtr(-3), options);
        try
        {
            controller.IsVisible = false;
            var core = controller.CoreWebView2;
            var check = TorCheck + "?check=" + Guid.NewGuid().ToString("N");
            if (!core.Profile.IsInPrivateModeEnabled) throw new PrivacyNetworkException("Das temporäre Tor-Profil konnte nicht isoliert werden.", null);
            // Several handlers race to settle this; the first TrySetResult wins and later calls
            // are ignored.
            var result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            core.Settings.IsScriptEnabled = false; core.Settings.IsBuiltInErrorPageEnabled = false;
            // A certificate error or a navigation to any other URI, such as a redirect, counts as
            // failure.
            core.ServerCertificateErrorDetected += (_, e) => { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; result.TrySetResult(false); };
            core.NavigationStarting += (_, e) => { if (e.Uri != check) { e.Cancel = true; result.TrySetResult(false); } };
            // The body is read in 512-byte chunks and capped at 4096 bytes: 4096 bytes pass, 4097
            // fail. Any exception in the handler, including invalid JSON, also settles as false.
            core.WebResourceResponseReceived += async (_, e) =>
            { try { if (e.Request.Uri != check) return; if (e.Response.StatusCode != 200) { result.TrySetResult(false); return; }
                using var stream = await e.Response.GetContentAsync();
                if (stream == null) { result.TrySetResult(false); return; }
                using var buffer = new MemoryStream();
                byte[] chunk = new byte[512]; int read;
                while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                { if (buffer.Length + read > 4096) { result.TrySetResult(false); return; } buffer.Write(chunk, 0, read); }
                buffer.Position = 0;
                using var doc = JsonDocument.Parse(buffer);
                // Only a JSON boolean true passes; a string "true" or a missing property fails.
                result.TrySetResult(doc.RootElement.TryGetProperty("IsTor", out var value) && value.ValueKind == JsonValueKind.True);
            } catch (Exception) { result.TrySetResult(false); } };
            core.NavigationCompleted += (_, e) => { if (!e.IsSuccess) result.TrySetResult(false); };
            core.Navigate(check);
            // A false result throws here, and after 45 seconds WaitAsync throws a timeout; both
            // are wrapped below with the port in the message.
            if (!await result.Task.WaitAsync(TimeSpan.FromSeconds(45))) throw new InvalidOperationException();
            await core.TrySuspendAsync();
            return controller;
        }
        catch (Exception wrapped)
        {
            controller.Close();
            // Own exceptions already carry a specific message and are passed on unchanged.
            if (wrapped is PrivacyNetworkException) throw;
            throw new PrivacyNetworkException($"Tor konnte über 127.0.0.1:{port} nicht bestätigt werden. Starte deinen Tor-Dienst und versuche es erneut.", wrapped);
        }
    }
}

sealed class PrivacyPermissions(FrameworkElement view, BrowserSession session)
{
    /// <summary>
    /// Every outcome other than a confirmed, accepted grant ends as Deny, and the decision applies
    /// to this one request.
    /// </summary>
    internal async void Requested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // The deferral keeps the request open across the dialog await and is completed in the
        // finally on every path.
        CoreWebView2Deferral deferral = e.GetDeferral();
        // Filled once the request is one that can be prompted; the finally records the decision.
        string? host = null, kind = null;
        bool allowed = false;
        try
        {
            // Set first so any early return or exception leaves the request denied.
            e.State = CoreWebView2PermissionState.Deny;
            // No decision is saved in the profile, so an allowance or a denial covers this request
            // only.
            e.SavesInProfile = false;
            // Unknown kinds, URIs that do not parse and non-HTTPS pages are denied without a
            // prompt and are not logged, because host is still null.
            if (e.PermissionKind == CoreWebView2PermissionKind.UnknownPermission ||
                !Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) ||
                uri.Scheme != Uri.UriSchemeHttps) return;
            kind = e.PermissionKind switch {
                CoreWebView2PermissionKind.Geolocation => "Standort",
                CoreWebView2PermissionKind.Notifications => "Benachrichtigungen",
                CoreWebView2PermissionKind.OtherSensors => "Sensoren",
                CoreWebView2PermissionKind.ClipboardRead => "Zwischenablage lesen",
                CoreWebView2PermissionKind.Camera => "Kamera",
                CoreWebView2PermissionKind.Microphone => "Mikrofon",
                _ => "Erweiterte Berechtigung"
            };
            var origin = uri.GetLeftPart(UriPartial.Authority);
            host = uri.Host;
            var owner = Window.GetWindow(view);
            // The dialog runs on the UI thread and only while the window exists, the view is
            // visible and the window is active; otherwise the request is denied and logged as
            // denied.
            if (!await view.Dispatcher.InvokeAsync(() => owner != null && view.IsVisible && owner.IsActive &&
                BrowserDialog.Confirm(owner, "Website-Berechtigung",
                    origin + " fragt nach Zugriff auf „" + kind + "“. Einmal erlauben?",
                    "Einmal erlauben", "Ablehnen", "shield")))
                return;
            // The view is checked again because it may have been hidden while the dialog was open,
            // and the session must also accept the grant.
            if (view.IsVisible && session.TryRecordGrant(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)))
            { e.State = CoreWebView2PermissionState.Allow; allowed = true; }
        }
        catch (Exception) { e.State = CoreWebView2PermissionState.Deny; Diagnostics.Write("WEBVIEW2_PERMISSION_FAILED"); }
        finally
        {
            deferral.Complete();
            // Logged only for requests that passed the first filter, since host is set only after
            // it.
            if (host != null) session.Activity.Permission(host, kind!, allowed ? "Erlaubt" : "Abgelehnt");
        }
    }
}

sealed class PrivacyTorProcess : IDisposable
{
    /// <summary>
    /// The executable path is absolute after construction; data is the Tor folder under the private
    /// directory.
    /// </summary>
    private readonly string executable, data;
    private readonly CancellationTokenSource lifetime = new();
    private Process? process;
    private TcpClient? control;
    private int port;
    internal PrivacyTorProcess(string executable, string privateDirectory)
    {
        this.executable = Path.GetFullPath(executable);
        // Only a file named tor.exe on a local drive is accepted; UNC paths and mapped network
        // drives are refused.
        if (!Path.GetFileName(this.executable).Equals("tor.exe", StringComparison.OrdinalIgnoreCase) ||
            new Uri(this.executable).IsUnc ||
            new DriveInfo(Path.GetPathRoot(this.executable)!).DriveType == DriveType.Network)
            throw new ArgumentException("Wähle die tor.exe aus einer lokalen Tor-Installation.");
        data = Path.Combine(privateDirectory, "Tor");
    }
    internal bool IsRunning => process is { HasExited: false } && port > 0;
    /// <summary>
    /// Probes the Tor Browser layout under four folders in this order and returns the first
    /// existing tor.exe, or null.
    /// </summary>
    internal static string? FindInstalled() => new[] {
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
    }.Where(p => !string.IsNullOrEmpty(p))
     .Select(p => Path.Combine(p, "Tor Browser", "Browser", "TorBrowser", "Tor", "tor.exe"))
     .FirstOrDefault(File.Exists);

    internal async Task<int> StartAsync()
    {
        if (IsRunning) return port;
        // A Tor that exited after an earlier start still holds its control connection and process
        // handle; they are released before the new start replaces them.
        Stop();
        lifetime.Token.ThrowIfCancellationRequested();
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromMinutes(2));
        var token = timeout.Token;
        try
        {
            Directory.CreateDirectory(data);
            var configFile = Path.Combine(data, "cylenor.torrc");
            var controlFile = Path.Combine(data, "control.port");
            var cookieFile = Path.Combine(data, "control.cookie");
            File.WriteAllText(configFile, "# Temporary Cylenor Tor client\n");
            // Stale port and cookie files are removed so the wait loop only reads files from this
            // process.
            File.Delete(controlFile); File.Delete(cookieFile);
            var psi = new ProcessStartInfo(executable) {
                WorkingDirectory = Path.GetDirectoryName(executable), UseShellExecute = false, CreateNoWindow = true};
            // Tor picks free SOCKS and control ports itself and writes the control port to a file;
            // the owning process id is passed along, and ArgumentList keeps paths with spaces
            // intact.
            foreach (var argument in new[] { "-f", configFile, "--DataDirectory", data, "--ClientOnly", "1",
                    "--SocksPort", "auto", "--SafeSocks", "1", "--ControlPort", "auto",
                    "--ControlPortWriteToFile", controlFile, "--CookieAuthentication", "1",
                    "--CookieAuthFile", cookieFile, "--__OwningControllerProcess",
                    Environment.ProcessId.ToString(CultureInfo.InvariantCulture), "--AvoidDiskWrites", "1",
                    "--Log", "err stderr" }) psi.ArgumentList.Add(argument);
            process = Process.Start(psi) ?? throw new IOException("Tor konnte nicht gestartet werden.");
            int controlPort = 0; byte[]? cookie = null;
            while (controlPort == 0 || cookie?.Length != 32)
            {
                if (process is not { HasExited: false }) throw new IOException("Der lokale Tor-Prozess wurde vor dem Start beendet.");
                await Task.Delay(150, token);
                try
                {
                    if (File.Exists(controlFile) && File.Exists(cookieFile))
                    {
                        int parsed = PortNumber(File.ReadAllText(controlFile).Trim(), "PORT=127.0.0.1:");
                        if (parsed > 0) { controlPort = parsed; cookie = File.ReadAllBytes(cookieFile); }
                    }
                }
                catch (IOException) { }
            }
            control = new TcpClient();
            await control.ConnectAsync(IPAddress.Loopback, controlPort, token);
            var stream = control.GetStream();
            using var reader = new StreamReader(stream, Encoding.ASCII, false, 1024, leaveOpen: true);
            using var writer = new StreamWriter(stream, Encoding.ASCII, 1024, leaveOpen: true) { NewLine = "\r\n", AutoFlush = true };
            // Replies are read until a final "250 " line after any "250-" lines; any other status,
            // a closed stream or more than 12 lines throws.
            async Task<List<string>> Command(string cmd)
            {
                await writer.WriteLineAsync(cmd.AsMemory(), token);
                var response = new List<string>(3);
                while (response.Count < 12)
                {
                    string? line = await reader.ReadLineAsync(token);
                    if (line == null || !line.StartsWith("250", StringComparison.Ordinal)) throw new IOException("Tor hat die Steuerverbindung abgelehnt.");
                    response.Add(line); if (line.StartsWith("250 ", StringComparison.Ordinal)) return response;
                }
                throw new IOException("Unerwartete Antwort des Tor-Dienstes.");
            }
            // The cookie is sent hex-encoded and wiped afterwards, even when authentication fails.
            try { await Command("AUTHENTICATE " + Convert.ToHexString(cookie!)); }
            finally { CryptographicOperations.ZeroMemory(cookie!); }
            // Under Tor's control protocol, the Tor process exits once this control connection
            // closes.
            await Command("TAKEOWNERSHIP");
            while (true)
            {
                var lines = await Command("GETINFO status/bootstrap-phase net/listeners/socks");
                bool bootstrapped = lines.Any(line => line.StartsWith("250-status/bootstrap-phase=") &&
                    line.Contains(" PROGRESS=100 ", StringComparison.Ordinal));
                int parsedPort = PortNumber((lines.FirstOrDefault(line => line.StartsWith("250-net/listeners/socks=")) ?? "")
                    .TrimEnd('"'), "250-net/listeners/socks=\"127.0.0.1:");
                if (bootstrapped && parsedPort > 0) { port = parsedPort; return port; }
                await Task.Delay(500, token);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or Win32Exception or InvalidOperationException or UnauthorizedAccessException or OperationCanceledException)
        { Stop(); throw new PrivacyNetworkException("Der lokale Tor-Client konnte keine Verbindung aufbauen. Prüfe die ausgewählte tor.exe und die Internetverbindung.", ex); }
    }
    /// <summary>
    /// Gives 0 when the prefix is missing, the rest is not an integer or the value is outside 1 to
    /// 65535.
    /// </summary>
    private static int PortNumber(string value, string prefix)
        => value.StartsWith(prefix, StringComparison.Ordinal) && int.TryParse(value[prefix.Length..], out int parsed)
            && parsed is > 0 and <= 65535 ? parsed : 0;
    private void Stop()
    {
        // Closing the control connection first lets an owned Tor exit by itself, so Kill is used
        // only after 900 ms without exit.
        port = 0; control?.Dispose(); control = null;
        if (process == null) return;
        // The field is cleared before waiting, so a repeated Stop finds nothing to do.
        var owned = process; process = null;
        try { if (!owned.WaitForExit(900)) { owned.Kill(); owned.WaitForExit(1000); } }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        finally { owned.Dispose(); }
    }
    public void Dispose()
    {
        // Cancelling first makes a running StartAsync fail its awaits before the process and
        // connection are released.
        lifetime.Cancel();
        Stop();
        lifetime.Dispose();
    }
}

/// <summary>Schreibt Diagnosecodes in die Ablaufverfolgung.</summary>
static class Diagnostics
{
    internal static void Write(string code) => Trace.WriteLine(code);
}
