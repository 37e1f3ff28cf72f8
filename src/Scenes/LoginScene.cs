/*
 * Runs the login screen. On entry it shows the screen, then either skips the update check when
 * updates are disabled, reuses a cached check result, or runs a check on a worker thread; only
 * after that may a saved session resume. Login, signup and update downloads each do their network
 * work in Task.Run and post UI changes back through Ctx.RunOnMainThread. The _active flag, cleared
 * in Exit, makes those posted callbacks do nothing once the scene has been left. _updateRequired
 * keeps the screen busy while a required update is pending, and _downloading blocks a second
 * download.
 */
namespace GClient.Scenes;

using GClient.Networking;
using GClient.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Game scene for the Login state: the title screen and the one-shot update check share
/// the scene, so the title only appears once the check has finished.
/// </summary>
public sealed class LoginScene : Scene
{
    private readonly string _initialStatus;
    private LoginScreen _screen = null!;
    private bool _active;
    private bool _updateRequired;
    private bool _downloading;

    public LoginScene(SceneContext ctx, string initialStatus = "")
        : base(ctx)
    {
        _initialStatus = initialStatus;
    }

    public override void Enter()
    {
        _screen = new LoginScreen();
        _screen.LoginSubmitted += OnLoginSubmitted;
        _screen.SignupSubmitted += OnSignupSubmitted;
        _screen.UpdateRequested += OnUpdateRequested;
        _screen.SetRememberMe(Ctx.Settings.RememberMe);
        _screen.Show(Ctx.Settings.Email, _initialStatus);
        _active = true;

        // With updates disabled no check is made, so the saved session may resume straight away.
        if (!Ctx.Updates.Enabled)
        {
            MaybeResume();
            return;
        }

        // A result from an earlier check is reused; otherwise check now, with the
        // screen kept busy meanwhile.
        UpdateCheckResult? pending = Ctx.Updates.LastResult;
        if (pending is not null)
        {
            ApplyCheck(pending);
            return;
        }

        _screen.SetBusy(true, "Checking for updates…");
        _ = Task.Run(async () =>
        {
            UpdateCheckResult result = await Ctx.Updates.CheckAsync();
            Ctx.RunOnMainThread(() =>
            {
                // Exit may have run while the check was in flight; a false _active drops the
                // result instead of touching a hidden screen.
                if (!_active)
                {
                    return;
                }

                _screen.SetBusy(false);
                // The busy call above replaced the status text, so the status the scene was
                // entered with is put back.
                _screen.SetStatus(_initialStatus);
                ApplyCheck(result);
            });
        });
    }

    /// <summary>Reflects a check result in the UI, then lets a resumed session through unless an update is required.</summary>
    private void ApplyCheck(UpdateCheckResult result)
    {
        if (result.Required)
        {
            _updateRequired = true;
            // Busy stays on and MaybeResume is skipped, so a saved session is not resumed while a
            // required update is outstanding.
            _screen.SetBusy(true, _initialStatus);
            _screen.SetUpdate(
                $"Version {result.Manifest!.Version} is required to play.",
                showDownload: true, enableDownload: true, downloadLabel: "Update now");
            return;
        }
        else if (result.Available)
        {
            _screen.SetUpdate(
                $"Version {result.Manifest!.Version} is available.",
                showDownload: true, enableDownload: true, downloadLabel: "Update now");
        }

        // An optional update still lets the session resume.
        MaybeResume();
    }

    /// <summary>
    /// Resumes a saved session on this window, unless the connection was dropped
    /// (<c>_initialStatus</c> set).
    /// </summary>
    private void MaybeResume()
    {
        // Token is asserted non-null below, so HasUsableSession is relied on to mean a token is
        // stored.
        if (_initialStatus.Length == 0 && Ctx.Settings.HasUsableSession)
        {
            _screen.SetBusy(true, "Resuming session…");
            Ctx.RunOnMainThread(() => Ctx.Session.Begin(
                Ctx.Settings.Email,
                Ctx.Settings.AccountName,
                Ctx.Settings.Token!,
                Ctx.Settings.TokenExpiresAt,
                true));
        }
    }

    private void OnUpdateRequested()
    {
        UpdateManifest? manifest = Ctx.Updates.LastResult?.Manifest;
        // Without a manifest from the last check there is nothing to fetch, and a second request
        // during a download is ignored.
        if (manifest is null || _downloading)
        {
            return;
        }

        _downloading = true;
        _screen.SetBusy(true);
        _screen.SetUpdate(
            $"Downloading version {manifest.Version}…",
            showDownload: true, enableDownload: false, downloadLabel: "Update now");

        // Captured by the progress callback so only whole-percent changes post to the main thread,
        // e.g. fractions 0.421 then 0.428 both give 42 and post once.
        int lastPercent = -1;
        _ = Task.Run(async () =>
        {
            (string? Staged, string? Error) outcome = await Ctx.Updates.DownloadAsync(
                manifest,
                fraction =>
                {
                    int percent = (int)(fraction * 100);
                    if (percent == lastPercent)
                    {
                        return;
                    }

                    lastPercent = percent;
                    Ctx.RunOnMainThread(() =>
                    {
                        // Progress posts can land after the download finished or the scene exited;
                        // those are dropped.
                        if (_active && _downloading)
                        {
                            _screen.SetUpdate(
                                $"Downloading version {manifest.Version}… {percent}%",
                                showDownload: true, enableDownload: false, downloadLabel: "Update now");
                        }
                    });
                });

            Ctx.RunOnMainThread(() =>
            {
                (string? staged, string? error) = outcome;
                if (!_active)
                {
                    return;
                }

                // StartSwap can overwrite error with its own failure text, which the retry message
                // below then shows.
                if (staged is not null && Ctx.Updates.StartSwap(staged, out error))
                {
                    _screen.SetUpdate(
                        "Installing update — GClient will restart…",
                        showDownload: false, enableDownload: true, downloadLabel: "Update now");
                    // The game exits so the staged update can be swapped in and restarted.
                    Ctx.Game.Exit();
                    return;
                }

                _downloading = false;
                _screen.SetUpdate(
                    error!,
                    showDownload: true, enableDownload: true, downloadLabel: "Retry update");
                // After a failure a required update keeps the screen busy, while an optional one
                // gives control back to the user.
                if (!_updateRequired)
                {
                    _screen.SetBusy(false);
                }
            });
        });
    }

    public override void Exit()
    {
        // Cleared first so callbacks still queued from worker tasks return without touching the
        // screen.
        _active = false;
        _screen.Hide();
    }

    public override void Update(GameTime gameTime)
    {
        // The screen is driven by widget events.
    }

    public override void Draw(SpriteBatch spriteBatch)
    {
        // Gum owns rendering.
    }

    private void OnLoginSubmitted(string email, string password, bool remember)
    {
        Console.WriteLine($"[auth] Logging in {email}…");
        _screen.SetBusy(true, "Logging in…");
        _ = Task.Run(async () =>
        {
            AuthLoginResult result = await Ctx.Auth.LoginAsync(email, password);
            Ctx.RunOnMainThread(() =>
            {
                // On failure the error replaces the busy status and the form becomes usable again.
                if (!result.Success)
                {
                    Console.WriteLine($"[auth] Login failed: {result.Error}");
                    _screen.SetBusy(false);
                    _screen.SetStatus(result.Error);
                    return;
                }

                // The session receives the account, token and expiry from the response plus the
                // remember-me choice.
                Ctx.Session.Begin(email, result.AccountName!, result.Token!, result.ExpiresAt, remember);
            });
        });
    }

    private void OnSignupSubmitted(string email, string accountName, string password, bool remember)
    {
        Console.WriteLine($"[auth] Creating account '{accountName}' ({email})…");
        _screen.SetBusy(true, "Creating account…");
        _ = Task.Run(async () =>
        {
            AuthSignupResult signup = await Ctx.Auth.SignupAsync(email, accountName, password);
            // A failed signup posts its error and skips the login attempt.
            if (!signup.Success)
            {
                Ctx.RunOnMainThread(() =>
                {
                    Console.WriteLine($"[auth] Signup failed: {signup.Error}");
                    _screen.SetBusy(false);
                    _screen.SetStatus(signup.Error);
                });
                return;
            }

            // The API doesn't issue tokens on signup, so log in right away.
            AuthLoginResult login = await Ctx.Auth.LoginAsync(email, password);
            Ctx.RunOnMainThread(() =>
            {
                if (!login.Success)
                {
                    _screen.SetBusy(false);
                    // The account now exists, so the message reports both the creation and the
                    // login failure.
                    _screen.SetStatus($"Account created, but login failed: {login.Error}");
                    return;
                }

                Ctx.Session.Begin(email, login.AccountName!, login.Token!, login.ExpiresAt, remember);
            });
        });
    }
}
