using System.Security.Cryptography;
using System.Text;

namespace AgentJobVisibility.Core.Licensing;

/// <summary>
/// Decides whether the tool may read past three servers.
///
/// The trial runs for 30 days and is tied to the machine it was written on, with a checksum
/// over all three fields so copying the file to another machine - or editing the date - is
/// detected. A license key is re-checked with the license service every 24 hours; if
/// the service cannot be reached the last answer stays valid for 30 days, because a server
/// without internet access must not stop working.
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseStore _store;
    private readonly ILicenseClient _client;
    private readonly string _productVersion;
    private readonly Func<DateTime> _utcNow;
    private readonly ITrialMarker? _marker;
    /// <summary>
    /// Set when the store throws. TickAsync keeps retrying Save while it is set.
    /// </summary>
    private bool _saveFailed;

    public LicenseManager(LicenseStore store, ILicenseClient client, string productVersion, Func<DateTime>? utcNow = null, ITrialMarker? marker = null)
    {
        _store = store;
        _client = client;
        _productVersion = productVersion;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _marker = marker;
        // The state is read once here. Afterwards only TakeOverFile replaces it from the file.
        State = store.Load();
    }

    public LicenseState State { get; private set; }

    public string ServiceUrl => _client.ServiceUrl;

    /// <summary>
    /// Raised whenever the license state may have changed.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Start the 30 day trial if this is the first run. Returns true when a new trial began so
    /// the caller tells the user exactly once.
    /// </summary>
    public bool EnsureTrial()
    {
        // No writing over a file it could not read - that would hand back the 30 day trial.
        if (State.Unreadable) return false;

        // This runs before the HasTrial check, so a trial written under another machine name with
        // a valid checksum is moved onto this machine before it could evaluate as Tampered.
        AdoptTrial();
        // An existing trial is still copied out, so a marker that appears later learns it too.
        if (State.HasTrial) { RememberTrial(); return false; }

        // A trial remembered in the marker is taken back.
        if (RestoreTrial()) return false;

        // A key stands in for a trial.
        if (State.HasKey) return false;

        // This point is reached only with no trial in the file or marker and no key. All three
        // checksum fields are set before the checksum is computed.
        var now = _utcNow();
        State.TrialKey = Guid.NewGuid().ToString();
        State.TrialExpiresUtc = now.AddDays(LicenseConstants.TrialDays);
        State.MachineName = Environment.MachineName;
        State.TrialChecksum = ComputeTrialChecksum(State.TrialKey, State.MachineName, State.TrialExpiresUtc.Value);
        Save();
        RememberTrial();
        return true;
    }

    /// <summary>
    /// Copy the trial into the independent marker when that holds none yet.
    /// </summary>
    private void RememberTrial()
    {
        // The HasTrial guard is what makes the null-forgiving accesses below hold.
        if (_marker is null || !State.HasTrial) return;

        try
        {
            // An existing marker is never overwritten, so the first trial it recorded stays the
            // one that is restored.
            if (_marker.Read() is null)
                _marker.Write(new TrialMarker(State.TrialKey!, State.TrialExpiresUtc!.Value, State.MachineName, State.TrialChecksum ?? ""));
        }
        catch
        { }   // an independent write, not worth disturbing the tool's own save over
    }

    /// <summary>Copy the start of the offline grace into the marker.</summary>
    private void RecordGrace()
    {
        if (_marker is null) return;

        try
        {
            var marked = _marker.Read();
            // Only an existing marker is updated, and only when the grace start differs, so
            // repeated validations do not rewrite it.
            if (marked is not null && marked.GraceStartedUtc != State.GraceStartedUtc)
                _marker.Write(marked with { GraceStartedUtc = State.GraceStartedUtc });
        }
        catch
        { }
    }

    /// <summary>Take the trial back from the independent marker.</summary>
    private bool RestoreTrial()
    {
        // A marker that cannot be read counts as absent.
        TrialMarker? marked;

        try
        { marked = _marker?.Read(); }
        catch
        { marked = null; }

        if (marked is null || string.IsNullOrWhiteSpace(marked.TrialKey)) return false;

        // The checksum is copied as stored, not recomputed. A marker whose fields were edited
        // therefore still evaluates as Tampered.
        State.TrialKey = marked.TrialKey;
        State.TrialExpiresUtc = marked.TrialExpiresUtc;
        State.MachineName = marked.MachineName;
        State.TrialChecksum = marked.Checksum;
        // Continue the offline grace rather than starting it over.
        State.GraceStartedUtc ??= marked.GraceStartedUtc;
        // Re-home the trial on this machine.
        AdoptTrial();
        // Persisting the restored trial means the file holds it again on the next start.
        Save();
        return true;
    }

    /// <summary>
    /// A trial with a valid checksum that was written under another machine name is moved onto
    /// this machine.
    /// </summary>
    private void AdoptTrial()
    {
        if (!State.HasTrial) return;
        if (string.Equals(State.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return;

        // A trial whose checksum does not match is left alone.
        var written = State.TrialExpiresUtc!.Value;
        // The stored checksum is verified against the old machine name first. On a mismatch
        // nothing is moved, and EvaluateTrial reports Tampered.
        if (!string.Equals(ComputeTrialChecksum(State.TrialKey, State.MachineName, written), State.TrialChecksum, StringComparison.Ordinal)) return;

        State.MachineName = Environment.MachineName;
        // The expiry is carried over unchanged, so moving a trial never lengthens it.
        State.TrialChecksum = ComputeTrialChecksum(State.TrialKey, State.MachineName, written);
        Save();
    }

    /// <summary>Counts a start.</summary>
    public void RegisterStart()
    {
        State.StartCount++;
        Save();
    }

    public LicenseStatus Status => Evaluate(State, _utcNow());

    /// <summary>
    /// Unverified counts as allowed, so an unreachable service does not cut the tool off during a
    /// grace period.
    /// </summary>
    public bool IsAllowed => Status is LicenseStatus.Trial or LicenseStatus.Licensed or LicenseStatus.Unverified;

    /// <summary>
    /// The server cap for this state: null when nothing is owed, the free allowance
    /// when the trial has ended.
    /// </summary>
    public int? ServerLimit => IsAllowed ? null : LicenseConstants.FreeServerLimit;

    public bool IsLicensed => Status == LicenseStatus.Licensed;

    /// <summary>
    /// True when a confirmed licence ends within the warning period. No end date, DateTime.MinValue
    /// and dates from 2100 on do not count as an end.
    /// </summary>
    public bool RenewalDue
    {
        get
        {
            if (!HasConfirmedKey) return false;
            var expires = State.ExpiresUtc;
            // These values mean "no end date", the same as in ExpiryText.
            if (expires is null || expires == DateTime.MinValue || expires.Value.Year >= 2100) return false;
            // An end exactly 7 days away already counts as due. A past end normally evaluates as
            // Expired and fails HasConfirmedKey first.
            return expires.Value - _utcNow() <= TimeSpan.FromDays(LicenseConstants.ExpiryWarningDays);
        }
    }

    /// <summary>
    /// A key the license service has confirmed, also when that confirmation is now overdue.
    /// </summary>
    private bool HasConfirmedKey => Status == LicenseStatus.Licensed || (Status == LicenseStatus.Unverified && State.LastValidatedUtc is not null && State.ServiceStatus == 1);

    /// <summary>
    /// Re-checks a key once a day after a successful check, and on every call while the last
    /// attempt did not succeed.
    /// </summary>
    public Task<LicenseStatus> TickAsync(CancellationToken ct = default)
    {
        // The file is taken over first, so a key another instance wrote is the one checked, not an
        // older one held in memory.
        TakeOverFile();
        if (_saveFailed) Save();

        // A failed attempt leaves LastAttemptUtc newer than LastValidatedUtc. For example,
        // validated at 09:00 with a failed attempt at 10:00 is not current, so every tick retries.
        var current = State.LastValidatedUtc is { } validated
      && State.LastAttemptUtc is { } attempt
      && validated >= attempt;
        // LastAttemptUtc! is only evaluated when current is true, which proves it is set. When
        // current, the next check comes 24 hours after the last attempt.
        if (State.HasKey && (!current || _utcNow() - State.LastAttemptUtc!.Value >= ReverifyEvery))
            return ValidateCoreAsync(ct);

        // Changed is raised even without a check, so listeners see time-driven changes such as a
        // trial running out.
        RaiseChanged();
        return Task.FromResult(Status);
    }

    /// <summary>
    /// Pick up a key written into the file by another instance on this machine.
    /// </summary>
    private void TakeOverFile()
    {
        if (!_store.Exists) return;

        LicenseState fromFile;
        try { fromFile = _store.Load(); }
        catch { return; }   // unusable right now, keep the current state
        // An unreadable file never replaces the state held in memory.
        if (fromFile.Unreadable) return;

        // Only a different key or an unreadable in-memory state triggers a takeover. Case is
        // ignored and null compares as empty, and the same key keeps its in-memory validation
        // details. Replacing State makes an in-flight validation drop its answer through
        // SameValidation.
        if (State.Unreadable || !string.Equals(fromFile.LicenseKey ?? "", State.LicenseKey ?? "", StringComparison.OrdinalIgnoreCase))
            State = fromFile;
    }

    /// <summary>When the licence or trial ends, in words.</summary>
    public string EndsText
    {
        get
        {
            var valid = EffectiveExpiryUtc;
            if (valid is null || valid == DateTime.MinValue) return "";

            // SpecifyKind makes ToLocalTime treat the stored value as UTC whatever Kind it came
            // back with.
            var local = DateTime.SpecifyKind(valid.Value, DateTimeKind.Utc).ToLocalTime();
            // Days are counted by local calendar date. An end at 01:00 tomorrow reads "tomorrow"
            // even if it is fewer than 24 hours away, and an end today or in the past reads "today
            // at HH:mm".
            var calendar = (local.Date - DateTime.SpecifyKind(_utcNow(), DateTimeKind.Utc).ToLocalTime().Date).Days;
            return calendar > 0 ? (calendar == 1 ? "tomorrow" : $"in {calendar} days") : $"today at {local:HH:mm}";
        }
    }

    public int? DaysLeft
    {
        get
        {
            var valid = EffectiveExpiryUtc;
            // The count rounds up, so 1.2 days left shows as 2. A past end shows 0, never a
            // negative number.
            return valid is null || valid == DateTime.MinValue
              ? null
              : Math.Max(0, (int)Math.Ceiling((valid.Value - _utcNow()).TotalDays));
        }
    }

    /// <summary>The end date owed: the licence once there is one, otherwise the trial.</summary>
    public DateTime? EffectiveExpiryUtc => State.HasKey && Status != LicenseStatus.Trial
      ? State.ExpiresUtc
      : State.TrialExpiresUtc;

    /// <summary>
    /// Why a key entered during the trial does not count (yet).
    /// </summary>
    private string KeyProblem
    {
        get
        {
            if (!State.HasKey) return "";

            // EvaluateKey is used rather than Evaluate, which would report Trial here and hide the
            // key's own status.
            switch (EvaluateKey(State, _utcNow()))
            {
                case LicenseStatus.Expired:
                    return ". The license key expired" + ExpiredOn();

                case LicenseStatus.Deactivated:
                    return ". The license key has been deactivated" + MessageSuffix();

                default:
                    // Status is Trial with a key only when the key is Expired, Deactivated or
                    // Unverified, so only Unverified reaches this branch.
                    return State.LastValidatedUtc is null
                      ? ". The license key could not be verified yet" + MessageSuffix()
                      : ". The license key was not accepted" + MessageSuffix();
            }
        }
    }

    private string ExpiredOn()
    {
        var expires = State.ExpiresUtc;
        // Years up to 1900 give no date, matching the filter applied when the answer is stored.
        return expires is null || expires.Value.Year <= 1900 ? "" : $" on {expires:yyyy-MM-dd}";
    }

    public string StatusText
    {
        get
        {
            var days = DaysLeft;
            switch (Status)
            {
                case LicenseStatus.Trial:        return "Trial license, ends " + EndsText + KeyProblem;
                case LicenseStatus.TrialExpired: return $"Trial ended. Without a license key the tool reads up to {LicenseConstants.FreeServerLimit} servers.";
                case LicenseStatus.Licensed:     return string.IsNullOrWhiteSpace(State.LicensedTo) ? "Licensed" + ExpiryText() : "Licensed to " + State.LicensedTo + ExpiryText();
                case LicenseStatus.Expired:      return "License expired" + ExpiredOn();
                case LicenseStatus.Deactivated:  return "License deactivated" + MessageSuffix();
                case LicenseStatus.Unverified:   return State.LastValidatedUtc is null
                    ? "License key entered, verification pending" + MessageSuffix()
                    : $"License could not be re-verified since {State.LastValidatedUtc:yyyy-MM-dd}" + MessageSuffix();
                // Tampered covers both an unreadable file and a failed checksum or machine check,
                // and the advice differs between them.
                case LicenseStatus.Tampered:     return State.Unreadable
                    ? $"The license file could not be read. The tool reads up to {LicenseConstants.FreeServerLimit} servers; restart the tool, or enter your license key again."
                    : $"Trial information is damaged. The tool reads up to {LicenseConstants.FreeServerLimit} servers; enter a license key to continue.";
                default:
                    // This is the Invalid case. A key that was never confirmed lands here once its
                    // 3 day grace has passed.
                    return State.HasKey
                      ? (State.LastValidatedUtc is null
                        ? $"The license key could not be verified for {LicenseConstants.UnverifiedGraceDays} days" + MessageSuffix()
                        : "License key invalid" + MessageSuffix())
                      : "No license";
            }
        }
    }

    private string ExpiryText()
    {
        var expires = State.ExpiresUtc;
        return expires is null || expires == DateTime.MinValue || expires.Value.Year >= 2100
          ? ""
          : $", valid until {expires:yyyy-MM-dd}";
    }

    private string MessageSuffix() => string.IsNullOrWhiteSpace(State.Message) ? "" : " (" + State.Message + ")";

    /// <summary>
    /// Check the key right away. The answer, or the failure to get one, is saved.
    /// </summary>
    public Task<LicenseStatus> ValidateAsync(CancellationToken ct = default)
    {
        TakeOverFile();
        return ValidateCoreAsync(ct);
    }

    private async Task<LicenseStatus> ValidateCoreAsync(CancellationToken ct)
    {
        if (!State.HasKey)
        {
            RaiseChanged();
            return Status;
        }

        // Validate the exact key that was submitted; a state or key replaced while the request
        // was in flight wins over this answer.
        var state = State;
        var sent = state.LicenseKey!;
        // Setting this before the request means a failure leaves it newer than LastValidatedUtc,
        // which TickAsync reads as not current.
        state.LastAttemptUtc = _utcNow();

        try
        {
            var result = await _client.ValidateAsync(sent, state.MachineName, state.LicensedTo, _productVersion, ct).ConfigureAwait(false);

            if (!SameValidation(state, sent)) return Status;

            var answered = result.license_status;
            var message = result.license_message;

            // A licensed (1) or expired (3) reply about another product means the key belongs
            // to that product.
            if (answered is 1 or 3)
            {
                var other = LicenseConstants.OtherProductIn(message);

                if (other is not null)
                {
                    // Downgrading the answer to 0 makes the key evaluate as Invalid.
                    answered = 0;
                    message = $"This key is for {other}, not for RalteVia Job Timeline";
                }
            }

            state.ServiceStatus = answered;
            state.Message = message;

            // An expiry is kept only for answers 1 or 3, and only with a year after 1900.
            // SpecifyKind marks the value as UTC without shifting its clock time.
            state.ExpiresUtc = answered is 1 or 3
               ? (result.license_expirationdate is { Year: > 1900 } expires ? DateTime.SpecifyKind(expires, DateTimeKind.Utc) : null)
               : null;

            // A blank licensed_to keeps the earlier name.
            if (!string.IsNullOrWhiteSpace(result.licensed_to)) state.LicensedTo = result.licensed_to;

            state.LastValidatedUtc = _utcNow();
            // A confirmed key ends any offline grace. Other answers leave the grace start as it
            // was.
            if (answered == 1) state.GraceStartedUtc = null;
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A newer state or key won the race; this failure is not about it.
            if (!SameValidation(state, sent)) return Status;

            // Offline or service down: keep running on the previous answer.
            state.Message = e is OperationCanceledException ? "License service not reachable: no answer within the time limit" : "License service not reachable: " + e.Message;

            // A key that was never confirmed starts its grace once, from when it was entered.
            state.GraceStartedUtc ??= state.LastValidatedUtc is null ? state.LicenseKey is not null ? state.KeyEnteredUtc ?? _utcNow() : _utcNow() : (DateTime?)null;
        }

        // This runs after a reply and after a failure alike, so the marker follows the grace
        // start.
        RecordGrace();
        Save();
        return Status;
    }

    /// <summary>
    /// Accept a key typed or pasted by the user. Validation is attempted immediately; if the
    /// service is unreachable the key is kept and counts for a few days while verification is
    /// retried.
    /// </summary>
    public Task<LicenseStatus> ApplyKeyAsync(string key, CancellationToken ct = default)
    {
        // The key is trimmed so pasted whitespace does not fail the parse. parsed.ToString() gives
        // the lower-case hyphenated form, so the same key in braces or upper case is not treated
        // as new.
        key = key.Trim();
        // The service requires a GUID.
        if (!Guid.TryParse(key, out var parsed))
            throw new ArgumentException("A license key looks like 12345678-1234-1234-1234-123456789abc.");
        var normalised = parsed.ToString();

        // Re-entering the current key keeps its validation history and KeyEnteredUtc, so its grace
        // is not restarted.
        if (!string.Equals(normalised, State.LicenseKey, StringComparison.OrdinalIgnoreCase))
        {
            State.LicenseKey = normalised;
            State.KeyEnteredUtc = _utcNow();
            State.Unreadable = false;          // entering a key is a way out of a damaged store
            State.LastValidatedUtc = null;
            State.ServiceStatus = 0;
            State.ExpiresUtc = null;
            State.Message = null;
            State.MachineName = Environment.MachineName;
        }

        return ValidateCoreAsync(ct);
    }

    public void RemoveKey()
    {
        State.LicenseKey = null;
        State.KeyEnteredUtc = null;
        State.LastValidatedUtc = null;
        State.ServiceStatus = 0;
        State.ExpiresUtc = null;
        State.LicensedTo = null;
        State.Message = null;
        // The trial is not cleared, so without a key it applies again. It is re-homed here if its
        // checksum still holds.
        AdoptTrial();
        Save();
    }

    // ---- Pure logic -------------------------------------------------------

    public static readonly TimeSpan ReverifyEvery = TimeSpan.FromHours(24);

    /// <summary>True while the state and key this validation started with are still current.</summary>
    private bool SameValidation(LicenseState state, string sent)
        => ReferenceEquals(State, state) && string.Equals(state.LicenseKey, sent, StringComparison.OrdinalIgnoreCase);

    public static LicenseStatus Evaluate(LicenseState s, DateTime utcNow)
    {
        if (!s.HasKey) return EvaluateTrial(s, utcNow);

        // A key that does not count leaves a running trial in effect.
        var key = EvaluateKey(s, utcNow);
        // An Invalid key is returned as it is, even while a trial is running.
        return key is LicenseStatus.Expired or LicenseStatus.Deactivated or LicenseStatus.Unverified
            && EvaluateTrial(s, utcNow) == LicenseStatus.Trial
            ? LicenseStatus.Trial
            : key;
    }

    private static LicenseStatus EvaluateKey(LicenseState s, DateTime utcNow)
    {
        if (s.LastValidatedUtc is null)
        {
            // Grace counts from GraceStartedUtc, then KeyEnteredUtc, then now. For example, a key
            // entered exactly 3 days ago is still Unverified, and one second later it is Invalid.
            var since = s.GraceStartedUtc ?? s.KeyEnteredUtc.GetValueOrDefault(utcNow);
            return utcNow - since <= TimeSpan.FromDays(LicenseConstants.UnverifiedGraceDays)
                ? LicenseStatus.Unverified
                : LicenseStatus.Invalid;
        }

        switch (s.ServiceStatus)
        {
            case 2:
                return LicenseStatus.Deactivated;

            case 3:
                return LicenseStatus.Expired;

            case 1:
                // A past expiry overrides a licensed answer. DateTime.MinValue means no end.
                if (s.ExpiresUtc is { } expires && expires != DateTime.MinValue && expires < utcNow)
                    return LicenseStatus.Expired;
                // 30 days after the last successful check, Licensed turns into Unverified, not
                // Invalid.
                return utcNow - s.LastValidatedUtc.Value <= TimeSpan.FromDays(LicenseConstants.OfflineGraceDays)
                    ? LicenseStatus.Licensed
                    : LicenseStatus.Unverified;

            default:
                // This covers 0 and any code the switch does not list.
                return LicenseStatus.Invalid;
        }
    }

    private static LicenseStatus EvaluateTrial(LicenseState s, DateTime utcNow)
    {
        // Unreadable is checked first, because its trial fields cannot be relied on.
        if (s.Unreadable) return LicenseStatus.Tampered;
        if (!s.HasTrial) return LicenseStatus.Invalid;

        // A copied file keeps a valid checksum but fails the machine name check. Evaluation never
        // re-homes a trial; only the mutating paths call AdoptTrial.
        if (!string.Equals(ComputeTrialChecksum(s.TrialKey, s.MachineName, s.TrialExpiresUtc!.Value), s.TrialChecksum, StringComparison.Ordinal)
            || !string.Equals(s.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Tampered;

        // The expiry instant itself already counts as ended.
        return s.TrialExpiresUtc.Value > utcNow ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
    }

    public static string ComputeTrialChecksum(string? key, string? machineName, DateTime expiresUtc)
    {
        // The "O" format records the Kind: a UTC value ends in "Z" and an Unspecified one does
        // not. The same clock time with a different Kind therefore gives a different checksum.
        var payload = $"{key}/{machineName}/{expiresUtc:O}/{LicenseConstants.ProductName}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    private void Save()
    {
        // An unreadable state is never written, so a damaged file is kept as it is. Skipping the
        // write still clears _saveFailed.
        try { if (!State.Unreadable) _store.Save(State); _saveFailed = false; } catch { _saveFailed = true; }
        RaiseChanged();   // whoever changed the state is told, including the round that failed
    }

    /// <summary>True while the last save failed; the next tick tries again.</summary>
    public bool SaveFailed => _saveFailed;

    private void RaiseChanged()
    {
        if (Changed is null) return;

        // One subscriber's exception must not unwind the caller nor stop the ones behind it.
        foreach (EventHandler observer in Changed.GetInvocationList())
            try { observer(this, EventArgs.Empty); } catch {}
    }
}
