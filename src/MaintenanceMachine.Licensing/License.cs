using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldaVio;

/// <summary>
/// The licensing core. Construct once at app startup, keep alive, subscribe to <see cref="Changed"/>.
/// Client for the licensing service: keys, trials, seats, add-ons, offline grace, updates tiers,
/// deactivate/transfer. Verifies signed tokens offline.
/// </summary>
public sealed class License : IDisposable
{
    private readonly LicenseConfig _cfg;
    private readonly IReadOnlyDictionary<string, string> _keys;
    private readonly LicenseStore _store;
    private readonly HttpClient _http;
    /// <summary>
    /// Only a client created here is disposed. A client passed in stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsHttp;
    /// <summary>
    /// Guards _s. Every read and write of the stored licence goes through this lock, except Now.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The stored record is mutated in place. Each change path ends in a save, directly or through
    /// ApplyServer.
    /// </summary>
    private StoredLicense _s;
    private CancellationTokenSource? _bg;

    public string MachineId { get; }
    public LicenseConfig Config => _cfg;

    public event Action<LicenseStatus>? Changed;

    public License(LicenseConfig cfg, HttpClient? http = null)
    {
        _cfg = cfg; _keys = cfg.KeysByKid;
        _store = new LicenseStore(cfg);
        _s = _store.Load();

        // An override is hashed with the product slug like a computed id, so it never appears as
        // given.
        MachineId = cfg.MachineIdOverride is { } ov
            ? RaldaVio.MachineId.Hash(cfg.ProductSlug, ov)
            : RaldaVio.MachineId.Compute(cfg.ProductSlug, cfg.ResolvedDataDir);

        _ownsHttp = http is null;
        _http = http ?? new HttpClient { Timeout = cfg.HttpTimeout };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"{cfg.ProductName.Replace(' ', '-')}/{cfg.AppVersion} RaldaVio/1.0");
    }

    // --- state ----------------------------------------------------------------

    /// <summary>Current state, computed from the stored token against the honest clock. Does not do network I/O.</summary>
    public LicenseStatus Status { get { lock (_lock) return Compute(_s, Now) with { Seats = SeatsOf(_s) }; } }

    /// <summary>
    /// A verified token's seat count takes precedence over the seat count last stored from a
    /// response.
    /// </summary>
    private int? SeatsOf(StoredLicense s)
        => s.Token is { } t && LicenseToken.Verify(t, _keys, out _) is { } p ? p.Seats : s.Seats;

    /// <summary>Convenience: <see cref="Status"/>.<see cref="LicenseStatus.IsUnlocked"/>.</summary>
    public bool IsUnlocked => Status.IsUnlocked;

    /// <summary>First 5 + last 5 of the stored key for display ("XXXXX…XXXXX").</summary>
    public string? KeyMasked
    {
        get
        {
            lock (_lock)
            {
                // Keys of five characters or fewer give null rather than a mask that would show
                // most of the key.
                var k = _s.Key; return k is not null && k.Length > 5 ? k[..5] + "…" + k[^5..] : null;
            }
        }
    }

    /// <summary>True when a background re-check is due (interval elapsed, or token in grace).</summary>
    public bool NeedsCheck
    {
        get
        {
            lock (_lock)
            {
                // Without a token, a check is only due when a key is stored and either nothing was
                // refused or the refusal was "updates_expired" and the interval has passed.
                if (_s.Token is null) return _s.Key is not null && (_s.Denied is null || RetryUpdatesExpired(_s));
                // Never checked counts as checked at MinValue, so the interval always reads as
                // elapsed.
                var lastCheck = _s.LastCheck is null ? DateTimeOffset.MinValue : LicensePayload.ParseTime(_s.LastCheck);
                return Now - lastCheck > _cfg.CheckInterval || Compute(_s, Now).State == LicenseState.Grace;
            }
        }
    }

    /// <summary>
    /// "updates_expired" is the only refusal that is retried on a timer. Other refusals stay until
    /// a new activation or check clears them.
    /// </summary>
    private bool RetryUpdatesExpired(StoredLicense s) =>
        s.Denied == "updates_expired" && s.Key is not null
        && (s.LastCheck is null ? DateTimeOffset.MinValue : LicensePayload.ParseTime(s.LastCheck)) is var last
        && Now - last > _cfg.CheckInterval;

    /// <summary>
    /// The licence-holder's reference for the renewal link: the token's licence id first, the stored
    /// key stripped to letters, digits, '_' and '-' second, null when neither is available.
    /// </summary>
    public string? RenewalReference
    {
        get
        {
            lock (_lock)
            {
                string? lic = null;
                // The licence id only counts from a token that verifies. Otherwise the key is
                // stripped, so "AB12 CD/34" becomes "AB12CD34".
                if (_s.Token is { } t && LicenseToken.Verify(t, _keys, out _) is { } p && p.Lic.Length > 0)
                    lic = p.Lic;
                else if (_s.Key is { } k && Regex.Replace(k, @"[^A-Za-z0-9_-]", "") is { Length: > 0 } cleaned)
                    lic = cleaned;

                return lic;
            }
        }
    }

    /// <summary>
    /// The renewal link with the reference attached.
    /// Fragments can't ride with a query string in one UriBuilder, so the URL is split manually;
    /// the "?" or "&" separator adapts to whether the link already carries a query string.
    /// </summary>
    public string RenewUrl(string paymentLinkUrl)
    {
        var key = RenewalReference;
        if (key is null) return paymentLinkUrl;

        // A link like "…/buy?a=1#top" splits into "…/buy?a=1" and "#top". It becomes
        // "…/buy?a=1&client_reference_id=…#top", keeping the fragment last.
        var hash = paymentLinkUrl.IndexOf('#');
        var (url, fragment) = hash >= 0
            ? (paymentLinkUrl[..hash], paymentLinkUrl[hash..])
            : (paymentLinkUrl, "");
        var separator = url.Contains('?') ? "&" : "?";
        return $"{url}{separator}client_reference_id={Uri.EscapeDataString(key)}{fragment}";
    }

    /// <summary>
    /// Message for a requested trial.
    /// Message data; the caller localises and displays it.
    /// </summary>
    public string TrialRequestedMessage(LicenseResult r) =>
        LicenseCopy.TrialRequested(r.TrialDays ?? 0, r.EmailMasked ?? "", _cfg.TrialStartPhrase);

    /// <summary>Current estimate of honest time. A server response adjusts the offset internally.</summary>
    public DateTimeOffset Now
    {
        get
        {
            // Local time is shifted by the last measured server offset. It then never falls below
            // the last server time, so a clock set back cannot move time earlier than what the
            // server last reported.
            var honest = DateTimeOffset.UtcNow.AddMilliseconds(_s.ClockOffsetMs);
            if (_s.LastServerTime is not null)
            {
                var srv = LicensePayload.ParseTime(_s.LastServerTime);
                if (honest < srv) honest = srv;
            }
            return honest;
        }
    }

    private LicenseStatus Compute(StoredLicense s, DateTimeOffset now)
    {
        var noAddons = new Dictionary<string, DateTimeOffset>();
        // A definite refusal from the server decides the state.
        if (s.Denied is not null)
        {
            // A stored refusal decides the state even while a token is also stored.
            // "trial_expired" maps to TrialExpired, and every other refusal maps to Lapsed.
            var deniedSince = s.DeniedSince is null ? (DateTimeOffset?)null : LicensePayload.ParseTime(s.DeniedSince);
            var ds = s.Denied == "trial_expired" ? LicenseState.TrialExpired : LicenseState.Lapsed;
            // UpdatesUntil must be stored as "yyyy-MM-dd". Any other form throws here.
            var updatesUntil = s.UpdatesUntil is { } iso
                ? DateOnly.ParseExact(iso, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                : (DateOnly?)null;
            // An updates lapse is dated from midnight UTC of the updates end day. Other refusals
            // are dated from when they were recorded.
            var until = s.Denied == "updates_expired" && updatesUntil is { } u
                ? new DateTimeOffset(u.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                : deniedSince;
            return new LicenseStatus(ds, s.Denied, [], 0, false,
                LicenseCopy.For(ds, s.Denied, 0, _cfg.ProductName, until, s.Outdated, s.LatestOkVersion),
                deniedSince, updatesUntil, s.LatestVersion, s.Outdated, s.Denied, s.LatestOkVersion, noAddons);
        }

        if (s.Token is null)
            return new LicenseStatus(LicenseState.Unlicensed, "no_token", [], 0, false,
                LicenseCopy.For(LicenseState.Unlicensed, "no_token", 0, _cfg.ProductName), null, null, s.LatestVersion, false, null, null, noAddons);

        var p = LicenseToken.Verify(s.Token, _keys, out var reason);
        string? invalid = null;
        // The verifier's own reason becomes the notice. A token for another product is rejected
        // even when its signature is good.
        if (p is null) invalid = reason;
        else if (p.Prod != _cfg.ProductSlug) invalid = "wrong_product"; // defence in depth: a genuine token for a different product never unlocks this one

        if (invalid is not null)
            return new LicenseStatus(LicenseState.Unlicensed, invalid, [], 0, false,
                LicenseCopy.For(LicenseState.Unlicensed, invalid, 0, _cfg.ProductName), null, null, s.LatestVersion, false, null, null, noAddons);

        // Staleness guard: a non-trial token whose updates window ended before this build was made
        // does not unlock this build.
        if (_cfg.BuildDate is { } build && p.UpdatesUntil is { } upd && p.Status != "trial" && build > upd)
        {
            // Trials are exempt. A paid token whose updates window ended before this build's date
            // reads as lapsed from midnight UTC of its last updates day, whatever its expiry says.
            var lapsedSince = new DateTimeOffset(upd.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            return new LicenseStatus(LicenseState.Lapsed, "updates_expired", [], 0, false,
                LicenseCopy.For(LicenseState.Lapsed, "updates_expired", 0, _cfg.ProductName, lapsedSince, s.Outdated, s.LatestOkVersion),
                p.ExpiresAt, upd, s.LatestVersion, s.Outdated, "updates_expired", s.LatestOkVersion, noAddons);
        }

        var state = p.StateAt(now);
        // Days round up: 2.1 days left shows 3. Grace counts to expiry plus Grace days, and the
        // result is never negative.
        var daysRemaining = state switch
        {
            LicenseState.Licensed or LicenseState.Trial =>
                Math.Max(0, (int)Math.Ceiling((p.ExpiresAt - now).TotalDays)),
            LicenseState.Grace => Math.Max(0, (int)Math.Ceiling((p.ExpiresAt.AddDays(p.Grace) - now).TotalDays)),
            _ => 0,
        };
        // A paid token (active or past_due) that has lapsed gets "grace", meaning its grace ran
        // out. Any other status passes through as the notice.
        var notice = state switch
        {
            LicenseState.Licensed => p.Status == "past_due" ? "past_due" : null,
            LicenseState.Grace    => "grace",
            LicenseState.Lapsed   => p.Status is "active" or "past_due" ? "grace" : p.Status,
            LicenseState.TrialExpired => "trial_expired",
            _                     => null,
        };
        // When the current state began: grace and trial expiry at the token's expiry, a lapse after grace when grace ended.
        var since = state switch
        {
            LicenseState.Grace    => p.ExpiresAt,
            LicenseState.Lapsed when notice == "grace" => p.ExpiresAt.AddDays(p.Grace),
            LicenseState.TrialExpired => p.ExpiresAt,
            _ => (DateTimeOffset?)null,
        };
        // Near-end covers grace, past-due, the last three trial days, and an outdated build.
        var nearEnd = state == LicenseState.Grace || notice == "past_due"
                      || (state == LicenseState.Trial && daysRemaining <= 3)
                      || s.Outdated;
        // Features and add-ons are granted only while the state is in use. A lapsed or expired
        // token grants none.
        var inUse = state is LicenseState.Licensed or LicenseState.Trial or LicenseState.Grace;
        IReadOnlyList<string> features = inUse ? p.Features ?? [] : [];
        var activeAddons = inUse ? p.ActiveAddonsAt(now) : noAddons;

        // The status field is null for "active" tokens, so only unusual statuses are surfaced.
        return new LicenseStatus(state, notice, features, daysRemaining, nearEnd,
            LicenseCopy.For(state, notice, daysRemaining, _cfg.ProductName, since, s.Outdated, null),
            p.ExpiresAt, p.UpdatesUntil, s.LatestVersion, s.Outdated, p.Status == "active" ? null : p.Status,
            null, activeAddons);
    }

    // --- network actions ------------------------------------------------------

    /// <summary>Activate (or re-activate) a key. On seat-limit, result carries the machine list.</summary>
    public async Task<LicenseResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        // The key is trimmed before it is sent, so the stored key and the sent key always match.
        key = key.Trim();
        var (doc, http) = await PostAsync("/v1/activate", new
        {
            key, product = _cfg.ProductSlug, machine_id = MachineId,
            label = _cfg.Label ?? RaldaVio.MachineId.Label, version = _cfg.AppVersion, os = RaldaVio.MachineId.Os,
        }, ct);
        if (doc is null) return Fail("network");
        using (doc)
        {
            var root = doc.RootElement;
            // Success needs both ok true and a string token. "ok" is read with GetBoolean, so it
            // must be a JSON boolean.
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean() && root.TryGetProperty("token", out var t) && t.ValueKind == JsonValueKind.String)
            {
                lock (_lock)
                {
                    _s.Key = key;
                    // Earlier refusals are cleared before ApplyServer saves, so the file never
                    // pairs the new token with an old refusal.
                    _s.Denied = null; _s.DeniedSince = null; _s.UpdatesUntil = null; _s.LatestOkVersion = null;
                    ApplyServer(root);
                    // A trial token records the trial start on this machine and saves again.
                    if (Str(root, "status") == "trial") { _store.MarkTrial(_s, Now); _store.Save(_s); }
                }
                // Success raises Changed with the new status.
                return Success();
            }

            var err = root.TryGetProperty("error", out var eEl) ? eEl.GetString() : "unknown";
            switch (err)
            {
                // The token is dropped, so the refusal decides Compute. The key is kept so that
                // NeedsCheck can retry it after the interval.
                case "updates_expired":
                    // Paid Updates tier lapsed — a definite answer, not a transient network error.
                    // Record it like check-denied so the app doesn't keep looking "fine" with a grace/unlocked posture.
                    lock (_lock)
                    {
                        _s.Key = key; _s.Token = null;
                        _s.Denied = "updates_expired"; _s.DeniedSince = Now.ToString("o");
                        _s.UpdatesUntil = Str(root, "updates_until"); _s.LatestOkVersion = Str(root, "latest_ok_version");
                        ApplyServer(root);
                    }
                    Changed?.Invoke(Status);
                    break;
                case "seats_exhausted":
                    List<MachineInfo>? machines = null; int? seats = null;
                    if (root.TryGetProperty("seats", out var sEl)) seats = sEl.GetInt32();
                    // The machine list lets the user choose a seat to free. The seat total is
                    // optional in the response.
                    machines = root.GetProperty("machines").EnumerateArray().Select(m => new MachineInfo(
                        m.GetProperty("id").GetString()!, Str(m, "label"), Str(m, "os"), Str(m, "version"),
                        LicensePayload.ParseTime(m.GetProperty("last_seen").GetString()!))).ToList();
                    return new LicenseResult(false, err, Status, machines, seats);
            }
            // Any other error leaves the stored licence untouched and raises no Changed.
            return new LicenseResult(false, err, Status);
        }
    }

    /// <summary>
    /// Activate the stored key again; fails with "no_key" when no key is stored.
    /// </summary>
    public Task<LicenseResult> ReactivateAsync(CancellationToken ct = default)
    {
        string? key;
        lock (_lock) key = _s.Key;
        return key is not null ? ActivateAsync(key, ct) : Task.FromResult(Fail("no_key"));
    }

    /// <summary>Start a trial for this machine. An email address is required.</summary>
    public async Task<LicenseResult> StartTrialAsync(string? email = null, CancellationToken ct = default)
    {
        email = email?.Trim();
        // Only the presence of '@' is checked here. The server decides whether the address is
        // usable.
        if (string.IsNullOrEmpty(email) || !email.Contains('@')) return Fail("email_required");
        var (doc, _) = await PostAsync("/v1/trial", new
        {
            product = _cfg.ProductSlug, machine_id = MachineId,
            label = _cfg.Label ?? RaldaVio.MachineId.Label, version = _cfg.AppVersion, os = RaldaVio.MachineId.Os,
            email,
        }, ct);
        if (doc is null) return Fail("network");
        using (doc)
        {
            var root = doc.RootElement;
            if (root.TryGetProperty("ok", out var ok) && ok.GetBoolean())
            {
                // Without a masked form from the server, the raw address is returned to the
                // caller.
                var masked = Str(root, "email_masked") ?? email;
                int? days = root.TryGetProperty("trial_days", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : null;
                lock (_lock)
                {
                    _s.TrialEmail = email;
                    ApplyServer(root);
                    // The trial start is recorded on acceptance, before any token arrives, so
                    // TrialUsed turns true straight away.
                    _store.MarkTrial(_s, Now); _store.Save(_s);
                }
                Changed?.Invoke(Status);
                return new LicenseResult(true, null, Status, TrialDays: days, EmailMasked: masked);
            }
            var err = Str(root, "error") ?? "unknown";
            if (err == "trial_expired" || err == "trial_used")
            {
                lock (_lock)
                {
                    // "trial_used" marks the trial without recording a refusal. Only
                    // "trial_expired" locks the state.
                    if (err == "trial_expired") { _s.Denied = "trial_expired"; _s.DeniedSince = Str(root, "since") ?? Now.ToString("o"); }
                    _store.MarkTrial(_s, Now); _store.Save(_s);
                }
                Changed?.Invoke(Status);
            }
            return new LicenseResult(false, err, Status, EmailMasked: Str(root, "email_masked"));
        }
    }

    /// <summary>The email the last trial was requested for, masked for display. No network.</summary>
    public string? TrialEmail { get { lock (_lock) return Mask(_s.TrialEmail); } }

    /// <summary>True while a trial was requested but no token has arrived and nothing was refused.</summary>
    public bool TrialKeyPending { get { lock (_lock) return _s.TrialEmail is not null && _s.Token is null && _s.Denied is null; } }

    /// <summary>True once this machine has taken its one trial: the file's trial start or the registry mark is set. No network.</summary>
    public bool TrialUsed { get { lock (_lock) return _store.TrialStart(_s) is not null; } }

    /// <summary>
    /// Request the trial again with the stored email; fails with "no_trial" when none is stored.
    /// </summary>
    public Task<LicenseResult> ResendTrialAsync(CancellationToken ct = default)
    {
        string? email;
        lock (_lock) email = _s.TrialEmail;
        return email is not null ? StartTrialAsync(email, ct) : Task.FromResult(Fail("no_trial"));
    }

    private static string? Mask(string? email)
    {
        if (email is null) return null;
        var at = email.IndexOf('@');
        // Up to two characters before '@' are kept, plus everything from '@' on. No '@', or '@'
        // first, gives just "***".
        return at > 0 ? email[..Math.Min(2, at)] + "***" + email[at..] : "***";
    }

    /// <summary>
    /// Verify now (also refreshes the clock). Without a token, the stored key is activated again when allowed.
    /// A 401 retries with the stored key; other refusals keep the cached decision.
    /// Transport errors return "network" and keep the cached decision (the grace clock still runs out locally).
    /// </summary>
    public async Task<LicenseResult> CheckAsync(CancellationToken ct = default)
    {
        string? token; string? key; bool checkable;
        // Only an "updates_expired" refusal may be retried by activating the key. Other refusals
        // are not retried here.
        lock (_lock) { token = _s.Token; key = _s.Key; checkable = _s.Denied is null || _s.Denied == "updates_expired"; }
        // With nothing to send, this reports success with the current status and makes no request.
        if (token is null)
            return key is not null && checkable ? await ActivateAsync(key, ct) : new LicenseResult(true, null, Status);

        var (doc, httpStatus) = await PostAsync("/v1/check", new { token, version = _cfg.AppVersion }, ct);
        if (doc is null) return Fail("network");
        using (doc)
        {
            var root = doc.RootElement;
            // The 401 test comes before the ok test, so a token the server no longer knows falls
            // back to the key. With no key, it falls through as a refusal.
            if (httpStatus == 401 && key is not null) return await ActivateAsync(key, ct); // token unknown to server -> try key

            // ok false keeps the token and the cached state exactly as they were.
            if (!root.TryGetProperty("ok", out var ok) || !ok.GetBoolean())
                // Definite answer → cached decision applies.
                return new LicenseResult(false, Str(root, "error") ?? "unknown", Status);

            lock (_lock)
            {
                // ok with no token is the server's definite verdict. Its status becomes the
                // refusal, "revoked" when none is given.
                if (root.TryGetProperty("token", out var tok) && tok.ValueKind == JsonValueKind.String)
                { _s.Denied = null; _s.DeniedSince = null; _s.UpdatesUntil = null; _s.LatestOkVersion = null; }
                else
                {
                    _s.Token = null; _s.Denied = Str(root, "status") ?? "revoked";
                    _s.DeniedSince = Str(root, "since") ?? Now.ToString("o");
                    _s.UpdatesUntil = Str(root, "updates_until"); _s.LatestOkVersion = Str(root, "latest_ok_version");
                }
                // When a token is present, ApplyServer stores it after the refusal fields are
                // cleared.
                ApplyServer(root);   // also adjusts the clock + marks last check — done either way
            }
            Changed?.Invoke(Status);
            return new LicenseResult(true, null, Status);
        }
    }

    /// <summary>Free this machine's seat (transfer flow) and drop the local token.</summary>
    public async Task<LicenseResult> DeactivateAsync(CancellationToken ct = default)
    {
        string? token;
        lock (_lock) token = _s.Token;
        if (token is not null)
        {
            // A transport failure returns before anything local changes, so the token is only
            // dropped once the server has answered. Any HTTP answer counts.
            var (doc, _) = await PostAsync("/v1/deactivate", new { token }, ct);
            if (doc is null) return Fail("network");
            doc.Dispose();
        }
        // The key and the trial email are kept, so ReactivateAsync can use the key again later.
        lock (_lock) { _s.Token = null; _s.Denied = null; _s.DeniedSince = null; _s.LastCheck = null; _store.Save(_s); }
        Changed?.Invoke(Status);
        return new LicenseResult(true, null, Status);
    }

    /// <summary>
    /// Optional: run a background loop that re-verifies when due and backs off (1, 5, 30 minutes) while offline.
    /// Results are reported through <see cref="Changed"/>.
    /// </summary>
    public void StartBackgroundChecks()
    {
        // A second call is a no-op while the first loop exists.
        if (_bg is not null) return;
        _bg = new CancellationTokenSource();
        var ct = _bg.Token;
        _ = Task.Run(async () =>
        {
            // Consecutive network failures wait 1, 5, then 30 minutes, staying at 30. Any other
            // result resets the count and waits the normal interval.
            int[] backoff = [1, 5, 30]; int fails = 0;
            var launch = _cfg.CheckOnLaunch;             // first iteration only: check on start when configured
            while (!ct.IsCancellationRequested)
            {
                var wait = _cfg.CheckInterval;

                // && binds tighter than ||: a token is present, or an "updates_expired" refusal
                // with a stored key.
                bool d; lock (_lock) d = _s.Token is not null || _s.Denied == "updates_expired" && _s.Key is not null;
                // The launch flag forces one check on the first pass, even when the interval
                // hasn't elapsed.
                var due = NeedsCheck || (launch && d);
                launch = false;
                if (due)
                {
                    LicenseResult r;
                    try { r = await CheckAsync(ct); }
                    catch (OperationCanceledException) { break; }
                    catch { r = Fail("network"); }
                    if (r.IsNetworkError) { fails++; wait = TimeSpan.FromMinutes(backoff[Math.Min(fails - 1, backoff.Length - 1)]); }
                    else fails = 0;
                }
                try { await Task.Delay(wait, ct); }
                catch (OperationCanceledException) { break; }
            }
        }, ct);
    }

    // --- internals ------------------------------------------------------------

    private void ApplyServer(JsonElement root)
    {
        if (root.TryGetProperty("token", out var tok) && tok.ValueKind == JsonValueKind.String) _s.Token = tok.GetString();
        if (root.TryGetProperty("server_time", out var st) && st.ValueKind == JsonValueKind.String)
        {
            var srv = LicensePayload.ParseTime(st.GetString());
            // The offset is server minus local time. A local clock ten minutes slow gives +600000
            // ms, which Now adds back.
            _s.ClockOffsetMs = (long)(srv - DateTimeOffset.UtcNow).TotalMilliseconds;
            _s.LastServerTime = srv.ToString("o");
        }
        // Fields missing from a response overwrite the old values: LatestVersion becomes null and
        // Outdated becomes false.
        _s.LatestVersion = Str(root, "latest_version");
        if (root.TryGetProperty("seats", out var se) && se.ValueKind == JsonValueKind.Number) _s.Seats = se.GetInt32();
        _s.Outdated = root.TryGetProperty("outdated", out var o) && o.ValueKind == JsonValueKind.True;
        // This is stamped with Now after the offset update, so it uses the just-corrected time.
        _s.LastCheck = Now.ToString("o");
        // Every caller holds _lock, so the save sees a consistent record.
        _store.Save(_s);
    }

    private LicenseResult Success()
    {
        var st = Status; Changed?.Invoke(st); return new LicenseResult(true, null, st);
    }

    private LicenseResult Fail(string error) => new(false, error, Status);

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>POST JSON → (JsonDocument or null on transport error, HTTP status or 0). Caller disposes the document.</summary>
    private async Task<(JsonDocument? Doc, int HttpStatus)> PostAsync(string path, object body, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(_cfg.ServiceUrl.TrimEnd('/') + path, body, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            // An empty body comes back as a null document, like a transport failure, so callers
            // report "network". A non-success status with a JSON body still returns the document.
            return (string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text), (int)res.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
        { return (null, 0); }
    }

    public void Dispose()
    {
        // Cancelling ends the background loop at its next delay or check. Dispose does not wait
        // for it.
        _bg?.Cancel();
        if (_ownsHttp) _http.Dispose();
    }
}
