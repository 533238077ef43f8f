/*
 * Tracks whether this PC runs the Pro or Free edition and meters Free captures per local calendar
 * day, keeping both in one JSON license file. LoadAsync must run first: it reads the file, grants
 * Pro only when the stored key verifies and its recorded machine id matches this PC, and resets a
 * stale usage date. ActivateAsync verifies a key offline, asks the activation client, and only
 * then records the key; DeactivateAsync notifies the client on a best-effort basis and clears the
 * key. The mutable state (_store, _payload) is changed under _gate, and Changed is raised after
 * that lock is released.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PageCaptureStudio.Core.Branding;
using PageCaptureStudio.Core.Licensing;
using PageCaptureStudio.Core.Services;

namespace PageCaptureStudio.Infrastructure;

/// <summary>
/// Free vs. Pro — and daily-capture metering for the Free tier.
///
/// The state lives in <c>AppPaths.LicenseFilePath</c>. Daily usage resets on the calendar
/// date (local). Activation is validated offline, bound to this PC's id, and then reported
/// to the activation client; deactivation releases that seat.
///
/// The capacity check and the charge are one operation in <see cref="TryConsumeCapture"/>,
/// done under a single lock, so the check can never disagree with the charge.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    /// <summary>
    /// Free captures allowed per local calendar day; TryConsumeCapture refuses once the day's count
    /// reaches this, so the 11th attempt of a day fails.
    /// </summary>
    private const int DailyLimit = 10;

    private readonly AppPaths _paths;
    private readonly IMachineIdentity _machine;
    private readonly IActivationClient _activation;
    private readonly IAppLog _log;
    private readonly object _gate = new();

    /// <summary>
    /// Persisted state; LoadAsync replaces it as a whole, and the other methods change it in place
    /// under _gate.
    /// </summary>
    private LicenseStore _store = new();
    /// <summary>
    /// Set only by ActivateAsync or LoadAsync after a successful entitlement check; IsPro depends
    /// on nothing else.
    /// </summary>
    private LicensePayload? _payload;           // non-null when activation verifies (Pro)

    public LicenseService(AppPaths paths, IMachineIdentity machine, IActivationClient activation, IAppLog log)
    {
        _paths = paths;
        _machine = machine;
        _activation = activation;
        _log = log;
    }

    public event EventHandler? Changed;

    public int FreeDailyLimit => DailyLimit;
    public bool IsPro => _payload is not null;
    public string MachineId => _machine.GetFriendlyId();
    public LicenseState State
    {
        get
        {
            lock (_gate)
            {
                // With no verified payload, any stored key and date are ignored, so a license file
                // copied from another PC still reports Free here.
                if (_payload is null)
                {
                    return LicenseState.Free(_machine.GetFriendlyId());
                }

                // Pro state is rebuilt from the stored key and activation time on each read; a
                // missing or unparseable ActivatedUtc becomes null through ParseDate.
                return new LicenseState
                {
                    Edition = LicenseEdition.Pro,
                    MachineId = _machine.GetFriendlyId(),
                    MaskedKey = LicenseKey.Mask(_store.Key),
                    Email = _payload.Email ?? string.Empty,
                    ActivatedUtc = ParseDate(_store.ActivatedUtc)
                };
            }
        }
    }
    public int CapturesUsedToday
    {
        // A count from an earlier date reads as 0 without writing anything; the stored record
        // itself is reset later by the next consume or load.
        get { lock (_gate) return TodayCount(); }
    }
    public int CapturesRemainingToday
    {
        // Pro reports int.MaxValue to mean unlimited; Max(0, ...) keeps the result from going
        // negative if a stored count is above the limit, e.g. a count of 12 gives 0 rather than
        // -2.
        get { lock (_gate) return IsPro ? int.MaxValue : Math.Max(0, DailyLimit - TodayCount()); }
    }

    /// <summary>
    /// Pro captures get no watermark; Free captures get the Free watermark carrying the default
    /// branding's name.
    /// </summary>
    public WatermarkOptions? WatermarkForNewCaptures()
        => IsPro ? null : WatermarkOptions.ForFree(AppBranding.Default.ProductName);

    /// <summary>
    /// Check and charge happen under one lock, so two concurrent captures cannot both take the last
    /// slot: with 9 used, the first caller sees 9, writes 10 and succeeds, and the second sees 10
    /// and is refused.
    /// </summary>
    public bool TryConsumeCapture(out string? reason)
    {
        reason = null;
        lock (_gate)
        {
            // Pro never charges or saves, and it raises no Changed event.
            if (IsPro) return true;
            int used = TodayCount();
            if (used >= DailyLimit)
            {
                reason = $"Free daily limit reached ({DailyLimit} screenshots/day). " +
                         "Upgrade to the paid version for unlimited captures with no watermark.";
                return false;
            }
            // Writing today's date together with used + 1 rolls a stale record over: a record from
            // yesterday holding 10 gives used = 0, so it becomes today's date with count 1.
            _store.Usage.Date = Today();
            _store.Usage.Count = used + 1;
            // Saved synchronously while the lock is held, so the file matches the counter; a write
            // failure is only logged, and the in-memory charge stays.
            SaveQuietly();
        }
        // Handlers run after the lock is released and see the new count.
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Steps run in order: an offline signature check of the key, then the activation client with
    /// the whitespace-stripped key and this PC's raw machine id, and only then a change of state. A
    /// failure at either stage returns the current, unchanged State with the error message.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken ct = default)
    {
        if (!LicenseKey.TryVerifyEntitlement(key, out var payload, out var error))
        {
            return new ActivationResult(false, error!, State);
        }

        var machineId = _machine.GetMachineId();
        var outcome = await _activation.ActivateAsync(NormalizeKey(key), machineId, ct).ConfigureAwait(false);
        if (!outcome.Success)
        {
            return new ActivationResult(false, outcome.Message, State);
        }

        lock (_gate)
        {
            // The stored key is the whitespace-stripped form, the same one sent to the client and
            // later to DeactivateAsync.
            _store.Key = NormalizeKey(key);
            _store.Email = payload.Email;
            // LoadAsync compares this recorded id on later runs, which binds Pro to this PC.
            _store.ActivatedMachineId = machineId;
            // The round-trip "O" format lets ParseDate read the value back for State.ActivatedUtc.
            _store.ActivatedUtc = DateTimeOffset.UtcNow.ToString("O");
            _payload = payload;
        }
        // SaveAsync takes its own snapshot under the lock; it only logs failures, so Pro still
        // holds for this run even if the file was not written.
        await SaveAsync(ct).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        _log.Info("License activated (Pro).");

        return new ActivationResult(true, "Thanks! The paid version is now unlocked on this PC.", State);
    }

    /// <summary>
    /// A client error is logged and local state is cleared anyway, so the PC returns to Free even
    /// when the client cannot be reached.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        string? key;
        // The key is read under the lock and the client call is made outside it, because a lock
        // cannot span an await.
        lock (_gate) key = _store.Key;
        if (!string.IsNullOrWhiteSpace(key))
        {
            try { await _activation.DeactivateAsync(key, _machine.GetMachineId(), ct).ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn("Could not notify the server of deactivation.", ex); }
        }

        // Usage is left untouched, so today's Free count carries on after deactivation.
        lock (_gate)
        {
            _store.Key = null;
            _store.Email = null;
            _store.ActivatedMachineId = null;
            _store.ActivatedUtc = null;
            _payload = null;
        }
        await SaveAsync(ct).ConfigureAwait(false);
        Changed?.Invoke(this, EventArgs.Empty);
        _log.Info("License deactivated (back to Free).");
    }

    /// <summary>
    /// Until this runs, _store is empty and the edition reads as Free.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        _paths.EnsureAppDataFolders();
        LicenseStore store;
        try
        {
            if (File.Exists(_paths.LicenseFilePath))
            {
                await using var stream = File.OpenRead(_paths.LicenseFilePath);
                // A JSON null document yields a fresh store; any read or parse error goes to the
                // catch, which also starts Free with zero usage.
                store = await JsonSerializer.DeserializeAsync<LicenseStore>(stream, Json, ct).ConfigureAwait(false)
                        ?? new LicenseStore();
            }
            else
            {
                store = new LicenseStore();
            }
        }
        catch (Exception ex)
        {
            _log.Warn("License file was unreadable; starting on the Free tier.", ex);
            store = new LicenseStore();
        }

        lock (_gate)
        {
            _store = store;
            // Replaces a Usage that came back null from the file, so later reads of Usage.Date
            // cannot throw.
            _store.Usage ??= new UsageRecord();
            // Pro is not carried over from before the reload; the file below has to earn it again.
            _payload = null;
            // A stored key only earns Pro if (a) its signature still verifies and (b) it
            // was activated on THIS machine. A license file copied from another PC does not.
            if (LicenseKey.NormalizeId(_store.ActivatedMachineId) ==
                    LicenseKey.NormalizeId(_machine.GetMachineId()) &&
                !string.IsNullOrWhiteSpace(_store.Key) &&
                LicenseKey.TryVerifyEntitlement(_store.Key, out var payload, out _))
            {
                _payload = payload;
            }
            // Roll the daily counter over if the day changed since last run.
            if (_store.Usage.Date != Today())
            {
                _store.Usage.Date = Today();
                _store.Usage.Count = 0;
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Usage from any earlier date counts as 0, so the limit resets at local midnight without a
    /// timer.
    /// </summary>
    private int TodayCount()
        => _store.Usage.Date == Today() ? _store.Usage.Count : 0;

    /// <summary>
    /// Local date as yyyy-MM-dd; comparing these strings is how each day boundary is detected, e.g.
    /// a record dated the 3rd is stale once the clock reads the 4th.
    /// </summary>
    private static string Today() => DateTime.Now.ToString("yyyy-MM-dd");

    /// <summary>
    /// Removes whitespace anywhere in the key, so a key pasted with spaces or line breaks becomes
    /// one token; null becomes empty.
    /// </summary>
    private static string NormalizeKey(string? key)
        => new((key ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());

    private static DateTimeOffset? ParseDate(string? s)
        => DateTimeOffset.TryParse(s, out var d) ? d : null;

    // ------------------------------------------------------------------ persistence

    private async Task SaveAsync(CancellationToken ct)
    {
        // Cloned under the lock so serialization, which awaits, works on a stable copy while other
        // calls go on changing _store.
        LicenseStore snapshot;
        lock (_gate) snapshot = _store.Clone();
        try
        {
            // Written to a sibling temp file first and then swapped in, so a failure mid-write
            // leaves the previous license file in place.
            var tmp = _paths.LicenseFilePath + ".tmp";
            await using (var stream = File.Create(tmp))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, Json, ct).ConfigureAwait(false);
            }
            ReplaceFile(tmp, _paths.LicenseFilePath);
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to save license file.", ex);
        }
    }

    /// <summary>
    /// Synchronous save used inside the lock in TryConsumeCapture; it serializes _store directly
    /// rather than a clone because the caller already holds _gate.
    /// </summary>
    private void SaveQuietly()
    {
        try
        {
            var tmp = _paths.LicenseFilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_store, Json));
            ReplaceFile(tmp, _paths.LicenseFilePath);
        }
        catch (Exception ex)
        {
            _log.Warn("Failed to persist daily usage.", ex);
        }
    }

    private static void ReplaceFile(string tmp, string target)
    {
        // File.Replace needs an existing target, so the first save moves the temp file into place
        // instead.
        if (File.Exists(target)) File.Replace(tmp, target, destinationBackupFileName: null);
        else File.Move(tmp, target);
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Serialized shape of the license file; Clone also copies the nested UsageRecord, so a
    /// snapshot shares no mutable object with _store.
    /// </summary>
    private sealed class LicenseStore
    {
        public string? Key { get; set; }
        public string? Email { get; set; }
        public string? ActivatedMachineId { get; set; }
        public string? ActivatedUtc { get; set; }
        public UsageRecord Usage { get; set; } = new();

        public LicenseStore Clone() => new()
        {
            Key = Key,
            Email = Email,
            ActivatedMachineId = ActivatedMachineId,
            ActivatedUtc = ActivatedUtc,
            Usage = new UsageRecord { Date = Usage.Date, Count = Usage.Count }
        };
    }

    private sealed class UsageRecord
    {
        /// <summary>
        /// Empty until first written, so it never equals Today() and the count reads as 0.
        /// </summary>
        public string Date { get; set; } = string.Empty;
        public int Count { get; set; }
    }
}
