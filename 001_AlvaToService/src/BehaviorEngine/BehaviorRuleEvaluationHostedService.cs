using AlvaTo.BehaviorAnalysis;
using AlvaTo.BehaviorAnalysis.Dsl;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Evidence;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Policy;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// Evaluates all enabled behavior rules against the behavior snapshot stream and
/// publishes match envelopes when a rule fires.
/// Rules whose required modalities are not available are not evaluated.
/// Also listens for policy changes so rules can be hot-reloaded without restart.
/// </summary>
public sealed class BehaviorRuleEvaluationHostedService : IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Identical matches are operationally one transition.  Replays and reconnects can
    /// deliver the same envelope twice, so exact duplicates are suppressed for the cooldown
    /// while distinct matches still get through.  The reservation is released when
    /// publication throws, so cancellation or transport failure cannot permanently
    /// suppress the match.
    /// </summary>
    internal static TimeSpan DuplicateMatchCooldown { get; } = TimeSpan.FromSeconds(30);

    private readonly IEventBus _events;
    private readonly PolicyEngine _policy;
    private readonly IEvidenceCollector _evidence;
    private readonly ILogger _logger;
    private readonly TimeProvider _time;
    private List<RuleEvaluation> _evaluators;
    private readonly object _evaluatorLock = new();
    private readonly object _matchSuppressionLock = new();
    private readonly Dictionary<MatchSuppressionKey, DateTimeOffset> _lastPublishedMatches = new();
    private readonly NativeObservationScopes _scopes;
    private NativeObservationScope _scope;
    private long _evidenceGeneration;
    /// <summary>
    /// Until the first snapshot reports availability, every runtime-applicable rule gets an
    /// evaluator.
    /// </summary>
    private BehaviorModality _available = BehaviorModality.All;
    private IDisposable? _subscription;
    private bool _started;
    private bool _disposed;
    private CancellationTokenSource _cts = new();

    public BehaviorRuleEvaluationHostedService(
        IEventBus events,
        PolicyEngine policy,
        IEvidenceCollector evidence,
        ILogger logger,
        NativeObservationScopes scopes,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(logger);
        _scopes = scopes ?? throw new ArgumentNullException(nameof(scopes));

        _events = events;
        _policy = policy;
        _evidence = evidence;
        _logger = logger.ForContext<BehaviorRuleEvaluationHostedService>();
        _time = timeProvider ?? TimeProvider.System;
        _evaluators = CreateEvaluators();
    }

    internal static IReadOnlySet<string> SupportedSignalTypes => BehaviorSignalSamplePolicy.SupportedSignalTypeSet;

    /// <summary>One rule paired with its stateful compiled evaluator instance.</summary>
    private sealed record RuleEvaluation(BehaviorRule Rule, RuleEvaluator Evaluator, BehaviorModality HistoryDependencies, HashSet<string> SignalTypes)
    {
        public Dictionary<string, DateTimeOffset> LastSignalTimes { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Session and consent generations keep matches from different observation scopes apart. Lists
    /// are joined in their given order, so types ["a","b"] give "a,b" and ["b","a"] give a
    /// different key.
    /// </summary>
    private sealed record MatchSuppressionKey(
        long SessionGeneration,
        long ConsentGeneration,
        string RuleId,
        int RuleVersion,
        string MatchedSignalTypes,
        string MatchedStateSequence)
    {
        public static MatchSuppressionKey From(BehaviorEventMatch match, NativeObservationScope scope) =>
            new(scope.SessionGeneration, scope.ConsentGeneration, match.RuleId, match.RuleVersion,
                string.Join(",", match.Evidence.MatchedSignalTypes),
                string.Join(",", match.Evidence.MatchedStateSequence));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Repeated starts are ignored until a stop resets the flag.
        if (_started) return Task.CompletedTask;
        _started = true;

        // Subscription happens only after the rebuild, so the first event already finds the
        // current evaluators.
        _policy.Changed += OnPolicyChanged;
        RebuildEvaluators();
        _subscription = _events.Subscribe(OnEventAsync);
        _logger.Information("BehaviorRuleEvaluationHostedService started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_started) return Task.CompletedTask;

        _subscription?.Dispose();
        _subscription = null;
        _policy.Changed -= OnPolicyChanged;

        _started = false;
        if (!_cts.IsCancellationRequested)
        {
            try { _cts.Cancel(); }
            catch (Exception ex) { _logger.Warning(ex, "BehaviorRuleEvaluationHostedService cancellation failed"); }
        }
        // A fresh source lets a later start run with an uncancelled token.
        _cts.Dispose();
        _cts = new CancellationTokenSource();
        _logger.Information("BehaviorRuleEvaluationHostedService stopped");
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.Warning(ex, "BehaviorRuleEvaluationHostedService dispose failed"); }

        lock (_evaluatorLock)
        {
            // Disposal runs after stop, so no new event can reach these evaluators.
            foreach (RuleEvaluation evaluator in _evaluators) evaluator.Evaluator.Dispose();
            _evaluators.Clear();
        }

        _cts.Dispose();
    }

    private async Task OnEventAsync(RpcEnvelope envelope, CancellationToken ct)
    {
        if (!string.Equals(envelope.Method, "behavior.snapshot", StringComparison.Ordinal) &&
            !string.Equals(envelope.Method, "behavior.stateTransition", StringComparison.Ordinal)) return;

        try
        {
            if (!BehaviorTransitionPayloadPolicy.TryReadTransition(envelope.Params, out BehaviorStateTransition transition))
            {
                _logger.Debug("BehaviorRuleEvaluationHostedService ignored malformed transition envelope id={Id}", envelope.Id);
                return;
            }
            NativeObservationScope? envelopeScope = _scopes.Read(envelope);
            if (envelopeScope is null) return;

            // Matches are gathered under the lock and published after it, so no await happens
            // while the lock is held.
            List<(BehaviorEventMatch Match, RuleEvaluation Evaluation)> matches = [];
            // A snapshot that carries evidence is evaluated at the local clock's time rather than
            // its own timestamp. The availability recheck before publication reads the same clock.
            BehaviorSnapshot snapshot = transition.Snapshot.Evidence is null
                ? transition.Snapshot
                : transition.Snapshot with { Timestamp = _time.GetUtcNow() };
            long generation;

            // Active generation writes and publication intent are one critical section.
            // A stopped capability can finish evaluation compute, but cannot enter after
            // stop/restart and emit an unscoped match.
            lock (_evaluatorLock)
            {
                // Envelopes from an ended scope are dropped before any evaluator state is touched.
                if (!_scopes.IsCurrent(envelopeScope)) return;
                // A new observation scope (reconnect/restart) starts from fresh evaluator
                // state and an empty duplicate-suppression table.
                if (!_scopes.IsCurrent(_scope))
                {
                    foreach (RuleEvaluation obsolete in _evaluators) obsolete.Evaluator.Dispose();
                    _evidenceGeneration++;
                    _available = snapshot.Available;
                    _evaluators = CreateEvaluators();
                    // The suppression lock is taken inside the evaluator lock here and never the
                    // other way round. Keep that order to avoid deadlock.
                    ClearMatchSuppression();
                    _scope = envelopeScope;
                }
                // After a scope reset, _available already equals the snapshot's, so this returns
                // without change.
                RefreshAvailableRules(snapshot.Available);
                generation = _evidenceGeneration;
                // The samples are materialized once so every evaluator filters the same array.
                SignalSample[] samples = BehaviorSignalSamplePolicy.CreateSamples(snapshot).ToArray();
                foreach (RuleEvaluation evaluation in _evaluators)
                {
                    // Evaluate runs only for evaluators that were fed something in this envelope.
                    bool observed = false;
                    // Only genuine state transitions feed state-sequence rules: snapshot
                    // envelopes, availability changes and same-state rows are not observed.
                    if (!envelope.Method.Equals("behavior.snapshot", StringComparison.Ordinal) &&
                        evaluation.Rule.StateSequence.Count > 0 &&
                        transition.Snapshot.Available == snapshot.Available &&
                        transition.To != BehaviorState.None && transition.From != transition.To)
                    {
                        evaluation.Evaluator.Observe(transition);
                        observed = true;
                    }
                    // Samples of a signal type that are not newer than the last one observed
                    // for that type are skipped, so replays and duplicate frames count once.
                    foreach (SignalSample sample in samples.Where(s => evaluation.SignalTypes.Contains(s.Type)))
                    {
                        // A sample whose timestamp equals the last one seen for its type is
                        // skipped. For example, after 10:00:05, another 10:00:05 is dropped and
                        // 10:00:06 is observed.
                        if (evaluation.LastSignalTimes.TryGetValue(sample.Type, out DateTimeOffset previous)
                            && sample.Timestamp <= previous) continue;
                        evaluation.LastSignalTimes[sample.Type] = sample.Timestamp;
                        evaluation.Evaluator.Observe(sample);
                        observed = true;
                    }
                    // Each match keeps its evaluation, so the post-enrichment check can tell
                    // whether that evaluator is still live.
                    if (observed) matches.AddRange(evaluation.Evaluator.Evaluate().Select(match => (match, evaluation)));
                }
            }

            foreach ((BehaviorEventMatch match, RuleEvaluation evaluation) in matches)
            {
                // Cancellation is checked before reserving, so a cancelled pass takes no
                // reservation.
                ct.ThrowIfCancellationRequested();
                _cts.Token.ThrowIfCancellationRequested();
                // The envelope's own scope is used, not the shared field, which another envelope
                // may have replaced.
                if (!TryReserveMatchPublication(match, envelopeScope, out MatchSuppressionKey suppressionKey)) continue;
                try
                {
                    using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
                    CancellationToken operationCt = linked.Token;
                    BehaviorEventMatch enriched = await _evidence.EnrichAsync(match, operationCt).ConfigureAwait(false);
                    // The enrichment result is discarded if cancellation arrived while it ran.
                    operationCt.ThrowIfCancellationRequested();
                    // An evidence provider can finish after reconnect or after a
                    // policy generation change.  Its awaited continuation must observe the
                    // current observation/evaluator generation before publishing a stale claim.
                    lock (_evaluatorLock)
                    {
                        // Publication is dropped if the scope ended, a rebuild bumped the
                        // generation, or this evaluation was removed. It is also dropped if a
                        // modality this rule's history depends on changed between the snapshot and
                        // now. A dropped match is not an exception, so its reservation stays in
                        // the table for the cooldown.
                        if (!_scopes.IsCurrent(envelopeScope) || generation != _evidenceGeneration ||
                            !_evaluators.Contains(evaluation) ||
                            snapshot.Evidence is not null &&
                            ((snapshot.Evidence.AvailableAt(_time.GetUtcNow()) ^ snapshot.Available) &
                            evaluation.HistoryDependencies) != BehaviorModality.None) continue;
                    }
                    RpcEnvelope publication = _scopes.Tag(BehaviorMatchObservationEnvelope.Create(enriched), envelopeScope);
                    await _events.PublishAsync(publication, operationCt).ConfigureAwait(false);
                }
                catch
                {
                    // The reservation is rolled back before rethrowing. The outer handler swallows
                    // the exception when either token was cancelled and logs anything else.
                    ReleaseMatchPublicationReservation(suppressionKey);
                    throw;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _cts.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "BehaviorRuleEvaluationHostedService failed to evaluate transition envelope id={Id}", envelope.Id);
        }
    }

    private void OnPolicyChanged(object? sender, PolicyChangedEventArgs args) => RebuildEvaluators();

    /// <summary>
    /// Bumping the generation invalidates every match still awaiting enrichment from the old
    /// evaluators.
    /// </summary>
    private void RebuildEvaluators()
    {
        lock (_evaluatorLock)
        {
            foreach (RuleEvaluation evaluator in _evaluators) evaluator.Evaluator.Dispose();
            _evaluators = CreateEvaluators();
            _evidenceGeneration++;
        }

        ClearMatchSuppression();
    }

    private List<RuleEvaluation> CreateEvaluators() =>
        EligibleRules().Select(CreateEvaluation).ToList();

    /// <summary>
    /// A rule needs every modality its signals and excludes use. For example, with A|B available, a
    /// rule needing A|C gets no evaluator. Ordering by priority, then ordinal id, fixes both
    /// evaluation order and match order.
    /// </summary>
    private IEnumerable<BehaviorRule> EligibleRules() =>
        _policy.Snapshot.Values
            .Where(RuleAppliesToThisRuntime)
            .Where(rule => (_available & RequiredModalities(rule)) == RequiredModalities(rule))
            .OrderBy(rule => rule.Priority)
            .ThenBy(rule => rule.Id, StringComparer.Ordinal);

    private static BehaviorModality RequiredModalities(BehaviorRule rule)
    {
        // A rule with no signals or excludes needs None and is therefore always eligible.
        return rule.Signals.Select(s => s.Type).Concat(rule.Excludes.Select(e => e.Type))
            .Aggregate(BehaviorModality.None,
                (mask, type) => mask | BehaviorSignalSamplePolicy.ModalityFor(type));
    }

    private RuleEvaluation CreateEvaluation(BehaviorRule rule) => new(
        rule,
        new RuleEvaluator([rule], _time, _policy.Weights),
        rule.StateSequence.Count > 0 ? BehaviorModality.All : RequiredModalities(rule),
        rule.Signals.Select(s => s.Type).Concat(rule.Excludes.Select(e => e.Type)).ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Refreshes rule eligibility after a modality appears or disappears. Evaluators for
    /// changed modality dependencies are rebuilt so they cannot keep state whose
    /// corresponding sensor has become unavailable.
    /// </summary>
    private void RefreshAvailableRules(BehaviorModality available)
    {
        // For example, old A|B and new B|C give changed A|C. Only evaluations depending on A or C
        // are rebuilt.
        var changed = _available ^ available;
        if (changed == BehaviorModality.None) return;
        _available = available;

        foreach (RuleEvaluation evaluation in _evaluators.Where(e => (e.HistoryDependencies & changed) != 0).ToArray())
        {
            evaluation.Evaluator.Dispose();
            _evaluators.Remove(evaluation);
        }

        // Newly eligible rules must start with empty evaluator state rather than carrying over
        // pending/history state from a previous availability epoch.
        _evaluators = EligibleRules().Select(rule => _evaluators.FirstOrDefault(e => ReferenceEquals(e.Rule, rule)) ?? CreateEvaluation(rule)).ToList();
    }

    /// <summary>
    /// Only rules that apply to the Windows runtime under the current policy mode get an
    /// evaluator.  The check runs once per evaluator creation rather than for every
    /// observed sample.
    /// </summary>
    private bool RuleAppliesToThisRuntime(BehaviorRule rule) =>
        BehaviorRuleRuntimeApplicabilityPolicy.AppliesToWindowsRuntime(rule, _policy.Mode);

    private bool TryReserveMatchPublication(BehaviorEventMatch match, NativeObservationScope scope,
        out MatchSuppressionKey key)
    {
        key = MatchSuppressionKey.From(match, scope);
        lock (_matchSuppressionLock)
        {
            // Age is measured between match timestamps, not the wall clock. With a 30 s cooldown
            // and a prior match at 10:00:00, a match at 10:00:29 is suppressed. One at 10:00:30 is
            // pruned first and then published.
            PruneMatchSuppression(match.Timestamp);
            if (_lastPublishedMatches.TryGetValue(key, out DateTimeOffset previousMatch) &&
                match.Timestamp - previousMatch < DuplicateMatchCooldown)
            {
                _logger.Debug("BehaviorRuleEvaluationHostedService suppressed duplicate match ruleId={RuleId}", match.RuleId);
                return false;
            }

            // Reserve before the asynchronous publish so concurrent replay/live observers
            // cannot both emit while awaiting enrichment.  Failure rolls the reservation
            // back above; success intentionally remains for the cooldown.
            _lastPublishedMatches[key] = match.Timestamp;
            return true;
        }
    }

    private void ReleaseMatchPublicationReservation(MatchSuppressionKey key)
    {
        // Only the key is removed, so a later identical match can publish immediately.
        lock (_matchSuppressionLock) _lastPublishedMatches.Remove(key);
    }

    private void ClearMatchSuppression()
    {
        lock (_matchSuppressionLock) _lastPublishedMatches.Clear();
    }

    private void PruneMatchSuppression(DateTimeOffset now)
    {
        List<MatchSuppressionKey>? expired = null;
        foreach (KeyValuePair<MatchSuppressionKey, DateTimeOffset> entry in _lastPublishedMatches)
        {
            if (now - entry.Value >= DuplicateMatchCooldown)
            {
                (expired ??= []).Add(entry.Key);
            }
        }
        if (expired is null) return;
        foreach (MatchSuppressionKey key in expired) _lastPublishedMatches.Remove(key);
    }
}
