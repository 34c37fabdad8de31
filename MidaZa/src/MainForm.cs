/*
 * Builds the install status window in code and drives one install attempt at a time. StartInstall
 * resets the UI, resolves a token from the arguments or process path and checks the base URL
 * against the host allowlist. It then runs InstallRunner directly or, when the token is missing,
 * first obtains one from AssociationRunner. Both background tasks report through
 * Progress<InstallProgress>, which updates the bar, status text and step marks. They post their
 * outcome to the UI thread with BeginInvoke, usually ending in ApplyScreen, which clears _running,
 * sets the buttons and details link, and logs any technical code.
 */
using System.Drawing;
using System.Windows.Forms;
using MidaZa.Core;

namespace MidaZa;

/// <summary>Native screen (500×420, no designer): steps, progress, message, retry/close; Open BrasaRix on success.</summary>
internal sealed class MainForm : Form
{
    private readonly string[] _args;
    private readonly string? _processPath;
    private readonly string[] _stepNames;
    private readonly Label _brand;
    private readonly Label _title;
    private readonly Label[] _steps;
    private readonly Label _status;
    private readonly ProgressBar _bar;
    private readonly LinkLabel _detailsToggle;
    private readonly Label _code;
    private readonly Button _retry;
    private readonly Button _open;
    private readonly Button _close;
    /// <summary>
    /// When true, the Shown handler displays the install-already-running error instead of starting
    /// an install.
    /// </summary>
    private readonly bool _skipAutoStart;
    /// <summary>
    /// One source per attempt; closing the form cancels it unless the install phase has already
    /// been reported.
    /// </summary>
    private CancellationTokenSource? _cts;
    private string? _token;
    private string _baseUrl = InstallUrls.DefaultBaseUrl;
    /// <summary>
    /// Set by StartInstall and cleared by ApplyScreen or a cancelled task; it blocks a second
    /// concurrent start from Retry.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Set when a progress report with InstallPhase.Install arrives; from then on closing the
    /// window no longer cancels.
    /// </summary>
    private bool _ps1Started;
    private bool _detailsOpen;
    private string? _technicalCode;
    /// <summary>
    /// Highest percent shown in this attempt, so the bar never moves backwards.
    /// </summary>
    private int _maxPercent;

    /// <summary>Window that only shows the install-already-running screen.</summary>
    public static MainForm AlreadyRunning() => new(Array.Empty<string>(), null, skipAutoStart: true);

    public MainForm(string[] args, string? processPath, bool skipAutoStart = false)
    {
        _args = args;
        _processPath = processPath;
        _skipAutoStart = skipAutoStart;
        _stepNames = UserUx.StepLabels();
        Text = UserUx.InstallingTitle();
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        ShowIcon = true;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 420);
        Font = new Font("Segoe UI", 10f);
        var icon = LoadAppIcon();
        if (icon is not null)
            Icon = icon;

        _brand = new Label
        {
            AutoSize = false,
            Location = new Point(24, 16),
            Size = new Size(452, 28),
            Font = new Font("Segoe UI Semibold", 16f),
            Text = "BrasaRix"
        };

        _title = new Label
        {
            AutoSize = false,
            Location = new Point(24, 48),
            Size = new Size(452, 28),
            Font = new Font("Segoe UI Semibold", 11f),
            Text = UserUx.InstallingTitle()
        };

        // One label per step name, stacked 22 px apart from y=84; with five names the last row
        // starts at y=172 and ends at 194, above the bar at 202.
        _steps = new Label[_stepNames.Length];
        for (var i = 0; i < _stepNames.Length; i++)
        {
            // The initial marks are all pending because current and doneThrough of -1 match no
            // index.
            _steps[i] = new Label
            {
                AutoSize = false,
                Location = new Point(24, 84 + i * 22),
                Size = new Size(452, 22),
                Text = FormatStep(i, current: -1, doneThrough: -1)
            };
        }

        _bar = new ProgressBar
        {
            Location = new Point(24, 202),
            Size = new Size(452, 16),
            Minimum = 0,
            Maximum = 100
        };

        _status = new Label
        {
            AutoSize = false,
            Location = new Point(24, 228),
            Size = new Size(452, 72),
            Text = UserUx.InstallingHint()
        };

        _detailsToggle = new LinkLabel
        {
            AutoSize = true,
            Location = new Point(24, 304),
            Text = UserUx.DetailsLabel(),
            Visible = false,
            LinkColor = Color.FromArgb(55, 65, 81)
        };

        _code = new Label
        {
            AutoSize = false,
            Location = new Point(24, 324),
            Size = new Size(452, 22),
            ForeColor = Color.FromArgb(107, 114, 128),
            Font = new Font("Segoe UI", 8.5f),
            Text = "",
            Visible = false
        };

        // Retry and Open share one position; ApplyScreen decides which of them, if either, is
        // visible.
        _retry = new Button
        {
            Location = new Point(176, 368),
            Size = new Size(140, 32),
            Text = UserUx.IsEnglish() ? "Retry" : "Réessayer",
            Visible = false
        };

        _open = new Button
        {
            Location = new Point(176, 368),
            Size = new Size(140, 32),
            Text = UserUx.IsEnglish() ? "Open BrasaRix" : "Ouvrir BrasaRix",
            Visible = false
        };

        _close = new Button
        {
            Location = new Point(384, 368),
            Size = new Size(92, 32),
            Text = UserUx.IsEnglish() ? "Close" : "Fermer"
        };

        _retry.Click += (_, _) => StartInstall();
        _open.Click += (_, _) => OpenBrasaRix();
        _close.Click += (_, _) => Close();
        _detailsToggle.LinkClicked += (_, _) => ToggleDetails();

        Controls.Add(_brand);
        Controls.Add(_title);
        foreach (var step in _steps)
            Controls.Add(step);
        Controls.Add(_bar);
        Controls.Add(_status);
        Controls.Add(_detailsToggle);
        Controls.Add(_code);
        Controls.Add(_retry);
        Controls.Add(_open);
        Controls.Add(_close);

        // The install starts only once the window is on screen, so the first progress updates are
        // visible.
        Shown += (_, _) =>
        {
            if (_skipAutoStart)
            {
                ApplyScreen(UserUx.ForError(ErrorCodes.InstallAlreadyRunning));
                return;
            }

            StartInstall();
        };
        // Cancelling here reaches whichever background task holds the token; the task then only
        // clears _running.
        FormClosing += (_, _) =>
        {
            // Do not cancel once the install script has started.
            if (_running && _ps1Started)
                return;
            _cts?.Cancel();
        };
    }

    /// <summary>
    /// Starts a fresh attempt; the _running guard makes repeated Retry clicks while work is in
    /// progress do nothing.
    /// </summary>
    private void StartInstall()
    {
        if (_running)
            return;

        // Cancels any source left from an earlier attempt before it is replaced.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        _running = true;
        _ps1Started = false;
        // Must be reset before SetBarValue(5); otherwise the floor from a previous attempt would
        // keep the bar at its old value.
        _maxPercent = 0;
        _technicalCode = null;
        _detailsOpen = false;
        _detailsToggle.Visible = false;
        _code.Visible = false;
        _code.Text = "";
        _retry.Visible = false;
        _open.Visible = false;
        _close.Text = UserUx.IsEnglish() ? "Close" : "Fermer";
        _title.Text = UserUx.InstallingTitle();
        _status.Text = UserUx.InstallingHint();
        SetProgressVisible(true);
        SetStepsVisible(true);
        SetBarValue(5);
        SetSteps(current: 0, doneThrough: -1);

        // A missing token is not an error here: it switches to the association flow, which obtains
        // one. Any other token error shows its error screen.
        if (!TokenParser.TryResolveWithSource(_args, _processPath, out var token, out var source, out var tokenError))
        {
            if (tokenError == ErrorCodes.TokenMissing)
            {
                BootstrapperLog.WriteEvent(LogEvents.TokenSource, null, InstallContextSource.Missing);
                StartAssociationThenInstall();
                return;
            }

            ApplyScreen(UserUx.ForError(tokenError!), tokenError);
            return;
        }

        _token = token;
        BootstrapperLog.WriteEvent(LogEvents.TokenSource, null, source);

        var parsed = CliParser.Parse(_args);
        _baseUrl = parsed.BaseUrl;
        // A false result or a non-empty host error both count as a denied host.
        if (!HostAllowlist.TryValidate(_baseUrl, out _, out var hostError) || hostError.Length > 0)
        {
            ApplyScreen(UserUx.ForError(ErrorCodes.HostDenied), hostError);
            return;
        }

        RunInstallWithToken(token!);
    }

    private void StartAssociationThenInstall()
    {
        var parsed = CliParser.Parse(_args);
        _baseUrl = parsed.BaseUrl;
        if (!HostAllowlist.TryValidate(_baseUrl, out _, out var hostError) || hostError.Length > 0)
        {
            ApplyScreen(UserUx.ForError(ErrorCodes.HostDenied), hostError);
            return;
        }

        // Captures this attempt's source so the background task keeps its own token even if _cts
        // is replaced later.
        var cts = _cts!;
        var progress = new Progress<InstallProgress>(p =>
        {
            SetBarValue(p.Percent);
            if (!string.IsNullOrWhiteSpace(p.Message))
                _status.Text = p.Message;
            ApplyPhase(p.Phase);
        });
        var association = new AssociationRunner();
        var ct = cts.Token;

        // The work runs on the thread pool, so every UI change goes back through BeginInvoke.
        _ = Task.Run(async () =>
        {
            try
            {
                var token = await association
                    .ResolveInstallTokenAsync(_baseUrl, progress, ct)
                    .ConfigureAwait(true);
                BeginInvoke(new Action(() =>
                {
                    _token = token;
                    RunInstallWithToken(token);
                }));
            }
            catch (OperationCanceledException)
            {
                // Cancellation shows no error screen; it only allows a new start.
                BeginInvoke(new Action(() => { _running = false; }));
            }
            catch (BootstrapperException ex)
            {
                BeginInvoke(new Action(() => ApplyScreen(UserUx.ForError(ex.ErrorCode), ex.Message)));
            }
            catch (Exception ex)
            {
                // Unexpected failures are logged by exception type only and shown as a pairing
                // failure.
                BootstrapperLog.Write("association unexpected " + ex.GetType().Name, null);
                BeginInvoke(new Action(() =>
                    ApplyScreen(UserUx.ForError(ErrorCodes.PairingFailed), ex.GetType().Name)));
            }
        });
    }

    /// <summary>
    /// Runs the installer with a known token; the progress handler matches the association one but
    /// also records when the install phase begins.
    /// </summary>
    private void RunInstallWithToken(string token)
    {
        var progress = new Progress<InstallProgress>(p =>
        {
            SetBarValue(p.Percent);
            if (!string.IsNullOrWhiteSpace(p.Message))
                _status.Text = p.Message;
            ApplyPhase(p.Phase);
            if (p.Phase == InstallPhase.Install)
                _ps1Started = true;
        });

        var runner = new InstallRunner();
        var ct = _cts!.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await runner
                    .RunAsync(token, _baseUrl, progress, ct, false, false)
                    .ConfigureAwait(true);
                // Normal completion shows the success screen, which marks all steps done and fills
                // the bar.
                BeginInvoke(new Action(() => ApplyScreen(UserUx.Success())));
            }
            catch (OperationCanceledException)
            {
                BeginInvoke(new Action(() => { _running = false; }));
            }
            catch (BootstrapperException ex)
            {
                BeginInvoke(new Action(() => ApplyScreen(UserUx.ForError(ex.ErrorCode), ex.Message)));
            }
            catch (Exception ex)
            {
                // The log records only the exception type name, together with the token.
                BootstrapperLog.Write("unexpected " + ex.GetType().Name, token);
                BeginInvoke(new Action(() =>
                    ApplyScreen(UserUx.ForError(ErrorCodes.InstallScriptFailed), ex.GetType().Name)));
            }
        });
    }

    /// <summary>
    /// Final state for any outcome: it clears _running, so Retry can start again, and applies the
    /// screen's texts, visibility and buttons.
    /// </summary>
    private void ApplyScreen(UxScreen screen, string? logDetail = null)
    {
        _running = false;
        _title.Text = screen.Title;
        _status.Text = screen.Message;
        SetStepsVisible(screen.ShowSteps);
        SetProgressVisible(screen.ShowProgress);
        // Success forces the bar to 100 and marks every step done, whatever the last progress
        // report said.
        if (screen.Category == UxCategory.Success)
        {
            SetBarValue(100);
            ApplyPhase(InstallPhase.Success);
        }
        else if (screen.Category == UxCategory.AlreadyInProgress)
        {
            SetBarValue(0);
        }
        else if (!screen.ShowProgress)
        {
            SetBarValue(0);
        }

        // Retry appears only when the screen allows it and also supplies a label.
        _retry.Visible = screen.CanRetry && !string.IsNullOrEmpty(screen.RetryLabel);
        if (_retry.Visible)
            _retry.Text = screen.RetryLabel!;
        _open.Visible = !string.IsNullOrEmpty(screen.OpenLabel);
        if (_open.Visible)
            _open.Text = screen.OpenLabel!;
        _close.Text = screen.CloseLabel;
        _technicalCode = screen.TechnicalCode;
        _detailsOpen = false;
        // The details link is offered only when a technical code exists, and it is collapsed again
        // on every new screen.
        _detailsToggle.Visible = !string.IsNullOrEmpty(_technicalCode);
        _code.Visible = false;
        _code.Text = "";
        if (!string.IsNullOrEmpty(screen.TechnicalCode))
        {
            // For example, a technical code T with logDetail "IOException" is logged as "T
            // IOException"; without a detail only T is logged.
            var detail = string.IsNullOrEmpty(logDetail)
                ? screen.TechnicalCode
                : screen.TechnicalCode + " " + logDetail;
            BootstrapperLog.WriteEvent(LogEvents.InstallerFailed, _token, detail);
        }
    }

    /// <summary>
    /// Shows or hides the technical code below the details link; it does nothing when the current
    /// screen has no code.
    /// </summary>
    private void ToggleDetails()
    {
        if (string.IsNullOrEmpty(_technicalCode))
            return;
        _detailsOpen = !_detailsOpen;
        _code.Visible = _detailsOpen;
        _code.Text = _detailsOpen ? "Code : " + _technicalCode : "";
    }

    private void SetStepsVisible(bool visible)
    {
        foreach (var step in _steps)
            step.Visible = visible;
    }

    private void SetProgressVisible(bool visible)
    {
        _bar.Visible = visible;
    }

    /// <summary>
    /// Clamps to 0–100 and never goes below _maxPercent. With _maxPercent 40, a report of 30 still
    /// shows 40, and 150 shows 100 and raises the floor to 100.
    /// </summary>
    private void SetBarValue(int percent)
    {
        var clamped = Math.Clamp(percent, 0, 100);
        if (clamped < _maxPercent)
            clamped = _maxPercent;
        _maxPercent = clamped;
        _bar.Value = clamped;
    }

    /// <summary>
    /// Maps each phase to a current step index, with all earlier steps done; phases not listed
    /// leave the marks unchanged.
    /// </summary>
    private void ApplyPhase(InstallPhase phase)
    {
        switch (phase)
        {
            case InstallPhase.Prepare:
                SetSteps(current: 0, doneThrough: -1);
                break;
            case InstallPhase.Download:
                SetSteps(current: 1, doneThrough: 0);
                break;
            case InstallPhase.Install:
                SetSteps(current: 2, doneThrough: 1);
                break;
            case InstallPhase.Service:
                SetSteps(current: 3, doneThrough: 2);
                break;
            case InstallPhase.Success:
                SetSteps(current: -1, doneThrough: _stepNames.Length - 1);
                break;
        }
    }

    private void SetSteps(int current, int doneThrough)
    {
        for (var i = 0; i < _steps.Length; i++)
        {
            _steps[i].Text = FormatStep(i, current, doneThrough);
        }
    }

    private string FormatStep(int index, int current, int doneThrough)
    {
        // The done check comes first, so an index that is both done and current shows ✓. With
        // current 2 and doneThrough 1, steps 0–1 show ✓, step 2 shows ●, and the rest show ○.
        var mark = index <= doneThrough ? "✓" : index == current ? "●" : "○";
        return $"{mark}  {_stepNames[index]}";
    }

    private void OpenBrasaRix()
    {
        // A trailing slash on the base URL is trimmed so that exactly one slash comes before
        // "home/".
        var url = _baseUrl.TrimEnd('/') + "/home/";
        try
        {
            // Shell execution hands the URL to the system's default handler; a failure is only
            // logged and the window stays as it is.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            BootstrapperLog.Write("open_home failed " + ex.GetType().Name, _token);
        }
    }

    /// <summary>
    /// Title/taskbar icon: embedded icon resource with a runtime fallback to the host icon.
    /// </summary>
    private static Icon? LoadAppIcon()
    {
        using var stream = typeof(MainForm).Assembly
            .GetManifestResourceStream("MidaZa.brasarix.ico");
        if (stream is not null)
            return new Icon(stream);
        // Fallback for a build without the embedded resource.
        var path = Environment.ProcessPath;
        // The icon associated with the running executable is used, or no icon when the process
        // path is unknown.
        return string.IsNullOrEmpty(path) ? null : Icon.ExtractAssociatedIcon(path);
    }
}
