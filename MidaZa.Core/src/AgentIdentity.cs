using System;
using System.IO;

namespace MidaZa.Core;

/// <summary>
/// Détection d'une identité agent déjà portée par la machine locale, pour ne pas se
/// tromper de jeton sur un poste où l'agent est déjà installé.
///
/// Les fichiers sont cherchés sous la racine d'installation dans un ordre fixe :
/// <c>data/.agent_token</c> puis <c>.agent_token</c> puis <c>data/.agent_id</c> puis
/// <c>.agent_id</c>. Le premier non vide suffit.
/// </summary>
public static class AgentIdentity
{
    /// <summary>Fichiers d'identité, dans l'ordre de recherche.</summary>
    private static readonly string[] RelativeFiles =
    {
        Path.Combine("data", ".agent_token"),
        ".agent_token",
        Path.Combine("data", ".agent_id"),
        ".agent_id"
    };

    /// <summary>
    /// Vrai si l'un des fichiers d'identité existe et porte un contenu non vide.
    /// Un fichier présent mais illisible compte comme présent.
    /// </summary>
    public static bool Present(string installDirectory)
    {
        // A blank root returns false before any path is combined, so nothing is ever looked up
        // relative to the working directory.
        if (string.IsNullOrWhiteSpace(installDirectory)) return false;

        foreach (var relative in RelativeFiles)
        {
            // Stops at the first hit, so the order decides which file is touched first and later
            // files are never opened.
            if (NonEmpty(Path.Combine(installDirectory, relative))) return true;
        }
        return false;
    }

    /// <summary>
    /// Une erreur de lecture compte comme un contenu présent : signaler le poste déjà installé
    /// sur un faux doute est moins fautif que renvoyer l'utilisateur à un re-pair.
    /// </summary>
    private static bool NonEmpty(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            // A zero-length file counts as absent, so an emptied token file does not mark the
            // machine as already installed.
            return new FileInfo(path).Length > 0;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }
}
