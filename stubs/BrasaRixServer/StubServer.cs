using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrasaRixServer;

/// <summary>
/// Stand-in for the BrasaRix web service, on 127.0.0.1; not the real service. Install: the
/// script's bootstrap-meta, the script and installer-started, for the tokens it was started with
/// and those it issued, 404 for any other. Pairing: device requests with a PKCE S256 challenge, a
/// /link-device page where the user approves or denies, and an exchange that checks the verifier
/// and the state and issues a new install token once. And /home/.
/// </summary>
public sealed class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly byte[] _script;
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, DeviceRequest> _requests = new();

    public StubServer(int port, byte[] script, IEnumerable<string> tokens)
    {
        BaseUrl = "http://127.0.0.1:" + port;
        _script = script;
        foreach (var token in tokens)
            _tokens[token] = false;
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    /// <summary>Tokens that have told the server their installer started.</summary>
    public IEnumerable<string> StartedTokens => _tokens.Where(t => t.Value).Select(t => t.Key);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        var post = request.HttpMethod == "POST";
        try
        {
            if (path == "/home")
                Reply(context, 200, "text/html", "<h1>BrasaRix</h1><p>Your PCs appear here.</p>");
            else if (path == "/link-device")
                LinkDevice(context, post ? Form(request) : request.QueryString);
            else if (parts.Length >= 2 && parts[0] == "install" && parts[1] == "device-requests")
                DeviceRequests(context, parts, post);
            else if (parts.Length >= 2 && parts[0] == "install")
                Install(context, parts, post);
            else
                Reply(context, 404, "text/plain", "not found");
        }
        catch (Exception ex)
        {
            Reply(context, 400, "text/plain", ex.GetType().Name);
        }
    }

    private void Install(HttpListenerContext context, string[] parts, bool post)
    {
        var token = parts[1];
        if (!_tokens.ContainsKey(token))
        {
            Reply(context, 404, "text/plain", "unknown token");
            return;
        }

        var step = parts.Length > 2 ? parts[2] : "";
        if (step == "" && !post)
        {
            Reply(context, 200, "text/plain", _script);
        }
        else if (step == "bootstrap-meta" && !post)
        {
            var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(_script)).Replace("-", "").ToLowerInvariant();
            Reply(context, 200, "application/json", JsonSerializer.Serialize(new { sha256, size = _script.Length }));
        }
        else if (step == "installer-started" && post)
        {
            _tokens[token] = true;
            Reply(context, 204, "text/plain", "");
        }
        else
        {
            Reply(context, 404, "text/plain", "not found");
        }
    }

    private void DeviceRequests(HttpListenerContext context, string[] parts, bool post)
    {
        if (parts.Length == 2 && post)
        {
            using var body = JsonDocument.Parse(Body(context.Request));
            if (body.RootElement.GetProperty("code_challenge_method").GetString() != "S256")
            {
                Reply(context, 400, "application/json", "{\"error\":\"S256 required\"}");
                return;
            }

            var state = body.RootElement.GetProperty("state").GetString()!;
            var id = Guid.NewGuid().ToString("N");
            _requests[id] = new DeviceRequest(body.RootElement.GetProperty("code_challenge").GetString()!, state);
            var browserUrl = BaseUrl + "/link-device?request=" + id + "&state=" + Uri.EscapeDataString(state);
            Console.WriteLine("device request, approve at: " + browserUrl);
            Reply(context, 201, "application/json", JsonSerializer.Serialize(new { request_id = id, browser_url = browserUrl }));
            return;
        }

        if (parts.Length < 3 || !_requests.TryGetValue(parts[2], out var pending))
        {
            Reply(context, 404, "application/json", "{\"error\":\"unknown request\"}");
            return;
        }

        if (parts.Length == 3 && !post)
        {
            if (context.Request.QueryString["state"] != pending.State)
                Reply(context, 403, "application/json", "{\"error\":\"state\"}");
            else
                Reply(context, 200, "application/json", JsonSerializer.Serialize(new { status = pending.Status }));
            return;
        }

        if (parts.Length == 4 && parts[3] == "exchange" && post)
        {
            using var body = JsonDocument.Parse(Body(context.Request));
            var verifier = body.RootElement.GetProperty("code_verifier").GetString() ?? "";
            var challenge = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.ASCII.GetBytes(verifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            lock (pending)
            {
                if (body.RootElement.GetProperty("state").GetString() != pending.State || challenge != pending.Challenge)
                {
                    Reply(context, 403, "application/json", "{\"error\":\"verifier or state\"}");
                    return;
                }

                if (pending.Status != "approved")
                {
                    Reply(context, 409, "application/json", "{\"error\":\"" + pending.Status + "\"}");
                    return;
                }

                pending.Status = "exchanged";
            }

            var token = Guid.NewGuid().ToString("N");
            _tokens[token] = false;
            Reply(context, 200, "application/json", JsonSerializer.Serialize(new { install_credential = token }));
            return;
        }

        Reply(context, 404, "application/json", "{\"error\":\"not found\"}");
    }

    /// <summary>The page the browser opens: approve or deny the request that it names.</summary>
    private void LinkDevice(HttpListenerContext context, System.Collections.Specialized.NameValueCollection values)
    {
        var id = values["request"] ?? "";
        var state = values["state"] ?? "";
        if (!_requests.TryGetValue(id, out var pending) || pending.State != state)
        {
            Reply(context, 404, "text/html", "<p>This link is not valid.</p>");
            return;
        }

        var decision = values["decision"];
        if (context.Request.HttpMethod == "POST" && (decision == "approve" || decision == "deny"))
        {
            lock (pending)
            {
                if (pending.Status == "pending")
                    pending.Status = decision == "approve" ? "approved" : "denied";
            }
        }

        var form = pending.Status != "pending" ? "" :
            "<form method=\"post\"><input type=\"hidden\" name=\"request\" value=\"" + WebUtility.HtmlEncode(id)
            + "\"><input type=\"hidden\" name=\"state\" value=\"" + WebUtility.HtmlEncode(state) + "\">"
            + "<button name=\"decision\" value=\"approve\">Link this PC</button> "
            + "<button name=\"decision\" value=\"deny\">Deny</button></form>";
        Reply(context, 200, "text/html", "<h1>Link a PC to BrasaRix</h1><p>Request: " + pending.Status + "</p>" + form);
    }

    private static string Body(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static System.Collections.Specialized.NameValueCollection Form(HttpListenerRequest request)
    {
        var form = new System.Collections.Specialized.NameValueCollection();
        foreach (var pair in Body(request).Split('&'))
        {
            var kv = pair.Split(new[] { '=' }, 2);
            if (kv.Length == 2)
                form[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv[1]);
        }

        return form;
    }

    private static void Reply(HttpListenerContext context, int status, string contentType, string text) =>
        Reply(context, status, contentType, Encoding.UTF8.GetBytes(text));

    private static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType + "; charset=utf-8";
        if (status != 204)
            context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    private sealed class DeviceRequest
    {
        public DeviceRequest(string challenge, string state)
        {
            Challenge = challenge;
            State = state;
        }

        public string Challenge { get; }
        public string State { get; }
        public string Status { get; set; } = "pending";
    }
}
