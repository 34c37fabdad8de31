/*
 * Writes a pairing token into the agent's JSON context file and reads the token and site back from
 * it. A token counts as real only if it is not a known placeholder and passes TokenParser.IsValid.
 * TryApply writes only under a named mutex shared between processes, and never replaces a real
 * token already present. Readers look at install_token before token, and base_url before site_url.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace MidaZa.Core;

/// <summary>
/// Attache le jeton de pairing a l'agent en l'ecrivant dans son fichier de contexte. Un vrai jeton
/// deja present dans le contexte n'est jamais remplace.
/// Le verrou protege les ecritures concurrentes.
/// </summary>
public static class BootstrapContextToken
{
    /// <summary>
    /// The Global namespace is shared across sessions; OpenMutex falls back to the session-local
    /// name when this one is refused, and then writers are serialised only within one session.
    /// </summary>
    public const string MutexName = "Global\\BrasaRixTokenWrite";

    /// <summary>
    /// Matching ignores case, so "pending" is a placeholder too; the empty entry makes a blank
    /// value never real.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "", "PENDING", "pending-placeholder", DeferPairing.OfflineDeferred
    };

    public static bool IsRealToken(string? token)
    {
        // Trimming first means " PENDING " is also treated as a placeholder.
        var value = (token ?? "").Trim();
        if (Placeholders.Contains(value)) return false;
        return TokenParser.IsValid(value);
    }

    /// <summary>Vrai si le contexte porte deja un vrai jeton.</summary>
    public static bool IsBound(string? contextPath)
    {
        return IsRealToken(ReadToken(contextPath));
    }

    /// <summary>
    /// Base enregistree dans le contexte (<c>base_url</c>, sinon <c>site_url</c>), ou <c>null</c>
    /// si elle est absente ou si le contexte est illisible.
    /// </summary>
    public static string? ReadSite(string? contextPath)
    {
        if (string.IsNullOrWhiteSpace(contextPath) || !File.Exists(contextPath)) return null;
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(contextPath)) as JsonObject;
            if (node is null) return null;
            // A non-string value makes GetValue throw, which the catch turns into null, the same
            // as a missing or blank site.
            var site = (node["base_url"]?.GetValue<string>() ?? node["site_url"]?.GetValue<string>() ?? "").Trim();
            return site.Length == 0 ? null : site;
        }
        catch (Exception) { return null; }
    }

    public static string? ReadToken(string? contextPath)
    {
        if (string.IsNullOrWhiteSpace(contextPath) || !File.Exists(contextPath)) return null;
        try
        {
            var node = JsonNode.Parse(File.ReadAllText(contextPath)) as JsonObject;
            if (node is null) return null;
            // Unlike ReadSite, a readable file with no token key yields "" rather than null.
            return (node["install_token"]?.GetValue<string>() ?? node["token"]?.GetValue<string>() ?? "").Trim();
        }
        catch (Exception) { return null; }
    }

    public static bool TryApply(string? contextPath, string? baseUrl, string? token)
    {
        // The token is checked before the mutex is taken, so a placeholder never causes a wait.
        if (string.IsNullOrWhiteSpace(contextPath) || !IsRealToken(token)) return false;
        var incoming = token!.Trim();

        using (var mutex = OpenMutex())
        {
            // On timeout the method returns before the try block, so the finally never releases a
            // mutex this call does not own.
            if (!mutex.Wait(TimeSpan.FromSeconds(5))) return false;
            try
            {
                JsonObject target;
                if (File.Exists(contextPath))
                {
                    try
                    {
                        target = (JsonNode.Parse(File.ReadAllText(contextPath)) as JsonObject)!;
                        // An existing file that is not a JSON object or does not parse is left as
                        // it is and the call fails.
                        if (target is null) return false;
                    }
                    catch (Exception) { return false; }
                }
                else
                {
                    target = new JsonObject();
                }

                var current = (target["install_token"]?.GetValue<string>() ?? target["token"]?.GetValue<string>() ?? "").Trim();
                // Applying the same token again returns true; a different real token returns false
                // and nothing is written.
                if (IsRealToken(current)) return string.Equals(current, incoming, StringComparison.Ordinal);

                // Trailing slashes are removed, so "site/" becomes "site"; an empty base leaves
                // any stored URLs unchanged.
                var site = (baseUrl ?? "").Trim().TrimEnd('/');
                if (!string.IsNullOrEmpty(site))
                {
                    target["base_url"] = site;
                    target["site_url"] = site;
                }
                target["install_token"] = incoming;
                target["bootstrap"] = true;
                // An existing agent_seed is kept; only a missing one gets the bootstrap value.
                if (target["agent_seed"] is null) target["agent_seed"] = "bootstrap";

                var directory = Path.GetDirectoryName(contextPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // The JSON is written to a side file and then swapped in, so a failed write leaves
                // the current context intact.
                var tmp = contextPath + ".new";
                File.WriteAllText(tmp, target.ToJsonString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                if (File.Exists(contextPath)) File.Replace(tmp, contextPath, null);
                else File.Move(tmp, contextPath);
                return true;
            }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { return false; }
            finally { try { mutex.Release(); } catch (ApplicationException) { } }
        }
    }

    private static MutexLease OpenMutex()
    {
        try { return new MutexLease(new Mutex(false, MutexName)); }
        catch (UnauthorizedAccessException) { return new MutexLease(new Mutex(false, "Local\\BrasaRixTokenWrite")); }
    }

    /// <summary>
    /// Pairs the wait and release calls with disposal of the mutex handle for TryApply's using
    /// block.
    /// </summary>
    private sealed class MutexLease : IDisposable
    {
        private readonly Mutex _mutex;
        public MutexLease(Mutex mutex) => _mutex = mutex;
        public bool Wait(TimeSpan timeout) => _mutex.WaitOne(timeout);
        public void Release() => _mutex.ReleaseMutex();
        public void Dispose() => _mutex.Dispose();
    }
}
