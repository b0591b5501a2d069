/*
 * Runs a one-shot local web page for saving an agent API key. RunAsync listens on a free loopback
 * port, creates a random token, then prints the page URL with the token and tries to open it in a
 * browser. It accepts one connection at a time until the deadline passes. HandleRequestAsync
 * parses each request by hand and answers 403 to anything without the token. A GET gets the form.
 * A POST saves the key through SecretCommand.TrySave and gets a confirmation page that may
 * redirect to the Web app. After the first saved key, the deadline shrinks to a short drain and
 * later requests get 403. The exit code is 0 only if a key was saved.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AgentOrchestrator.Contracts.Common;

namespace AgentOrchestrator.LocalAgent;

public static class ConfigureCommand
{
    /// <summary>
    /// The limit for the whole serving loop, counted from when the URL is printed. Requests do not
    /// extend it, because the token source is created once and is only shortened after a successful
    /// save.
    /// </summary>
    internal static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// After a save, the remaining deadline is replaced by this short window. Connections accepted
    /// during it are answered 403.
    /// </summary>
    private static readonly TimeSpan CompletionDrainTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Bounds the configuration fetch twice: through HttpClient.Timeout and through a linked token.
    /// </summary>
    private static readonly TimeSpan WebAppConfigFetchTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A request line longer than this gets 403.
    /// </summary>
    private const int MaximumRequestLineLength = 4096;
    /// <summary>
    /// A Content-Length above 65536 (or a negative one) gets 403 before any body is read.
    /// </summary>
    private const int MaximumBodyLength = 64 * 1024;

    internal static async Task<int> RunAsync(LocalAgentOptions options, TextWriter output, TextWriter error,
        TimeSpan? idleTimeout = null, Action<string>? openBrowser = null, Action<IPEndPoint>? onBound = null,
        Func<Uri, CancellationToken, Task<string?>>? fetchWebAppBaseUrl = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(error);
        // Only an absolute http or https URL passes. Otherwise the command exits with 1 before any
        // socket is opened.
        if (!Uri.TryCreate(options.ControlPlaneBaseUrl, UriKind.Absolute, out var controlPlane)
            || controlPlane.Scheme is not ("http" or "https"))
        { error.WriteLine("LocalAgent__ControlPlaneBaseUrl must be configured before using configure."); return 1; }
        // Port 0 lets the OS choose a free port, and the listener binds only to the loopback
        // interface.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // onBound gives the caller the chosen port before any request is served.
        var endpoint = (IPEndPoint)listener.LocalEndpoint; onBound?.Invoke(endpoint);
        // 32 random bytes encode to 44 Base64 characters with one '=' pad. Base64Url drops the
        // pad, leaving a 43-character URL-safe token. Only the raw bytes are zeroed; the token
        // string remains in memory.
        var bytes = RandomNumberGenerator.GetBytes(32); var token = Base64Url(bytes);
        CryptographicOperations.ZeroMemory(bytes);
        var url = $"http://127.0.0.1:{endpoint.Port}/?token={Uri.EscapeDataString(token)}";
        output.WriteLine("Open this Local Agent configuration page:");
        output.WriteLine(url);
        output.Flush();
        // A failed browser launch is ignored, because the URL has already been printed for the
        // user to open by hand.
        try
        { (openBrowser ?? OpenBrowser)(url); }
        catch (Exception) { }
        using var timeout = new CancellationTokenSource(idleTimeout ?? IdleTimeout);
        var receivedRequest = false;
        var completedSubmission = false;
        try
        {
            while (!timeout.IsCancellationRequested)
            {
                TcpClient client;
                // When the deadline cancels a pending accept, the loop stops instead of throwing.
                try { client = await listener.AcceptTcpClientAsync(timeout.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested) { break; }
                receivedRequest = true;
                using (client)
                try
                {
                    // A true result means the key was saved. completedSubmission is passed in so
                    // that every later connection is refused.
                    if (await HandleRequestAsync(client, token, controlPlane, fetchWebAppBaseUrl ?? FetchWebAppBaseUrlAsync, error, completedSubmission, timeout.Token).ConfigureAwait(false))
                    { completedSubmission = true; timeout.CancelAfter(CompletionDrainTimeout); }
                }
                // A connection the browser resets is dropped and the next one served; one still open
                // when the timeout fires ends the loop like an idle accept.
                catch (IOException) { }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested) { break; }
            }
        }
        catch (SocketException ex)
        { error.WriteLine($"Could not serve the Local Agent configuration page ({ex.SocketErrorCode})."); return 1; }
        // The error message tells "never opened" apart from "opened but nothing saved".
        // receivedRequest counts any accepted connection, including refused ones.
        if (completedSubmission) return 0;
        error.WriteLine(receivedRequest
            ? "The Local Agent configuration page timed out before an API key was saved."
            : "The Local Agent configuration page timed out without being opened.");
        return 1;
    }

    private static void OpenBrowser(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private static async Task<bool> HandleRequestAsync(TcpClient client, string token, Uri controlPlane,
        Func<Uri, CancellationToken, Task<string?>> fetchWebAppBaseUrl, TextWriter error, bool completedSubmission, CancellationToken cancellationToken)
    {
        // The StreamReader buffers data ahead of what it returns. The body must therefore be read
        // through the reader, while responses go straight to the stream, which leaveOpen keeps
        // usable.
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII, false, leaveOpen: true);
        var requestLine = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        if (completedSubmission)
        { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        if (string.IsNullOrEmpty(requestLine) || requestLine.Length > MaximumRequestLineLength)
        { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        // Splits into at most three parts. For example, "POST /?token=t HTTP/1.1" gives method,
        // target and version; fewer than three parts gets 403.
        var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var contentLength = 0;
        // Headers are read up to the blank line, and only Content-Length is examined. header[15..]
        // skips the 15-character "Content-Length:" prefix. An unparsable or out-of-range value
        // gets 403.
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { Length: > 0 } header)
            if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)
                && (!int.TryParse(header[15..].Trim(), out contentLength) || contentLength is < 0 or > MaximumBodyLength))
            { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        // The token check applies to GET and POST alike. A request with a valid method but a wrong
        // or missing token gets the same 403 as any malformed request.
        if (parts.Length != 3 || !HasToken(parts[1], token))
        { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        if (string.Equals(parts[0], "GET", StringComparison.Ordinal))
        { await WriteHtmlAsync(stream, HttpStatusCode.OK, FormPage(token), cancellationToken).ConfigureAwait(false); return false; }
        // Methods other than GET and POST, and a POST without a body, are refused.
        if (!string.Equals(parts[0], "POST", StringComparison.Ordinal) || contentLength == 0)
        { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        // The ASCII decoder yields one char per byte, so the loop reads exactly Content-Length
        // bytes. A stream that ends early gets 403.
        var body = new char[contentLength]; var read = 0;
        while (read < body.Length)
        {
            var count = await reader.ReadAsync(body.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (count == 0) { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
            read += count;
        }
        var form = ParseForm(new string(body));
        // The form must carry agent, name and key. The agent value must be a key of
        // SecretCommand.EnvironmentVariableByAgent, which the form's options claude-api and
        // openai-api are meant to match. If TrySave fails, the reply is 403.
        if (!form.TryGetValue("agent", out var agent)
            || !SecretCommand.EnvironmentVariableByAgent.TryGetValue(agent, out var environment)
            || !form.TryGetValue("name", out var name) || !form.TryGetValue("key", out var key)
            || !SecretCommand.TrySave(name, environment, key, error))
        { await WriteForbiddenAsync(stream, cancellationToken).ConfigureAwait(false); return false; }
        // Once the form is accepted and persisted, an unreachable Control Plane or an
        // unexpected configuration payload simply leaves the handback link off the
        // confirmation page. The submitted secret is never echoed.
        string? webAppBaseUrl;
        // Only HTTP, JSON and cancellation failures are turned into "no handback link". The key is
        // already saved at this point, so the confirmation is still sent.
        try { webAppBaseUrl = await fetchWebAppBaseUrl(controlPlane, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException) { webAppBaseUrl = null; }
        Uri? handback = null;
        // UriBuilder keeps the scheme, host and port but replaces the path and query. A base with
        // path /portal becomes /onboarding?localAgentConfigured=1.
        if (webAppBaseUrl is not null && Uri.TryCreate(webAppBaseUrl, UriKind.Absolute, out var webApp) && webApp.Scheme is "http" or "https")
            handback = new UriBuilder(webApp) { Path = "/onboarding", Query = "localAgentConfigured=1" }.Uri;
        await WriteHtmlAsync(stream, HttpStatusCode.OK, ConfirmationPage(handback), cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Fetches the Web app base URL from the Control Plane configuration endpoint,
    /// bounded by <see cref="WebAppConfigFetchTimeout"/>.
    /// </summary>
    private static async Task<string?> FetchWebAppBaseUrlAsync(Uri controlPlane, CancellationToken cancellationToken)
    {
        // The relative "config" resolves against BaseAddress using standard Uri rules. A base path
        // "/api" gives "/config", while "/api/" gives "/api/config".
        using var client = new HttpClient { BaseAddress = controlPlane, Timeout = WebAppConfigFetchTimeout };
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The fetch gives up after the timeout even if the outer token is still live, and it also
        // stops when the outer token is cancelled.
        linked.CancelAfter(WebAppConfigFetchTimeout);
        var response = await client.GetFromJsonAsync<WebAppConfigResponse>("config", linked.Token).ConfigureAwait(false);
        return response?.WebAppBaseUrl;
    }

    private static bool HasToken(string target, string expected)
    {
        // The loopback origin is prefixed so that the request target parses as an absolute URI.
        // Only the path "/" is accepted, so "/x?token=…" fails.
        if (!Uri.TryCreate("http://127.0.0.1" + target, UriKind.Absolute, out var uri) || uri.AbsolutePath != "/") return false;
        var query = ParseForm(uri.Query.TrimStart('?'));
        var actual = query.GetValueOrDefault("token");
        // FixedTimeEquals compares every byte instead of stopping at the first difference. A token
        // value of a different length never matches.
        return actual is not null && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(actual), Encoding.UTF8.GetBytes(expected));
    }

    private static Dictionary<string, string> ParseForm(string input)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Pairs without '=' are skipped and empty values are kept. For a repeated key, the last
        // value wins. '+' becomes a space before percent-decoding, as in form encoding.
        foreach (var pair in input.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            if (index >= 0)
                try
                {
                    result[Uri.UnescapeDataString(pair[..index].Replace('+', ' '))] = Uri.UnescapeDataString(pair[(index + 1)..].Replace('+', ' '));
                }
                catch (UriFormatException)
                {
                    // If decoding throws, the whole input yields an empty dictionary. Callers then
                    // find the token or fields missing and answer 403.
                    return new Dictionary<string, string>(StringComparer.Ordinal);
                }
        }
        return result;
    }

    private static async Task WriteForbiddenAsync(Stream stream, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes("Forbidden");
        // Content-Length counts the UTF-8 bytes of the body. "Connection: close" matches the
        // one-request-per-connection loop.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
    }

    private static async Task WriteHtmlAsync(Stream stream, HttpStatusCode status, string html, CancellationToken cancellationToken)
    {
        var body = Encoding.UTF8.GetBytes(html);
        // The status line uses the enum name, for example "200 OK". The CSP allows only inline
        // style and script, and allows the form to post only to this origin.
        await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {(int)status} {status}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Security-Policy: default-src 'none'; style-src 'unsafe-inline'; script-src 'unsafe-inline'; form-action 'self'; base-uri 'none'\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
    }

    private static string FormPage(string token)
    {
        // The action carries the same token, so the POST passes HasToken. It is HTML-encoded
        // because it is placed inside an attribute.
        var action = HtmlEncoder.Default.Encode("/?token=" + Uri.EscapeDataString(token));
        return "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>Configure Local Agent</title>"
            + "<style>body{font-family:system-ui,sans-serif;max-width:32rem;margin:3rem auto;padding:0 1rem}label{display:block;margin-top:1rem;font-weight:600}input,select,button{box-sizing:border-box;width:100%;padding:.6rem;margin-top:.3rem}button{margin-top:1.5rem}</style>"
            + "<main><h1>Configure API key</h1><p>This page is available only while this command is running.</p>"
            + "<form method=\"post\" action=\"" + action + "\"><label for=\"agent\">Agent</label><select id=\"agent\" name=\"agent\"><option value=\"claude-api\">Claude API</option><option value=\"openai-api\">OpenAI API</option></select>"
            + "<label for=\"name\">Credential reference</label><input id=\"name\" name=\"name\" required autocomplete=\"off\"><p>The name you will use as the credential reference when creating the API-mode resource.</p>"
            + "<label for=\"key\">API key</label><input id=\"key\" name=\"key\" type=\"password\" required autocomplete=\"off\"><button type=\"submit\">Save API key</button></form></main></html>";
    }

    private static string ConfirmationPage(Uri? handback)
    {
        if (handback is null)
            return "<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>API key configured</title><body><p>API key configured. You can close this tab and return to the Web app.</p></body></html>";
        // The URL is JSON-serialized for the script string literal and HTML-encoded for the meta
        // refresh attribute. Either one redirects, and the meta refresh works without script.
        var target = JsonSerializer.Serialize(handback.ToString());
        return $"<!doctype html><html lang=\"en\"><meta charset=\"utf-8\"><title>API key configured</title><meta http-equiv=\"refresh\" content=\"0;url={HtmlEncoder.Default.Encode(handback.ToString())}\"><body><p>API key configured. You can close this tab.</p><script>window.location.replace({target});</script></body></html>";
    }

    /// <summary>
    /// Converts standard Base64 to the URL-safe alphabet and removes the padding.
    /// </summary>
    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
