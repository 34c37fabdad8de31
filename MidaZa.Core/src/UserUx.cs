/*
 * Produces the English or French text and display flags for installer screens. ForError maps an
 * error code to a UxScreen, grouping related codes onto one shared screen and sending unknown,
 * null or empty codes to a generic retryable failure, while Success builds the completion screen.
 * The remaining helpers return single strings or the step labels. Every method calls IsEnglish
 * afresh, so the language follows the UI culture at the moment each screen or string is built.
 */
using System.Globalization;

namespace MidaZa.Core;

/// <summary>
/// Kind of screen; ForError returns AlreadyInProgress only for InstallAlreadyRunning and Failure
/// for every other code, and Success returns Success.
/// </summary>
public enum UxCategory
{
    Running,
    AlreadyInProgress,
    Failure,
    Success
}

/// <summary>
/// Centralised bilingual UI copy for the installer and tray flows.
/// Business logic must use these screens instead of technical details.
/// </summary>
public static class UserUx
{
    /// <summary>
    /// Compares only the two-letter language: en-US and en-GB both yield "en" and return true,
    /// while fr-FR or de-DE return false, so any non-English UI, German included, gets the French
    /// text.
    /// </summary>
    public static bool IsEnglish()
    {
        // Any exception reading the culture is swallowed and treated as non-English, so callers
        // never see a failure here and fall back to French.
        try
        {
            return string.Equals(
                CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                "en",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the language once and uses it for every string on the returned screen, so one screen
    /// never mixes languages.
    /// </summary>
    public static UxScreen ForError(string errorCode)
    {
        var en = IsEnglish();
        // Null and empty codes both reach the default branch, which then stores null rather than
        // an empty string as the screen's error code.
        switch (errorCode ?? "")
        {
            // The only case with the AlreadyInProgress category; it offers no retry because the
            // text asks the user to wait for the running installation instead.
            case ErrorCodes.InstallAlreadyRunning:
                return new UxScreen(
                    UxCategory.AlreadyInProgress,
                    en ? "Installation already in progress" : "Installation déjà en cours",
                    en
                        ? "BrasaRix is already being installed on this PC.\n\nWait a few moments for the current installation to finish.\n\nIf no other BrasaRix window is open, wait one minute then try again."
                        : "BrasaRix est déjà en cours d'installation sur votre PC.\n\nPatientez quelques instants jusqu'à la fin de l'installation en cours.\n\nSi aucune autre fenêtre BrasaRix n'est ouverte, attendez une minute puis réessayez.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: false,
                    closeLabel: en ? "Close" : "Fermer",
                    errorCode: errorCode);

            // An invalid token gets a non-retryable screen asking for a fresh download, whereas a
            // missing token is grouped below with the pairing failures and can be retried.
            case ErrorCodes.TokenInvalid:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "This installer file is not valid" : "Ce fichier d'installation n'est pas valide",
                    en
                        ? "BrasaRix could not find the information needed to connect this PC to your account.\n\nReturn to your BrasaRix space and download the installer again from the install page."
                        : "BrasaRix ne retrouve pas les informations nécessaires pour connecter ce PC à votre compte.\n\nRetournez sur votre espace BrasaRix et téléchargez à nouveau l'installateur depuis la page d'installation.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: false,
                    closeLabel: en ? "Close" : "Fermer",
                    errorCode: errorCode);

            // Five codes share this one retryable screen; the original code is still stored on it,
            // so the exact cause remains available even though the user sees identical text.
            case ErrorCodes.TokenMissing:
            case ErrorCodes.PairingFailed:
            case ErrorCodes.PairingDenied:
            case ErrorCodes.PairingExpired:
            case ErrorCodes.HandoffTimeout:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "Could not link this PC" : "Impossible d'associer ce PC",
                    en
                        ? "BrasaRix could not link this PC to your account.\n\nOpen brasarix.example, sign in if needed, then try again.\n\nIf your browser did not open, use the install page in your BrasaRix space."
                        : "BrasaRix n'a pas pu associer ce PC à votre compte.\n\nOuvrez brasarix.example, connectez-vous si besoin, puis réessayez.\n\nSi le navigateur ne s'est pas ouvert, utilisez la page d'installation de votre espace BrasaRix.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: true,
                    closeLabel: en ? "Close" : "Fermer",
                    retryLabel: en ? "Retry" : "Réessayer",
                    errorCode: errorCode);

            // Network, integrity and server failures all show the same download screen, so a hash
            // mismatch is presented to the user as a connection problem with retry.
            case ErrorCodes.NetworkError:
            case ErrorCodes.HashMismatch:
            case ErrorCodes.DownloadFailed:
            case ErrorCodes.ServerUnavailable:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "Unable to download BrasaRix" : "Impossible de télécharger BrasaRix",
                    en
                        ? "BrasaRix could not download the required files.\n\nCheck your Internet connection then try again."
                        : "BrasaRix n'a pas pu télécharger les fichiers nécessaires.\n\nVérifiez votre connexion Internet puis réessayez.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: true,
                    closeLabel: en ? "Close" : "Fermer",
                    retryLabel: en ? "Retry" : "Réessayer",
                    errorCode: errorCode);

            // Only this screen and the two "not valid" screens name the specific fix, so they set
            // canRetry to false.
            case ErrorCodes.ElevationDenied:
                // Screens with canRetry false pass only closeLabel; retryLabel is supplied just on
                // the retryable screens.
                return new UxScreen(
                    UxCategory.Failure,
                    en
                        ? "Administrator permission required"
                        : "Autorisation administrateur requise",
                    en
                        ? "Restart the installation and accept the administrator prompt when Windows asks."
                        : "Relancez l'installation et acceptez la demande d'administrateur lorsque Windows l'affiche.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: false,
                    closeLabel: en ? "Close" : "Fermer",
                    errorCode: errorCode);

            // Reuses the invalid-token title, but the body says the installer does not match this
            // environment; both cases need a new download, not a retry.
            case ErrorCodes.HostDenied:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "This installer file is not valid" : "Ce fichier d'installation n'est pas valide",
                    en
                        ? "This installer cannot run for this BrasaRix environment.\n\nDownload the installer again from your BrasaRix space."
                        : "Cet installateur ne peut pas s'exécuter pour cet environnement BrasaRix.\n\nTéléchargez à nouveau l'installateur depuis votre espace BrasaRix.",
                    showSteps: false,
                    showProgress: false,
                    canRetry: false,
                    closeLabel: en ? "Close" : "Fermer",
                    errorCode: errorCode);

            // Shows the step list because installation itself succeeded, and uses a
            // connection-specific retry label instead of the plain one.
            case ErrorCodes.ServiceNotRunning:
                return new UxScreen(
                    UxCategory.Failure,
                    en
                        ? "BrasaRix is installed, but the connection is not finished"
                        : "BrasaRix est installé, mais la connexion n'est pas terminée",
                    en
                        ? "BrasaRix was installed on this PC, but we have not connected it to your account yet.\n\nCheck your Internet connection then try again."
                        : "BrasaRix a bien été installé sur votre PC, mais nous n'avons pas encore réussi à le connecter à votre compte.\n\nVérifiez votre connexion Internet puis réessayez.",
                    showSteps: true,
                    showProgress: false,
                    canRetry: true,
                    closeLabel: en ? "Close" : "Fermer",
                    retryLabel: en ? "Retry connection" : "Réessayer la connexion",
                    errorCode: errorCode);

            // Like the default screen, this keeps the step list visible and allows retry, pointing
            // to support if the failure repeats.
            case ErrorCodes.InstallScriptFailed:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "Installation could not be completed" : "L'installation n'a pas pu être terminée",
                    en
                        ? "A problem occurred while installing BrasaRix.\n\nYou can try again. If it keeps happening, BrasaRix support can help."
                        : "Un problème est survenu pendant l'installation de BrasaRix.\n\nVous pouvez réessayer. Si le problème persiste, le support BrasaRix pourra vous aider.",
                    showSteps: true,
                    showProgress: false,
                    canRetry: true,
                    closeLabel: en ? "Close" : "Fermer",
                    retryLabel: en ? "Retry" : "Réessayer",
                    errorCode: errorCode);

            // Catches every code without a case, including DiskFull, which has no dedicated
            // screen, plus any unknown value; it suggests the PowerShell install as a fallback.
            default:
                return new UxScreen(
                    UxCategory.Failure,
                    en ? "Installation could not be completed" : "L'installation n'a pas pu être terminée",
                    en
                        ? "Something went wrong. Try again. If it continues, use PowerShell install from your BrasaRix space or contact support."
                        : "Un problème est survenu. Réessayez. Si cela continue, utilisez l'installation PowerShell depuis votre espace ou contactez le support.",
                    showSteps: true,
                    showProgress: false,
                    canRetry: true,
                    closeLabel: en ? "Close" : "Fermer",
                    retryLabel: en ? "Retry" : "Réessayer",
                    errorCode: string.IsNullOrEmpty(errorCode) ? null : errorCode);
        }
    }

    /// <summary>
    /// The Success screen has no error code. It is the only screen that sets showProgress to true and
    /// gives a primary action label.
    /// </summary>
    public static UxScreen Success()
    {
        // No errorCode argument is given, so the screen keeps the constructor's default for it;
        // the close button reads Done instead of Close.
        var en = IsEnglish();
        return new UxScreen(
            UxCategory.Success,
            en ? "BrasaRix is installed" : "BrasaRix est installé",
            en
                ? "Your PC is now connected to BrasaRix.\n\nThe first information may take a few moments to appear in your space."
                : "Votre PC est maintenant connecté à BrasaRix.\n\nLes premières informations peuvent prendre quelques instants avant d'apparaître dans votre espace.",
            showSteps: true,
            showProgress: true,
            canRetry: false,
            closeLabel: en ? "Done" : "Terminer",
            primaryActionLabel: en ? "Open BrasaRix" : "Ouvrir BrasaRix");
    }

    /// <summary>
    /// Running title; unlike ForError and Success it returns a bare string rather than a UxScreen.
    /// </summary>
    public static string InstallingTitle() => IsEnglish()
        ? "Installing BrasaRix"
        : "Installation de BrasaRix";

    /// <summary>
    /// The hint contains a line break, splitting the progress message from the wait notice.
    /// </summary>
    public static string InstallingHint() => IsEnglish()
        ? "Installation in progress…\nThis may take a few moments."
        : "Installation en cours…\nCela peut prendre quelques instants.";

    /// <summary>
    /// Label for the technical details section, in the current UI language.
    /// </summary>
    public static string DetailsLabel() => IsEnglish()
        ? "Technical details"
        : "Détails techniques";

    /// <summary>
    /// Both arrays hold five labels in the same order, so an index names the same step in either
    /// language; a fresh array is built on each call, so callers may change their copy without
    /// affecting later calls.
    /// </summary>
    public static string[] StepLabels() => IsEnglish()
        ? new[]
        {
            "Prepare",
            "Download",
            "Install",
            "Start service",
            "Connect your PC"
        }
        : new[]
        {
            "Préparation",
            "Téléchargement",
            "Installation",
            "Démarrage du service",
            "Connexion de votre PC"
        };
}
