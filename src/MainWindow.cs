/*
 * A WinForms window hosts a WebView2 page held to the Origin host and gives that page, through an
 * injected frozen object, a device identifier, the version code, an update trigger and a request
 * channel to OfficialHost. Page messages reach ReceiveRequest, which either starts InstallUpdate
 * or checks an id-tagged task and runs it in ReadOfficial, with at most six running at a time. The
 * serialized result goes back to the page in chunks through window.receiveGuangdong. Initialize
 * runs on Shown and wires every handler and the injected script, so no message is handled before
 * it completes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

internal sealed class MainWindow : Form {
    private const string Origin = "https://app.example/";
    private const string OfficialHost = "gdgpo.czt.gd.gov.cn";
    /// <summary>
    /// Caps the response body at 8388608 bytes; its base64 form (about 11.2 million characters)
    /// still fits under the serializer's 16 MiB MaxJsonLength.
    /// </summary>
    private const int MaxResponse = 8 * 1024 * 1024;
    private static readonly string OriginHost = new Uri(Origin).Host;
    /// <summary>
    /// A POST is allowed only if the last segment of its path is one of these names, compared
    /// case-sensitively.
    /// </summary>
    private static readonly HashSet<string> ReadActions = new HashSet<string>(
        "getHomePageInfo queryBannerInfo pagingKcAgreementNotice getPageFootInfo getCategoryIndex searchFloor search getConfigurationDefaultValue querySiteConfigListByRegion getTradeRecordPageList getTradeRecordPrice samePackageGoods goodsDealersInfo".Split(' '));
    /// <summary>
    /// Header names the page may forward, matched case-insensitively; any other header is dropped
    /// without error.
    /// </summary>
    private static readonly HashSet<string> RequestHeaders = new HashSet<string>(
        "accept accept-language content-type cookie nsssjss origin referer regioncode regionguid sec-ch-ua sec-ch-ua-mobile sec-ch-ua-platform sign time timestamp url user-agent".Split(' '),
        StringComparer.OrdinalIgnoreCase);
    private readonly WebView2 web;
    /// <summary>
    /// Set while an install is in progress so a second update message returns at once.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Allows six ReadOfficial calls at once; further requests wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim slots = new SemaphoreSlim(6);
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
    private readonly HttpClient http;

    internal MainWindow() {
        web = new WebView2();
        // Redirects are not followed, so a 3xx comes back as a bare status instead of reaching
        // another host; cookies are not stored, so they come only from the forwarded Cookie header
        // and go back as setCookie.
        http = new HttpClient(new HttpClientHandler {
            AllowAutoRedirect = false, UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        }) { Timeout = TimeSpan.FromSeconds(10) };
        Text = "商机有据";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        web.Dock = DockStyle.Fill;
        Controls.Add(web);
        // Initialization waits for Shown so the window exists before WebView2 starts and before
        // any error dialog uses it as owner.
        Shown += Initialize;
    }

    protected override void OnLoad(EventArgs args) {
        base.OnLoad(args);
        // Sizes scale from 96 DPI and are clamped to the work area; at 144 DPI the minimum is
        // 930x840 and the default 1770x1260, each cut to the screen, then the window is centered
        // in the work area.
        Rectangle work = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(620 * DeviceDpi / 96, work.Width),
            Math.Min(560 * DeviceDpi / 96, work.Height));
        Size = new Size(Math.Min(1180 * DeviceDpi / 96, work.Width),
            Math.Min(840 * DeviceDpi / 96, work.Height));
        Location = new Point(work.Left + (work.Width - Width) / 2,
            work.Top + (work.Height - Height) / 2);
    }

    /// <summary>
    /// Hides the base DeviceDpi and reads the horizontal DPI from a fresh Graphics on every access.
    /// </summary>
    private new int DeviceDpi { get { using (var graphics = CreateGraphics()) return (int)graphics.DpiX; } }

    /// <summary>
    /// Hashes a fixed prefix plus MachineGuid with SHA-256 and keeps the first 16 bytes as 32
    /// lowercase hex characters; the 64-bit registry view gives the same key to a 32-bit process,
    /// and a missing value throws, which ends startup with the error dialog.
    /// </summary>
    private static string DeviceId() {
        using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
        using (var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
        using (var sha = SHA256.Create()) {
            string guid = key == null ? null : key.GetValue("MachineGuid") as string;
            if (string.IsNullOrWhiteSpace(guid)) throw new InvalidOperationException();
            byte[] value = sha.ComputeHash(Encoding.UTF8.GetBytes("shangji-desktop:" + guid));
            return BitConverter.ToString(value, 0, 16).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// True only for an absolute https URL on the default port, with no user info and the host of
    /// Origin; path and query are not checked.
    /// </summary>
    private static bool AppOrigin(string value) {
        Uri uri;
        return Uri.TryCreate(value, UriKind.Absolute, out uri) &&
            uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Host == OriginHost;
    }

    private async void Initialize(object sender, EventArgs args) {
        try {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ShangjiInsightsTest", "WebView");
            // The user data folder under LocalApplicationData keeps the page's cookies and storage
            // between runs.
            var environment = await CoreWebView2Environment.CreateAsync(null, root, null);
            await web.EnsureCoreWebView2Async(environment);
            web.ZoomFactor = 1.2;
            web.CoreWebView2.Settings.IsZoomControlEnabled = true;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            // Any navigation off the app origin is cancelled, and new-window requests are
            // swallowed without opening a window.
            web.CoreWebView2.NavigationStarting += (s, e) => { if (!AppOrigin(e.Uri)) e.Cancel = true; };
            web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; };
            web.CoreWebView2.WebMessageReceived += ReceiveRequest;
            // Injected only into the top frame at the app origin; defineProperty without writable
            // or configurable plus Object.freeze stop the page from replacing these functions. The
            // task value must be a JSON string, since ReceiveRequest parses it separately.
            string script = "if (location.origin === " + json.Serialize(Origin.TrimEnd('/')) + " && window === window.top) {" +
                "const device = " + json.Serialize(DeviceId()) + ";" +
                "Object.defineProperty(window, 'ShangjiDesktop', { value: Object.freeze({" +
                "deviceIdentifier: () => device," +
                "appVersionCode: () => " + DesktopUpdate.VersionCode + "," +
                "updateTestApp: (version, digest) => chrome.webview.postMessage({type: 'update', version, digest})," +
                "fetchGuangdong: (id, task) => chrome.webview.postMessage({id, task})" +
                "}) }); }";
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
            web.CoreWebView2.Navigate(Origin);
        } catch (Exception) {
            MessageBox.Show(this, "无法启动桌面版。请确认电脑已安装 Microsoft Edge WebView2 Runtime。",
                "商机有据", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        }
    }

    /// <summary>
    /// Accepts only https to OfficialHost on the default port, without fragment or user info, with
    /// a path of plain characters, so percent-escapes fail. GET may use marketplace paths or the
    /// two web prefixes; POST needs a marketplace path ending in a ReadActions name or a numeric
    /// query id, e.g. .../ignore/query/42.
    /// </summary>
    private static bool Permitted(string method, Uri uri) {
        if (uri.Scheme != "https" || uri.Host != OfficialHost || !uri.IsDefaultPort ||
            uri.Fragment.Length != 0 || uri.UserInfo.Length != 0 ||
            !Regex.IsMatch(uri.AbsolutePath, @"\A/[A-Za-z0-9_@./-]+\z")) return false;
        string path = uri.AbsolutePath;
        bool marketplace = path.StartsWith("/gateway/gpfa-", StringComparison.Ordinal) &&
            path.Contains("/ignore/");
        if (method == "GET") return marketplace || path.StartsWith("/gpfa-main-web/", StringComparison.Ordinal) ||
            path.StartsWith("/gpfa-goodslibrary-web/", StringComparison.Ordinal);
        return method == "POST" && marketplace &&
            (ReadActions.Contains(path.Substring(path.LastIndexOf('/') + 1)) ||
             Regex.IsMatch(path, @"\A/gateway/gpfa-agreement/api/kc/extend/v1/ignore/query/[0-9]+\z"));
    }

    /// <summary>
    /// Returns an empty string when the key is missing or its value is not a string.
    /// </summary>
    private static string ReadValue(IDictionary<string, object> source, string name) {
        object value;
        return source.TryGetValue(name, out value) ? value as string ?? "" : "";
    }

    private async void ReceiveRequest(object sender, CoreWebView2WebMessageReceivedEventArgs args) {
        // Messages from another origin or longer than 20000 characters are dropped without a
        // reply.
        if (!AppOrigin(args.Source) || args.WebMessageAsJson.Length > 20000) return;
        string id = "", payload = "{}";
        try {
            var request = json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
            if (ReadValue(request, "type") == "update") {
                object version;
                // A version that was not deserialized as int is ignored.
                if (request.TryGetValue("version", out version) && version is int) {
                    await InstallUpdate((int)version, ReadValue(request, "digest"));
                }
                return;
            }
            id = ReadValue(request, "id");
            // Ids that are not 32 lowercase hex characters get no reply at all.
            if (!Regex.IsMatch(id, @"\A[a-f0-9]{32}\z")) return;
            var task = json.Deserialize<Dictionary<string, object>>(ReadValue(request, "task"));
            await slots.WaitAsync();
            try { payload = json.Serialize(await ReadOfficial(task)); }
            finally { slots.Release(); }
        } catch (Exception) {
        }
        // After any failure payload stays "{}", so a valid id still gets a final reply; the id is
        // checked again because an exception can come before it is read.
        try {
            if (IsDisposed || !Regex.IsMatch(id, @"\A[a-f0-9]{32}\z") || web.Source == null ||
                !AppOrigin(web.Source.AbsoluteUri)) return;
            // Sends 131072 characters per script call; a 300000-character payload goes as 131072,
            // 131072 and 37856, with true only on the last. Payload is never empty, so at least
            // one call is made.
            for (int index = 0; index < payload.Length; index += 131072) {
                int count = Math.Min(131072, payload.Length - index);
                await web.ExecuteScriptAsync("window.receiveGuangdong?.(" +
                    json.Serialize(id) + "," + json.Serialize(payload.Substring(index, count)) + "," +
                    (index + count == payload.Length ? "true" : "false") + ")");
            }
        } catch (Exception) {
        }
    }

    /// <summary>
    /// Success closes the window; a false result or any exception tells the page the desktop update
    /// failed, if the page is still at the app origin.
    /// </summary>
    private async Task InstallUpdate(int version, string digest) {
        if (updating) return;
        updating = true;
        try {
            if (await DesktopUpdate.Install(DesktopBuild.Origin, version, digest)) { Close(); return; }
        } catch (Exception) {
        } finally { updating = false; }
        if (!IsDisposed && web.Source != null && AppOrigin(web.Source.AbsoluteUri)) {
            await web.ExecuteScriptAsync("window.receiveAppUpdate?.('desktopFailed')");
        }
    }

    /// <summary>
    /// Returns an anonymous object for the serializer: only the status on a non-success code,
    /// otherwise status, content type, joined Set-Cookie values and the body in base64. Every
    /// rejection throws.
    /// </summary>
    private async Task<object> ReadOfficial(IDictionary<string, object> task) {
        string url = ReadValue(task, "url"), method = ReadValue(task, "method"), body = ReadValue(task, "body");
        Uri uri;
        if (url.Length > 2048 || body.Length > 8192 || !Uri.TryCreate(url, UriKind.Absolute, out uri) ||
            !Permitted(method, uri)) throw new InvalidOperationException();
        using (var request = new HttpRequestMessage(new HttpMethod(method), uri))
        using (var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
            if (method == "POST") request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            object headers;
            // Header values must be 1 to 4096 printable ASCII characters; headers the request
            // collection rejects, such as content-type, go on the content only for a POST.
            if (task.TryGetValue("headers", out headers) && headers is IDictionary<string, object> values) {
                foreach (var pair in values) {
                    string value = pair.Value as string;
                    if (!RequestHeaders.Contains(pair.Key) || value == null ||
                        !Regex.IsMatch(value, @"\A[\x20-\x7e]{1,4096}\z")) continue;
                    if (!request.Headers.TryAddWithoutValidation(pair.Key, value) && request.Content != null)
                        request.Content.Headers.TryAddWithoutValidation(pair.Key, value);
                }
            }
            // Reading headers first lets the body be streamed and checked against the cap, and the
            // same 10-second token limits both sending and reading.
            using (var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation.Token)) {
                if (!response.IsSuccessStatusCode) return new { status = (int)response.StatusCode };
                using (var source = await response.Content.ReadAsStreamAsync())
                using (var buffer = new MemoryStream()) {
                    byte[] chunk = new byte[32768]; int read;
                    while ((read = await source.ReadAsync(chunk, 0, chunk.Length, cancellation.Token)) > 0) {
                        // Exceeding the cap throws, which becomes the "{}" reply.
                        if (buffer.Length + read > MaxResponse) throw new InvalidOperationException();
                        buffer.Write(chunk, 0, read);
                    }
                    return new {
                        status = (int)response.StatusCode,
                        type = response.Content.Headers.ContentType == null ? "application/octet-stream" : response.Content.Headers.ContentType.ToString(),
                        setCookie = response.Headers.TryGetValues("Set-Cookie", out IEnumerable<string> cookies) ? string.Join("\n", cookies) : null,
                        data = Convert.ToBase64String(buffer.ToArray())
                    };
                }
            }
        }
    }
}
