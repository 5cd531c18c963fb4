/*
 * Keeps one ValvaNor auth context as a DPAPI-protected JSON file and hands out counted leases on
 * an in-memory copy. Reads go through AcquireAsync, which loads the file at most once and caches
 * it as a ValvaNorAuthGeneration. SetAsync and ClearAsync each take a mutation reservation, revoke
 * and invalidate the cached generation, change the file, and then release the reservation. The
 * semaphore _gate guards _reservation, _currentGeneration and _loaded, but it is released between
 * steps so that invalidation callbacks run outside it. While a reservation is held, a read or
 * mutation that arrives fails with InvalidOperationException instead of waiting. Dispose stops new
 * work, invalidates the cache and waits for a mutation already in flight.
 */
using Serilog;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace AlvaTo.Service.Auth;

/// <summary>
/// DPAPI (CurrentUser) store for short-lived ValvaNor auth context.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiValvaNorAuthContextStore : IValvaNorAuthContextStore, IValvaNorAuthSnapshotSource, IDisposable
{
    /// <summary>
    /// Extra entropy for Protect and Unprotect; a blob protected with other entropy, such as null,
    /// fails to unprotect here and is handled as corrupt and deleted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("AlvaTo.ValvaNorAuthContext.v1");

    /// <summary>
    /// Serializes every read and change of _reservation, _currentGeneration and _loaded; mutations
    /// take it several times in short steps instead of holding it across a whole set or clear.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _disposeGate = new();
    private readonly string _path;
    private readonly ILogger _logger;
    /// <summary>
    /// Non-null while a SetAsync or ClearAsync is in progress; accessed through Volatile because
    /// RejectUnavailableBeforeGate checks it before _gate is taken.
    /// </summary>
    private MutationReservation _reservation;
    /// <summary>
    /// Cached decrypted context; null before the first load, and after any mutation or disposal
    /// until PublishSetAsync installs a new one.
    /// </summary>
    private ValvaNorAuthGeneration _currentGeneration;
    /// <summary>
    /// Per-thread chain of stores whose invalidation callbacks are running on this thread, so
    /// Dispose can detect being called from inside one.
    /// </summary>
    [ThreadStatic]
    private static InvalidationDispatchFrame s_invalidationDispatch;
    /// <summary>
    /// Created by the first Dispose call; later callers block on its task and see its outcome.
    /// </summary>
    private TaskCompletionSource _disposeCompletion;
    /// <summary>
    /// Once true, AcquireAsync never reads the file again and the cache alone decides the result;
    /// set after a load that found no file, succeeded or met bad data, and by every mutation and by
    /// disposal.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set to 1 by DisposeCore; steps already past the gate still see it and fail with
    /// ObjectDisposedException.
    /// </summary>
    private int _shutdownRequested;

    public DpapiValvaNorAuthContextStore(ILogger logger, string? pathOverride = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _path = pathOverride ?? DefaultPath();
    }

    public static string DefaultPath()
    {
        // Service runs as LocalSystem; LOCALAPPDATA for LocalSystem resolves to
        // C:\Windows\System32\config\systemprofile\AppData\Local. To land in a user-readable
        // location we use the machine-wide ProgramData path. Token is still DPAPI
        // CurrentUser-bound, so ProgramData is safe.
        var baseDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var dir = Path.Combine(baseDir, "AlvaTo");
        EnsureSecureDirectory(dir);
        return Path.Combine(dir, "valvanor-auth.bin");
    }

    /// <summary>
    /// Creates or takes over the folder and gives it an explicit ACL: SYSTEM and administrators
    /// full control, Users read and execute, all inherited by files and subfolders.
    /// </summary>
    internal static void EnsureSecureDirectory(string dir)
    {
        // Windows ACLs exist only on Windows; elsewhere the folder is created as it is.
        if (!OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(dir);
            return;
        }
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var security = new DirectorySecurity();
        // Blocks inheritance from the parent and keeps none of the inherited rules, so only the
        // three rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(
            system, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            admins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        var info = new DirectoryInfo(dir);
        if (!info.Exists)
        {
            info.Create(security);
        }
        info.Refresh();
        // Refresh first so the attributes describe the folder as it exists now, including one
        // another process created; a junction or symbolic link is refused before the ACL is
        // applied through it.
        if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            throw new UnauthorizedAccessException("The ValvaNor auth directory is a reparse point.");
        }
        // A folder that another account created first is taken over, so from here on only SYSTEM
        // and administrators can write in it.
        security.SetOwner(admins);
        info.SetAccessControl(security);
    }

    /// <summary>
    /// Null checks, validation and the cancellation check run synchronously, so a malformed context
    /// or cancelled token throws from the call itself rather than from the returned task.
    /// </summary>
    public Task SetAsync(ValvaNorAuthContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        Validate(context);
        cancellationToken.ThrowIfCancellationRequested();
        return SetCoreAsync(context, cancellationToken);
    }

    public async Task<ValvaNorAuthContext?> GetAsync(CancellationToken cancellationToken)
    {
        // The lease is held only long enough to copy out the context; null means nothing is
        // stored, and a generation revoked between acquiring and reading throws.
        using var lease = await AcquireAsync(cancellationToken).ConfigureAwait(false);
        return lease?.RequireCurrent();
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ClearCoreAsync(cancellationToken);
    }

    /// <summary>
    /// Forwards to AcquireAsync; the caller owns the returned lease and must dispose it before the
    /// generation can drain.
    /// </summary>
    async Task<ValvaNorAuthSnapshotLease?> IValvaNorAuthSnapshotSource.AcquireAsync(
        CancellationToken cancellationToken)
    {
        return await AcquireAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a new lease on the cached context, loading it from disk on first use; returns null
    /// when no context is stored or the file could not be decrypted or validated.
    /// </summary>
    internal async Task<ValvaNorAuthSnapshotLease?> AcquireAsync(
        CancellationToken cancellationToken)
    {
        // Fails fast without waiting when disposed or mid-mutation; both checks repeat once the
        // gate is held, because state can change while waiting.
        RejectUnavailableBeforeGate();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        byte[]? cipher = null;
        byte[]? plain = null;
        try
        {
            ThrowIfShutdown();
            RejectReserved();
            cancellationToken.ThrowIfCancellationRequested();
            // A cached generation is never reloaded from disk; a revoked one gives no lease, which
            // is reported as an exception rather than as an empty store.
            if (_currentGeneration is not null)
            {
                return _currentGeneration.TryAcquire()
                    ?? throw new InvalidOperationException(
                        "ValvaNor login credentials are no longer current.");
            }
            // Marks the store loaded even when the file is missing, so a file that appears later
            // is not read by this instance.
            if (_loaded || !File.Exists(_path))
            {
                _loaded = true;
                return null;
            }

            try
            {
                // I/O errors here are not caught below, so _loaded stays false and the next call
                // retries the read.
                cipher = await File.ReadAllBytesAsync(_path, cancellationToken)
                    .ConfigureAwait(false);
                plain = ProtectedData.Unprotect(
                    cipher,
                    Entropy,
                    DataProtectionScope.CurrentUser);
                var context = JsonSerializer.Deserialize<ValvaNorAuthContext>(plain)
                    ?? throw new CryptographicException(
                        "Protected ValvaNor auth context is empty.");
                Validate(context);
                // Disposal or cancellation during the read discards the decrypted context without
                // caching it.
                ThrowIfShutdown();
                cancellationToken.ThrowIfCancellationRequested();
                var generation = ValvaNorAuthGeneration.Create(context);
                _currentGeneration = generation;
                _loaded = true;
                return generation.TryAcquire();
            }
            catch (Exception ex) when (
                ex is CryptographicException or JsonException or InvalidDataException)
            {
                // Undecryptable or invalid content is deleted and remembered as loaded, so later
                // calls return null without retrying; a JSON null is turned into a
                // CryptographicException above and lands here too.
                _currentGeneration = null;
                _loaded = true;
                TryDelete(_path);
                _logger.Warning(ex,
                    "ValvaNor auth context could not be decrypted or validated; protected snapshot removed");
                return null;
            }
        }
        finally
        {
            // Zero both buffers on every exit path, including failures, before the gate is
            // released to other callers.
            Clear(cipher);
            Clear(plain);
            _gate.Release();
        }
    }

    public void Dispose()
    {
        // Invalidation callbacks run synchronously on the dispatching thread; disposing from one
        // would wait on the mutation or disposal that is running the callback and never return, so
        // it throws instead.
        if (IsDispatchingInvalidationOnCurrentThread())
        {
            throw new InvalidOperationException(
                "The ValvaNor auth store cannot be disposed from its invalidation callback.");
        }
        Task ownerCompletion;
        TaskCompletionSource? owner = null;
        // Only the first caller becomes the owner that runs DisposeCore; later or concurrent
        // callers block until it finishes and rethrow its exception, if any.
        lock (_disposeGate)
        {
            if (_disposeCompletion is null)
            {
                owner = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _disposeCompletion = owner;
            }
            ownerCompletion = _disposeCompletion.Task;
        }
        if (owner is null)
        {
            ownerCompletion.GetAwaiter().GetResult();
            return;
        }

        try
        {
            DisposeCore();
            owner.TrySetResult();
        }
        catch (Exception ex)
        {
            // Waiting callers see the same failure through the shared task.
            owner.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Order: reserve and revoke the old generation, run its invalidation callbacks with no lock
    /// held, write the file, publish the new generation, then release the reservation even when a
    /// step throws.
    /// </summary>
    private async Task SetCoreAsync(
        ValvaNorAuthContext context,
        CancellationToken cancellationToken)
    {
        var reservation = await BeginMutationAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DispatchInvalidation(reservation.RevokedGeneration);
            await PersistSetAsync(context, reservation, cancellationToken).ConfigureAwait(false);
            _logger.Information(
                "ValvaNor auth context stored (refresh={HasRefresh}, mint={HasMint}, tenant={HasTenant})",
                !string.IsNullOrWhiteSpace(context.RefreshToken),
                !string.IsNullOrWhiteSpace(context.ActivationMintToken),
                !string.IsNullOrWhiteSpace(context.TenantId));
            // Reached only after the file write succeeded, so readers never get a context that
            // failed to persist.
            await PublishSetAsync(context, reservation, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            await EndMutationAsync(reservation).ConfigureAwait(false);
        }
    }

    private async Task ClearCoreAsync(CancellationToken cancellationToken)
    {
        var reservation = await BeginMutationAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DispatchInvalidation(reservation.RevokedGeneration);
            // The gate is retaken without the caller's token and cancellation is checked once it
            // is held; a cancelled clear leaves the file in place and still releases the
            // reservation in the outer finally.
            await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                RequireReservation(reservation);
                ThrowIfShutdown();
                cancellationToken.ThrowIfCancellationRequested();
                TryDelete(_path);
                // A temp file left by an interrupted PersistSetAsync is removed as well.
                TryDelete(_path + ".tmp");
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            await EndMutationAsync(reservation).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Takes the reservation and revokes the cached generation in one gate-held step, so no reader
    /// can get a new lease on the old context once the mutation begins.
    /// </summary>
    private async Task<MutationReservation> BeginMutationAsync(
        CancellationToken cancellationToken)
    {
        RejectUnavailableBeforeGate();
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ThrowIfShutdown();
            RejectReserved();
            cancellationToken.ThrowIfCancellationRequested();
            // Existing leases on the revoked generation stay valid objects; their holders learn of
            // the change through RequireCurrent or the invalidation token dispatched next.
            var revoked = _currentGeneration;
            _currentGeneration = null;
            _loaded = true;
            revoked?.Revoke();
            var reservation = new MutationReservation(revoked);
            Volatile.Write(ref _reservation, reservation);
            return reservation;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes the encrypted JSON to the path plus .tmp and then moves it over the target, so the
    /// target file is replaced whole rather than written in place.
    /// </summary>
    private async Task PersistSetAsync(
        ValvaNorAuthContext context,
        MutationReservation reservation,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        byte[]? plain = null;
        byte[]? cipher = null;
        var tempPath = _path + ".tmp";
        try
        {
            RequireReservation(reservation);
            ThrowIfShutdown();
            cancellationToken.ThrowIfCancellationRequested();
            plain = JsonSerializer.SerializeToUtf8Bytes(context);
            cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            await File.WriteAllBytesAsync(tempPath, cipher, cancellationToken)
                .ConfigureAwait(false);
            File.Move(tempPath, _path, overwrite: true);
            // Checked again after the move: the file is already replaced, but a shutdown or
            // cancellation here makes SetAsync fail before PublishSetAsync installs the context.
            ThrowIfShutdown();
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            Clear(cipher);
            Clear(plain);
            // After a successful move the temp file no longer exists; after a failure this removes
            // a partial write.
            TryDelete(tempPath);
            _gate.Release();
        }
    }

    private async Task PublishSetAsync(
        ValvaNorAuthContext context,
        MutationReservation reservation,
        CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            RequireReservation(reservation);
            ThrowIfShutdown();
            cancellationToken.ThrowIfCancellationRequested();
            // The new generation gets a fresh number and no leases; _loaded stays true so the
            // cache, not the file, answers later reads.
            _currentGeneration = ValvaNorAuthGeneration.Create(context);
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Clears the reservation only if it is still this one, then signals its Completion after the
    /// gate is released, so DisposeCore never disposes the gate while this step still needs it.
    /// </summary>
    private async Task EndMutationAsync(MutationReservation reservation)
    {
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            if (ReferenceEquals(Volatile.Read(ref _reservation), reservation))
            {
                Volatile.Write(ref _reservation, null);
            }
        }
        finally
        {
            _gate.Release();
            reservation.Completion.TrySetResult();
        }
    }

    /// <summary>
    /// Shutdown order: set the flag so new callers fail, revoke the cache under the gate, dispatch
    /// invalidation with no lock, wait for any in-flight mutation, and only then dispose the gate
    /// its remaining steps still use.
    /// </summary>
    private void DisposeCore()
    {
        // Mutation steps that take the gate after this point throw ObjectDisposedException and
        // fall through to EndMutationAsync.
        Interlocked.Exchange(ref _shutdownRequested, 1);
        _gate.Wait();
        MutationReservation? reservation;
        ValvaNorAuthGeneration? generation;
        try
        {
            reservation = Volatile.Read(ref _reservation);
            generation = _currentGeneration;
            _currentGeneration = null;
            _loaded = true;
            generation?.Revoke();
        }
        finally
        {
            _gate.Release();
        }

        List<Exception>? failures = null;
        try
        {
            DispatchInvalidation(generation);
        }
        catch (Exception ex)
        {
            (failures ??= new()).Add(ex);
        }
        try
        {
            // Blocks synchronously until the mutation running at this time has finished
            // EndMutationAsync.
            reservation?.Completion.Task.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            (failures ??= new()).Add(ex);
        }
        _gate.Dispose();
        // Failures from both steps are collected so the gate is disposed regardless; one failure
        // is rethrown as is, two as an AggregateException.
        if (failures?.Count == 1)
        {
            throw failures[0];
        }
        if (failures is not null)
        {
            throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// A frame is pushed before the callbacks and the previous one restored afterwards, even on
    /// exceptions, so nested dispatches for other stores on the same thread stay tracked.
    /// </summary>
    private void DispatchInvalidation(ValvaNorAuthGeneration? generation)
    {
        if (generation is null)
        {
            return;
        }
        var previous = s_invalidationDispatch;
        s_invalidationDispatch = new(this, previous);
        try
        {
            generation.DispatchInvalidation();
        }
        finally
        {
            s_invalidationDispatch = previous;
        }
    }

    /// <summary>
    /// Walks the whole chain, so this store is found even when another store's dispatch is nested
    /// inside its own.
    /// </summary>
    private bool IsDispatchingInvalidationOnCurrentThread()
    {
        for (var current = s_invalidationDispatch; current is not null; current = current.Parent)
        {
            if (ReferenceEquals(current.Store, this))
            {
                return true;
            }
        }
        return false;
    }

    private void RejectUnavailableBeforeGate()
    {
        ThrowIfShutdown();
        RejectReserved();
    }

    /// <summary>
    /// A pending mutation makes reads and other mutations fail immediately rather than queue behind
    /// it.
    /// </summary>
    private void RejectReserved()
    {
        if (Volatile.Read(ref _reservation) is not null)
        {
            throw new InvalidOperationException(
                "A ValvaNor auth mutation is already reserved.");
        }
    }

    /// <summary>
    /// Each later step of a mutation confirms that _reservation still holds this reservation before
    /// touching state or the file.
    /// </summary>
    private void RequireReservation(MutationReservation reservation)
    {
        if (!ReferenceEquals(Volatile.Read(ref _reservation), reservation))
        {
            throw new InvalidOperationException(
                "The ValvaNor auth mutation reservation was lost.");
        }
    }

    private void ThrowIfShutdown() => ObjectDisposedException.ThrowIf(
        Volatile.Read(ref _shutdownRequested) != 0,
        this);

    /// <summary>
    /// AccessToken must be non-blank and at most 16384 characters; RefreshToken and
    /// ActivationMintToken may be null but not blank or longer; TenantId may be null or up to 128
    /// characters. Example: RefreshToken "" is rejected while null passes.
    /// </summary>
    private static void Validate(ValvaNorAuthContext context)
    {
        if (!IsSafeCredential(context.AccessToken)
            || !IsOptionalSafeCredential(context.RefreshToken)
            || !IsOptionalSafeCredential(context.ActivationMintToken)
            || context.TenantId?.Length > 128)
        {
            throw new InvalidDataException("ValvaNor auth context is malformed.");
        }
    }

    private static bool IsSafeCredential(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 16384;

    private static bool IsOptionalSafeCredential(string? value) =>
        value is null || IsSafeCredential(value);

    private static void Clear(byte[]? buffer)
    {
        if (buffer is not null)
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// I/O and access errors are swallowed; deleting a file that does not exist is not an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // Best-effort cleanup.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Marks one in-flight SetAsync or ClearAsync; RevokedGeneration is the generation it
    /// displaced, and Completion is signalled by EndMutationAsync for DisposeCore to wait on.
    /// </summary>
    private sealed class MutationReservation
    {
        public MutationReservation(ValvaNorAuthGeneration? revokedGeneration)
        {
            RevokedGeneration = revokedGeneration;
            Completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        internal ValvaNorAuthGeneration? RevokedGeneration { get; }
        internal TaskCompletionSource Completion { get; }
    }

    /// <summary>
    /// One link in the per-thread stack of stores currently dispatching invalidation.
    /// </summary>
    private sealed class InvalidationDispatchFrame
    {
        public InvalidationDispatchFrame(
            DpapiValvaNorAuthContextStore store,
            InvalidationDispatchFrame? parent)
        {
            Store = store;
            Parent = parent;
        }

        internal DpapiValvaNorAuthContextStore Store { get; }
        internal InvalidationDispatchFrame? Parent { get; }
    }
}
