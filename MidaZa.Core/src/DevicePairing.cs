/*
 * Pairs this device through a browser approval and returns the issued credential. RunAsync checks
 * the base URL against the host allowlist and registers a device request that carries only an S256
 * challenge and a random state. It then opens or reports the approval page and polls the request's
 * status until the request is approved, ends, times out or is cancelled. On approval,
 * ExchangeAsync posts the verifier held in memory, with the state, and reads the credential from
 * the reply. CreateHttp builds a client with the JSON headers and the timeout these calls use.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MidaZa.Core;

/// <summary>
/// PKCE browser pairing: verifier stays local, state bound to the device request.
/// </summary>
public static class DevicePairing
{
    public static async Task<PairingOutcome> RunAsync(
        HttpClient http,
        string baseUrl,
        Func<string, bool> openBrowser,
        Action<string>? report,
        Action<string, string>? log,
        int pollIntervalMs,
        int timeoutMinutes,
        CancellationToken cancellationToken)
    {
        // TryValidate clears its error code only on success, so this rejects any host not on the
        // allowlist and any URL that is neither HTTPS nor loopback HTTP; the code it returns
        // becomes the detail.
        if (!HostAllowlist.TryValidate(baseUrl, out _, out var denyHost) || denyHost.Length > 0)
        {
            return new PairingOutcome(false, null, ErrorCodes.HostDenied, denyHost);
        }

        log?.Invoke(LogEvents.PairingStarted, InstallContextSource.BrowserPairing);
        log?.Invoke(LogEvents.TokenSource, InstallContextSource.BrowserPairing);

        // The verifier stays in this method until the exchange, and the create request carries
        // only its S256 challenge; the same state goes with every status poll and with the
        // exchange.
        var codeVerifier = Pkce.CreateCodeVerifier();
        var codeChallenge = Pkce.ChallengeS256(codeVerifier);
        var state = Pkce.CreateState();
        var root = InstallUrls.NormalizeBaseUrl(baseUrl);
        var createUrl = root + "/install/device-requests";
        var createBody = JsonSerializer.Serialize(new
        {
            code_challenge = codeChallenge,
            code_challenge_method = "S256",
            state,
        });

        using var createReq = new HttpRequestMessage(HttpMethod.Post, createUrl)
        {
            Content = new StringContent(createBody, Encoding.UTF8, "application/json"),
        };
        using var createResp = await http.SendAsync(createReq, cancellationToken).ConfigureAwait(false);
        // 404 and 503 are reported as an unavailable endpoint. Other failures carry the numeric
        // status instead, for example "create=500".
        if (createResp.StatusCode == HttpStatusCode.NotFound
            || createResp.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            return new PairingOutcome(
                false,
                null,
                ErrorCodes.PairingFailed,
                "pairing_endpoint_unavailable");
        }

        if (!createResp.IsSuccessStatusCode)
        {
            return new PairingOutcome(
                false,
                null,
                ErrorCodes.PairingFailed,
                "create=" + ((int)createResp.StatusCode));
        }

        var createText = await createResp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // GetProperty throws when request_id is absent, so that case raises instead of returning
        // an outcome; a null or empty id returns missing_request_id.
        using var createDoc = JsonDocument.Parse(createText);
        var requestId = createDoc.RootElement.GetProperty("request_id").GetString();
        if (string.IsNullOrEmpty(requestId))
        {
            return new PairingOutcome(false, null, ErrorCodes.PairingFailed, "missing_request_id");
        }

        // A browser_url from the server is used only if it is on the same host as root with a path
        // under /link-device; otherwise the page URL is built here from the escaped request id and
        // state.
        var browserUrl = PairingBase.BrowserUrl(
            root,
            createDoc.RootElement.TryGetProperty("browser_url", out var burl)
                ? burl.GetString()
                : null);
        if (string.IsNullOrWhiteSpace(browserUrl))
        {
            browserUrl = root + "/link-device?request=" + Uri.EscapeDataString(requestId!)
                         + "&state=" + Uri.EscapeDataString(state);
        }

        try
        {
            // If the launcher returns false or throws, the fallback is logged and the URL goes to
            // report so the user can open it by hand; polling goes ahead either way.
            if (!openBrowser(browserUrl))
            {
                log?.Invoke(LogEvents.DeviceCodeFallback, "browser_launch_failed");
                report?.Invoke(browserUrl);
            }
        }
        catch (Exception ex)
        {
            log?.Invoke(LogEvents.DeviceCodeFallback, ex.GetType().Name);
            report?.Invoke(browserUrl);
        }

        // The deadline is wall-clock time from this point. Cancellation throws instead of
        // returning an outcome.
        var deadline = DateTime.UtcNow.AddMinutes(timeoutMinutes);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var statusUrl = root + "/install/device-requests/" + Uri.EscapeDataString(requestId!)
                            + "?state=" + Uri.EscapeDataString(state);
            using var statusResp = await http.GetAsync(statusUrl, cancellationToken).ConfigureAwait(false);
            if (statusResp.IsSuccessStatusCode)
            {
                var statusText = await statusResp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                using var statusDoc = JsonDocument.Parse(statusText);
                // A missing or null status reads as "". Any value not matched below, like a failed
                // status request, just leads to the wait message and the next poll.
                var status = statusDoc.RootElement.TryGetProperty("status", out var s)
                    ? s.GetString() ?? ""
                    : "";

                if (string.Equals(status, "approved", StringComparison.OrdinalIgnoreCase))
                {
                    log?.Invoke(LogEvents.PairingApproved, null);
                    // The exchange runs on the first approved status. An empty result ends pairing
                    // as exchange_empty and does not poll again.
                    var exchanged = await ExchangeAsync(
                        http, root, requestId!, codeVerifier, state, cancellationToken).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(exchanged))
                    {
                        log?.Invoke(LogEvents.PairingExchangeFailed, "empty");
                        return new PairingOutcome(false, null, ErrorCodes.PairingFailed, "exchange_empty");
                    }

                    log?.Invoke(LogEvents.PairingExchangeSucceeded, null);
                    return new PairingOutcome(true, exchanged, "", "");
                }

                if (string.Equals(status, "expired", StringComparison.OrdinalIgnoreCase))
                    return new PairingOutcome(false, null, ErrorCodes.PairingExpired, "expired");
                if (string.Equals(status, "denied", StringComparison.OrdinalIgnoreCase))
                    return new PairingOutcome(false, null, ErrorCodes.PairingDenied, "denied");
                // "exchanged" means the request was already redeemed, so this run fails instead of
                // waiting.
                if (string.Equals(status, "exchanged", StringComparison.OrdinalIgnoreCase))
                    return new PairingOutcome(false, null, ErrorCodes.PairingFailed, "already_exchanged");
            }

            // The wait message goes through the same report callback as the fallback URL, once per
            // poll.
            report?.Invoke(UserUx.IsEnglish()
                ? "Waiting for browser confirmation…"
                : "En attente de la confirmation dans le navigateur…");
            await Task.Delay(pollIntervalMs, cancellationToken).ConfigureAwait(false);
        }

        return new PairingOutcome(false, null, ErrorCodes.PairingExpired, "poll_timeout");
    }

    /// <summary>
    /// Returns null on a non-success status or when the reply has neither field. install_credential
    /// wins over token when both are present.
    /// </summary>
    private static async Task<string?> ExchangeAsync(
        HttpClient http,
        string root,
        string requestId,
        string codeVerifier,
        string state,
        CancellationToken cancellationToken)
    {
        var url = root + "/install/device-requests/" + Uri.EscapeDataString(requestId)
                  + "/exchange";
        var body = JsonSerializer.Serialize(new
        {
            code_verifier = codeVerifier,
            state,
        });
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        using var resp = await http.SendAsync(req, cancellationToken).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            return null;
        }

        var text = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(text);
        if (doc.RootElement.TryGetProperty("install_credential", out var cred))
        {
            return cred.GetString();
        }

        if (doc.RootElement.TryGetProperty("token", out var tok))
        {
            return tok.GetString();
        }

        return null;
    }

    /// <summary>
    /// The 30-second timeout bounds each request, including each status poll, not the whole
    /// pairing.
    /// </summary>
    public static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BrasaRix-Setup/1.0");
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }
}
