using System.Threading;
using AlvaTo.Common.Checkin;
using AlvaTo.Service.Backend;

namespace AlvaTo.Service.Checkin;

/// <summary>Coordinates independently-failing calibration and identity-photo authorities, and owns the atomic
/// once-only new-image receipt. Calibration is authoritative for its response; upload result is best-effort.</summary>
public sealed class CheckinSubmissionService : IDisposable
{
    private readonly CheckinCalibrationStore _store;
    private readonly ICheckinPhotoUploader _photos;
    private readonly ProctoringSessionContext _session;
    private readonly MutableConsentProvider _consent;
    private readonly object _receiptGate = new();
    /// <summary>
    /// The receipt is tied to a consent generation, so a receipt from one consent state is never
    /// reused under another.
    /// </summary>
    private (string SessionId, string ClientId, long ConsentGeneration)? _photoReceipt;
    private bool _disposed;

    public CheckinSubmissionService(CheckinCalibrationStore store, ICheckinPhotoUploader photos,
                                    ProctoringSessionContext session, MutableConsentProvider consent)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _photos = photos ?? throw new ArgumentNullException(nameof(photos));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _consent = consent ?? throw new ArgumentNullException(nameof(consent));
        // Eager reconciliation on changes from both authorities avoids retaining a receipt from a mismatched scope
        // until the next attempt. Races are still checked again at every decision edge.
        _session.Changed += OnReceiptScopeChanged;
        _consent.Changed += OnReceiptConsentChanged;
    }

    public bool HasAcceptedPhoto(string sessionId, string clientId)
    {
        lock (_receiptGate)
        {
            ReconcileReceipt();
            return _photoReceipt.HasValue && _photoReceipt.Value.SessionId == sessionId && _photoReceipt.Value.ClientId == clientId;
        }
    }

    public async Task<CheckinSubmissionResult> SubmitAsync(CheckinSubmission submission, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(submission);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ct.ThrowIfCancellationRequested();

        // Session and consent generations are captured once. Every SameOwner check compares
        // against these values.
        var owner = _session.GetSnapshot();
        long consentGeneration = _consent.GetSnapshot().Generation;
        if (!Matches(owner.Session, submission))
            return Rejected("session_mismatch");

        bool SameOwner() { var current = _session.GetSnapshot(); return current.Generation == owner.Generation && Matches(current.Session, submission) && _consent.GetSnapshot().Generation == consentGeneration; }

        // Cancelled only when session or consent moves away from the captured owner, which aborts
        // an in-flight upload.
        using var changed = new CancellationTokenSource();
        void CancelIfSuperseded()
        {
            if (SameOwner()) return;
            // A handler can still run after the using block has disposed this source, so that race
            // is tolerated.
            try { changed.Cancel(); } catch (ObjectDisposedException) { }
        }
        void OnScopeChanged(object? sender, EventArgs args) => CancelIfSuperseded();
        void OnConsentChanged(object? sender, ConsentChangedEventArgs args) => CancelIfSuperseded();

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, changed.Token);
        _session.Changed += OnScopeChanged;
        _consent.Changed += OnConsentChanged;
        try
        {
            // This re-check after subscribing covers any change that landed between the capture
            // above and the handler attach.
            if (!SameOwner()) return Rejected("scope_changed");

            // A photo transport failure must not suppress or roll back baseline data, while a calibration
            // rejection still honestly yields a failed overall submission.
            CheckinCalibrationApplyResult calibration = _store.TryApply(submission);
            // The snapshot is captured right after applying, so a later replacement by another
            // submission can be detected.
            CheckinCalibrationSnapshot appliedReference = _store.Current;
            // A submission without a new photo reuses the accepted receipt instead of uploading. An explicit photo is
            // always uploaded, even when its bytes are identical to the previously accepted image.
            CheckinPhotoUploadResult photo = string.IsNullOrWhiteSpace(submission.IdentityPhotoBase64) &&
                                             HasAcceptedPhoto(submission.SessionId, submission.ClientId)
                ? new CheckinPhotoUploadResult(true, "previously_uploaded")
                : await _photos.UploadAsync(submission.SessionId, submission.ClientId, submission.IdentityPhotoBase64, linked.Token).ConfigureAwait(false);
            // Caller cancellation during the upload propagates and is never reported as a result.
            ct.ThrowIfCancellationRequested();
            if (!SameOwner()) return Rejected("scope_changed");

            // The receipt is recorded only while the same session and consent generation still hold.
            if (photo.Ok)
            {
                lock (_receiptGate)
                {
                    // Rechecked under the same lock the consent handler uses, so a concurrent
                    // clear cannot be overwritten by a stale receipt.
                    if (!SameOwner()) return Rejected("scope_changed");
                    _photoReceipt = (submission.SessionId, submission.ClientId, consentGeneration);
                }
            }

            // Calibration counts as accepted only if the store still holds the record this submission applied.
            bool accepted = calibration.Accepted && ReferenceEquals(appliedReference, _store.Current);
            // An accepted calibration that was since superseded is reported as
            // calibration_changed, with no channels.
            string operationStatus = calibration.Accepted && !accepted ? "calibration_changed" : calibration.Status;
            return new CheckinSubmissionResult(
                photo.Ok, photo.Status,
                accepted, operationStatus,
                accepted ? calibration.Channels : Array.Empty<string>());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !SameOwner())
        {
            return Rejected("scope_changed");
        }
        finally
        {
            // Per-call handlers are always detached, so repeated submissions do not accumulate
            // subscribers.
            _session.Changed -= OnScopeChanged;
            _consent.Changed -= OnConsentChanged;
        }
    }

    private void ReconcileReceipt()
    {
        // Called only under _receiptGate. Clears the receipt on disposal, on a closed or absent
        // session, or on any identity or consent mismatch.
        var current = _session.Current;
        if (_disposed || current is null || !IsOpen(current.State) || _photoReceipt is not { } receipt ||
            receipt.SessionId != current.SessionId || receipt.ClientId != current.ClientId ||
            receipt.ConsentGeneration != _consent.GetSnapshot().Generation)
            _photoReceipt = null;
    }

    private static bool Matches(ProctoringSessionSnapshot? current, CheckinSubmission submission) =>
        current is not null &&
        current.SessionId == submission.SessionId &&
        current.ClientId == submission.ClientId &&
        IsOpen(current.State);

    private static bool IsOpen(string state) =>
        state.Equals("waiting", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("active", StringComparison.OrdinalIgnoreCase) ||
        state.Equals("paused", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both photo and calibration halves report the same failure reason.
    /// </summary>
    private static CheckinSubmissionResult Rejected(string reason) =>
        new(false, reason, false, reason, Array.Empty<string>());

    private void OnReceiptScopeChanged(object? sender, EventArgs args)
    {
        lock (_receiptGate) ReconcileReceipt();
    }

    private void OnReceiptConsentChanged(object? sender, ConsentChangedEventArgs args)
    {
        // Any consent change invalidates the recorded photo receipt.
        lock (_receiptGate) _photoReceipt = null;
    }

    public void Dispose()
    {
        lock (_receiptGate) { _disposed = true; _photoReceipt = null; }
        _session.Changed -= OnReceiptScopeChanged;
        _consent.Changed -= OnReceiptConsentChanged;
    }
}
