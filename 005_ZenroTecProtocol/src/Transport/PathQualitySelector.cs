/*
 * Scores each registered transport path from a rolling window of its recent samples and decides
 * whether the caller should stay on its current path or switch. Each Evaluate call first settles
 * any outstanding proposal: it is confirmed when the caller reports the proposed kind as current,
 * or it expires into an apply cooldown. The call then scores every window and walks a fixed chain
 * of gates (eligibility, warmup, cooldown, score, dwell, hysteresis) to return a PathDecision with
 * a reason string. Caller feedback through ConfirmApplied, NoteApplyFailed and NoteEmergency
 * updates the committed path, warmup, dwell and cooldown state that later Evaluate calls and the
 * State property read.
 */
namespace ZenroTec.Protocol.Transport;

public sealed class PathQualitySelector
{
    /// <summary>
    /// Ring size for samples per path; once full, each new sample overwrites the oldest.
    /// </summary>
    private const int SampleCapacity = 16;
    /// <summary>
    /// Ring size for good/bad window flags, so stability reflects at most the last 12 noted
    /// windows.
    /// </summary>
    private const int StabilityCapacity = 12;
    /// <summary>
    /// Scores within this distance count as equal, and ties fall back to preference rank.
    /// </summary>
    private const double ScoreEpsilon = 1e-9;

    /// <summary>
    /// Throughput counts as real load when it reaches max(512, 12% of required kbps); for 8000 kbps
    /// required that is 960 kbps.
    /// </summary>
    public const double StaticTrafficFloorKbps = 512.0;

    private readonly PathQualityProfile _profile;
    /// <summary>
    /// Millisecond clock, read fresh on each use; defaults to Environment.TickCount64.
    /// </summary>
    private readonly Func<long> _nowMs;
    private readonly Dictionary<TransportPathKind, Window> _windows = [];
    /// <summary>
    /// Per-path time before which the kind is not proposed; set on apply failure or proposal
    /// expiry, removed by ConfirmApplied and NoteEmergency.
    /// </summary>
    private readonly Dictionary<TransportPathKind, long> _applyBlockedUntil = [];
    private TransportPathKind? _committedKind;
    private long _selectedSinceMs;
    /// <summary>
    /// ConfirmApplied sets this to now + WarmupMs; adopting a path in EvaluateCore or NoteEmergency
    /// sets it to now, which means no warmup.
    /// </summary>
    private long _warmupUntilMs;
    /// <summary>
    /// At most one outstanding switch proposal; cleared on confirm, apply failure, expiry,
    /// emergency or Reset.
    /// </summary>
    private (TransportPathKind Kind, long ProposedAtMs, string Reason)? _pendingProposal;
    /// <summary>
    /// Increments on every evaluation and is not cleared by Reset, so versions keep rising across
    /// resets.
    /// </summary>
    private int _decisionVersion;
    /// <summary>
    /// Zero means no emergency commit; otherwise State reports Recovered for MinDwellMs after it.
    /// </summary>
    private long _lastEmergencyCommitAtMs;
    /// <summary>
    /// Written by each evaluation and read only by State.
    /// </summary>
    private bool _lastCurrentDegraded;

    public PathQualitySelector(PathQualityProfile profile, Func<long>? nowMs = null)
    {
        _profile = profile;
        _nowMs = nowMs ?? (static () => Environment.TickCount64);
    }

    public TransportPathKind? CommittedKind => _committedKind;
    /// <summary>
    /// Returns a fresh array, so later registrations do not show up in it.
    /// </summary>
    public IReadOnlyCollection<TransportPathKind> RegisteredPaths => _windows.Keys.ToArray();

    /// <summary>
    /// Checks run in a fixed order and the first match wins; the value is recomputed from the
    /// clock, so it can change between calls without a new evaluation.
    /// </summary>
    public PathSelectorState State
    {
        get
        {
            long now = _nowMs();
            // Counts samples of any age, so stale-only windows already leave Discovering.
            if (_windows.Count == 0 || !_windows.Values.Any(w => w.TotalSampleCount > 0))
            {
                return PathSelectorState.Discovering;
            }

            if (_pendingProposal is not null)
            {
                return _committedKind is null ? PathSelectorState.CandidateSelected : PathSelectorState.Switching;
            }

            if (_lastCurrentDegraded)
            {
                return PathSelectorState.Degraded;
            }

            // Requires a nonzero emergency timestamp and a committed path.
            if (_lastEmergencyCommitAtMs != 0 &&
                _committedKind is not null &&
                now - _lastEmergencyCommitAtMs < _profile.MinDwellMs)
            {
                return PathSelectorState.Recovered;
            }

            if (_committedKind is null)
            {
                return PathSelectorState.Probing;
            }

            // Only ConfirmApplied sets a future warmup end, so Warmup follows only a confirmed
            // proposal.
            return now < _warmupUntilMs ? PathSelectorState.Warmup : PathSelectorState.Stable;
        }
    }

    /// <summary>
    /// Windows are cleared, so paths must be registered again before samples are accepted.
    /// </summary>
    public void Reset()
    {
        _windows.Clear();
        _applyBlockedUntil.Clear();
        _committedKind = null;
        _selectedSinceMs = 0;
        _warmupUntilMs = 0;
        _pendingProposal = null;
        _lastEmergencyCommitAtMs = 0;
        _lastCurrentDegraded = false;
    }

    /// <summary>
    /// Registering an existing kind keeps its window and samples.
    /// </summary>
    public void RegisterPath(TransportPathKind kind) =>
        _windows.TryAdd(kind, new Window());

    /// <summary>
    /// Samples for unregistered kinds are dropped without error.
    /// </summary>
    public void AddSample(TransportPathKind kind, in PathSample sample)
    {
        if (_windows.TryGetValue(kind, out Window? window))
        {
            window.Add(sample);
        }
    }

    public void NoteWindowQuality(TransportPathKind kind, bool bad)
    {
        if (_windows.TryGetValue(kind, out Window? window))
        {
            window.NoteWindow(bad);
        }
    }

    /// <summary>
    /// Accepts a sample as capacity under load when throughput reaches the floor, or decoded fps
    /// reaches max(1, 25% of target); with 2000 kbps required and target 30, 300 kbps fails the
    /// floor but 8 fps passes.
    /// </summary>
    public static bool IsCapacitySampleUnderLoad(
        double throughputKbps,
        double? decodedFps,
        int requiredKbps,
        int targetFps)
    {
        // Non-finite or negative throughput rejects the sample even if fps is good.
        if (!double.IsFinite(throughputKbps) || throughputKbps < 0)
        {
            return false;
        }

        if (throughputKbps >= Math.Max(StaticTrafficFloorKbps, requiredKbps * 0.12))
        {
            return true;
        }

        return decodedFps is > 0 and var fps &&
            fps >= Math.Max(1.0, targetFps * 0.25);
    }

    public PathDecision Evaluate(TransportPathKind? current, int requiredKbps, int targetFps)
    {
        PathDecision decision = EvaluateCore(current, requiredKbps, targetFps);
        // State is read after EvaluateCore so it reflects the proposal and degraded flags that
        // this evaluation just set.
        return decision with { State = State };
    }

    private PathDecision EvaluateCore(TransportPathKind? current, int requiredKbps, int targetFps)
    {
        long now = _nowMs();
        // Clamping to at least 1 keeps the ratio divisions in scoring away from zero.
        int req = Math.Max(1, requiredKbps);
        int target = Math.Max(1, targetFps);
        _decisionVersion++;
        // The caller reporting the proposed kind as current is an implicit confirmation; this runs
        // before the expiry check so a just-applied proposal is not expired.
        if (_pendingProposal is { } applied && current == applied.Kind)
        {
            ConfirmApplied(applied.Kind, now);
        }

        // An unconfirmed proposal that outlives ProposalExpiryMs is handled like an apply failure:
        // cooldown plus a bad stability flag.
        if (_pendingProposal is { } unconfirmed &&
            now - unconfirmed.ProposedAtMs > _profile.ProposalExpiryMs)
        {
            _pendingProposal = null;
            _applyBlockedUntil[unconfirmed.Kind] = now + _profile.ApplyFailureCooldownMs;
            NoteWindowQuality(unconfirmed.Kind, bad: true);
        }

        List<PathQualityScore> scores = new(_windows.Count);
        foreach ((TransportPathKind kind, Window window) in _windows)
        {
            scores.Add(window.Score(_profile, kind, now, req, target));
        }

        List<PathQualityScore> eligible = scores.Where(s => s.Eligible).ToList();
        if (eligible.Count == 0)
        {
            // Degraded only if a current path exists; the selection then falls back through
            // current, committed, pending, then the best-ranked registered kind.
            _lastCurrentDegraded = current is not null;
            return new PathDecision(
                current ?? _committedKind ?? _pendingProposal?.Kind ?? FallbackKind(),
                current,
                false,
                "no_eligible_paths",
                _decisionVersion,
                scores);
        }

        // An unapplied proposal is repeated with ShouldSwitch true until it is confirmed, fails or
        // expires, without rescoring the choice.
        if (_pendingProposal is { } p && current != p.Kind)
        {
            _lastCurrentDegraded = false;
            return new PathDecision(p.Kind, current, true, p.Reason, _decisionVersion, scores);
        }

        // A current kind that is not registered is treated as having no score.
        PathQualityScore? currentScore = current is not null && _windows.ContainsKey(current.Value)
            ? scores.FirstOrDefault(s => s.Kind == current.Value)
            : null;
        // The current path is still gathering fresh samples, so it is held rather than judged.
        if (currentScore is { BlockReason: "warmup_samples" })
        {
            _lastCurrentDegraded = false;
            return new PathDecision(currentScore.Kind, current, false, "warmup_samples", _decisionVersion, scores);
        }

        if (currentScore is null || !currentScore.Eligible)
        {
            _lastCurrentDegraded = current is not null;
            // The current kind, if any, is excluded so the fallback is always another path.
            PathQualityScore? fallback = BestEligible(eligible, currentScore?.Kind);
            // A fallback still in cooldown is not proposed; the decision keeps current, or names
            // the fallback without switching when there is no current.
            if (fallback is not null &&
                current != fallback.Kind &&
                _applyBlockedUntil.TryGetValue(fallback.Kind, out long initCooldown) &&
                now < initCooldown)
            {
                return new PathDecision(
                    current ?? fallback.Kind,
                    current,
                    false,
                    "candidate_cooldown",
                    _decisionVersion,
                    scores);
            }

            if (fallback is null || current == fallback.Kind)
            {
                return new PathDecision(
                    current ?? fallback?.Kind ?? FallbackKind(),
                    current,
                    false,
                    "keep_current",
                    _decisionVersion,
                    scores);
            }

            // The reason is initial_selection when there was no current score, else
            // current_path_stale.
            return Propose(fallback.Kind, now,
                currentScore is null ? "initial_selection" : "current_path_stale",
                current, scores);
        }

        // The current path is eligible but not committed, so it is adopted with no warmup.
        if (_committedKind != currentScore.Kind)
        {
            _committedKind = currentScore.Kind;
            _selectedSinceMs = now;
            _warmupUntilMs = now;
        }

        bool emergency = IsCurrentFailingHard(currentScore);
        _lastCurrentDegraded = emergency;
        // Warmup delays only non-emergency decisions.
        if (!emergency && now < _warmupUntilMs)
        {
            return new PathDecision(
                currentScore.Kind,
                current,
                false,
                "warmup",
                _decisionVersion,
                scores);
        }

        // During an emergency only candidates passing the health check are considered.
        var candidates = eligible.Where(s => s.Kind != currentScore.Kind &&
                                             (!emergency || IsCandidateHealthy(s))).ToList();
        PathQualityScore? best = BestEligible(candidates, currentScore.Kind);
        if (best is null || best.Kind == currentScore.Kind)
        {
            return new PathDecision(
                currentScore.Kind,
                current,
                false,
                emergency ? "no_healthy_candidate" : "keep_current",
                _decisionVersion,
                scores);
        }

        // Cooldown is checked before warmup and score, so a blocked candidate yields
        // candidate_cooldown even in an emergency.
        if (_applyBlockedUntil.TryGetValue(best.Kind, out long cooldown) && now < cooldown)
        {
            return new PathDecision(
                currentScore.Kind,
                current,
                false,
                "candidate_cooldown",
                _decisionVersion,
                scores);
        }

        if (!emergency)
        {
            // WarmupMs only delays score-based switching after a commit; it must not block
            // an emergency switch away from a failing path.
            if (now < _warmupUntilMs)
            {
                return new PathDecision(
                    currentScore.Kind,
                    current,
                    false,
                    "warmup",
                    _decisionVersion,
                    scores);
            }

            // A candidate that is not strictly better gives keep_current instead of hysteresis.
            if (best.Overall <= currentScore.Overall + ScoreEpsilon)
            {
                return new PathDecision(
                    currentScore.Kind,
                    current,
                    false,
                    "keep_current",
                    _decisionVersion,
                    scores);
            }

            // Dwell is measured from the last commit or adoption time.
            if (now - _selectedSinceMs < _profile.MinDwellMs)
            {
                return new PathDecision(
                    currentScore.Kind,
                    current,
                    false,
                    "dwell",
                    _decisionVersion,
                    scores);
            }

            // With current at 0.70 and margin 0.05, the best must exceed 0.75 to switch.
            bool marginOk = !(best.Overall <= currentScore.Overall + _profile.SwitchScoreMargin);
            if (!marginOk)
            {
                return new PathDecision(
                    currentScore.Kind,
                    current,
                    false,
                    "hysteresis",
                    _decisionVersion,
                    scores);
            }
        }

        // Emergency reaches here past all score gates; the reason prefix is what ConfirmApplied
        // later checks.
        return Propose(best.Kind, now,
            emergency ? "emergency_current_failing" : "score_margin",
            current, scores);
    }

    /// <summary>
    /// Public form for callers that apply a switch outside Evaluate.
    /// </summary>
    public void ConfirmApplied(TransportPathKind kind) =>
        ConfirmApplied(kind, _nowMs());

    private void ConfirmApplied(TransportPathKind kind, long now)
    {
        // Only an emergency proposal records a timestamp that leads to the Recovered state.
        if (_pendingProposal is { } p && p.Kind == kind && p.Reason.StartsWith("emergency", StringComparison.Ordinal))
        {
            _lastEmergencyCommitAtMs = now;
        }

        _committedKind = kind;
        _selectedSinceMs = now;
        _warmupUntilMs = now + _profile.WarmupMs;
        _pendingProposal = null;
        // A confirmed kind loses any remaining cooldown.
        _applyBlockedUntil.Remove(kind);
    }

    /// <summary>
    /// Clears the proposal only if it matches the kind, but always sets the cooldown and records a
    /// bad window, even with no proposal.
    /// </summary>
    public void NoteApplyFailed(TransportPathKind kind)
    {
        if (_pendingProposal is { } p && p.Kind == kind)
        {
            _pendingProposal = null;
        }

        _applyBlockedUntil[kind] = _nowMs() + _profile.ApplyFailureCooldownMs;
        NoteWindowQuality(kind, bad: true);
    }

    /// <summary>
    /// Commits the kind immediately with no warmup and records the emergency time for the Recovered
    /// state.
    /// </summary>
    public void NoteEmergency(TransportPathKind kind)
    {
        long now = _nowMs();
        _committedKind = kind;
        _selectedSinceMs = now;
        _warmupUntilMs = now;
        _pendingProposal = null;
        _lastEmergencyCommitAtMs = now;
        _applyBlockedUntil.Remove(kind);
    }

    public bool IsApplyBlocked(TransportPathKind kind) =>
        _applyBlockedUntil.TryGetValue(kind, out long until) && _nowMs() < until;

    /// <summary>
    /// Failing hard means the three newest samples are all fresh and above EmergencyRttMs, or the
    /// blended RTT exceeds it, or average loss exceeds 2.5 × LossWorstPercent (above 25% when that
    /// is 10).
    /// </summary>
    private bool IsCurrentFailingHard(PathQualityScore currentScore)
    {
        if (_windows.TryGetValue(currentScore.Kind, out Window? w) &&
            w.HasRecentLatencyFailure(_nowMs(), _profile.MaxSampleAgeMs, _profile.EmergencyRttMs))
        {
            return true;
        }

        if (double.IsFinite(currentScore.RttBlendedMs) &&
            currentScore.RttBlendedMs > _profile.EmergencyRttMs)
        {
            return true;
        }

        return double.IsFinite(currentScore.LossAvgPercent) &&
               currentScore.LossAvgPercent > _profile.LossWorstPercent * 2.5;
    }

    /// <summary>
    /// A candidate is healthy if it is not failing hard, its loss is below LossWorstPercent and its
    /// median fps is above zero; unknown (NaN) values pass.
    /// </summary>
    private bool IsCandidateHealthy(PathQualityScore candidate) =>
        !IsCurrentFailingHard(candidate) &&
        !(double.IsFinite(candidate.LossAvgPercent) &&
          candidate.LossAvgPercent >= _profile.LossWorstPercent) &&
        !(double.IsFinite(candidate.FpsMedian) && candidate.FpsMedian <= 0);

    private PathDecision Propose(
        TransportPathKind kind,
        long now,
        string reason,
        TransportPathKind? current,
        List<PathQualityScore> scores)
    {
        // Stored so later evaluations repeat, confirm or expire this proposal.
        _pendingProposal = (kind, now, reason);
        return new PathDecision(kind, current, true, reason, _decisionVersion, scores);
    }

    /// <summary>
    /// Produces one line joined by " | ", printing non-finite values as "?".
    /// </summary>
    public static string FormatDecision(PathDecision decision)
    {
        string N(double value) => double.IsFinite(value) ? value.ToString("0.##") : "?";
        List<string> lines = new List<string>
        {
            $"path decision: state={decision.State}",
            $"selected={decision.Selected}",
            $"current={decision.Current?.ToString() ?? "-"}",
            $"switch={decision.ShouldSwitch}",
            $"reason={decision.Reason}",
            $"v={decision.DecisionVersion}"
        };
        foreach (PathQualityScore s in decision.Scores)
        {
            lines.Add(
                $"{s.Kind}: score={s.Overall:0.00} cap={s.CapacityScore:0.00} lat={s.LatencyScore:0.00} " +
                $"loss={s.LossScore:0.00} fps={s.FpsScore:0.00} stab={s.StabilityScore:0.00} " +
                $"rtt={N(s.RttBlendedMs)}ms tputP10={N(s.ThroughputP10Kbps)}kbps lossAvg={N(s.LossAvgPercent)}% " +
                $"route={s.RouteType} jitter={N(s.JitterMs)}ms " +
                $"fps={N(s.FpsMedian)} samples={s.SampleCount} fresh={s.FreshSampleCount} eligible={s.Eligible}" +
                (s.Eligible ? "" : $" ({s.BlockReason})"));
        }

        return string.Join(" | ", lines);
    }

    /// <summary>
    /// Picks the registered kind with the lowest preference rank, or RelayTcp when none are
    /// registered.
    /// </summary>
    private TransportPathKind FallbackKind()
    {
        if (_windows.Keys.Count == 0)
        {
            return TransportPathKind.RelayTcp;
        }

        return _windows.Keys.OrderBy(PreferenceRank).First();
    }

    /// <summary>
    /// Returns the highest Overall; within epsilon, the lower preference rank wins. The kind passed
    /// as prefer is skipped, and equal-rank ties keep the first one seen.
    /// </summary>
    private PathQualityScore? BestEligible(
        List<PathQualityScore> eligible,
        TransportPathKind? prefer = null)
    {
        PathQualityScore? best = null;
        int bestRank = int.MaxValue;
        foreach (PathQualityScore score in eligible)
        {
            if (prefer is { } p && score.Kind == p)
            {
                continue;
            }

            int rank = PreferenceRank(score.Kind);
            if (best is null ||
                score.Overall > best.Overall + ScoreEpsilon ||
                (Math.Abs(score.Overall - best.Overall) <= ScoreEpsilon && rank < bestRank))
            {
                best = score;
                bestRank = rank;
            }
        }

        return best;
    }

    /// <summary>
    /// Position in PreferenceOrder; kinds missing from it rank last.
    /// </summary>
    private int PreferenceRank(TransportPathKind kind)
    {
        int index = Array.IndexOf(_profile.PreferenceOrder, kind);
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// Per-path rings of samples and stability flags; heads point at the next slot to write.
    /// </summary>
    private sealed class Window
    {
        private readonly PathSample[] _samples = new PathSample[SampleCapacity];
        private readonly bool[] _stability = new bool[StabilityCapacity];
        private int _sampleCount;
        private int _sampleHead;
        private int _stabilityCount;
        private int _stabilityHead;
        /// <summary>
        /// Only ever increases, so it can outlive the overwritten sample that set it.
        /// </summary>
        private long _newestTimestamp;

        public int TotalSampleCount => _sampleCount;

        public void Add(PathSample sample)
        {
            _samples[_sampleHead] = sample;
            _sampleHead = (_sampleHead + 1) % SampleCapacity;
            _sampleCount = Math.Min(SampleCapacity, _sampleCount + 1);
            if (sample.TimestampMs > _newestTimestamp)
            {
                _newestTimestamp = sample.TimestampMs;
            }
        }

        public void NoteWindow(bool bad)
        {
            _stability[_stabilityHead] = bad;
            _stabilityHead = (_stabilityHead + 1) % StabilityCapacity;
            _stabilityCount = Math.Min(StabilityCapacity, _stabilityCount + 1);
        }

        /// <summary>
        /// True only when the three newest samples by insertion are each fresh, finite and above
        /// the threshold.
        /// </summary>
        public bool HasRecentLatencyFailure(long nowMs, long maxAgeMs, double threshold)
        {
            if (_sampleCount < 3)
            {
                return false;
            }

            for (int back = 1; back <= 3; back++)
            {
                // The head is the next write slot, so stepping back wraps; with head 0, back 1
                // reads slot 15.
                PathSample sample = _samples[(_sampleHead - back + SampleCapacity) % SampleCapacity];
                if (nowMs - sample.TimestampMs > maxAgeMs ||
                    !double.IsFinite(sample.RttMs) ||
                    sample.RttMs <= threshold)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reads all stored slots in any order, since aggregates are sorted; only samples within
        /// MaxSampleAgeMs contribute.
        /// </summary>
        public PathQualityScore Score(
            PathQualityProfile profile,
            TransportPathKind kind,
            long nowMs,
            int requiredKbps,
            int targetFps)
        {
            int count = _sampleCount;
            // long.MaxValue marks a window with no samples.
            long newestAge = count > 0 ? Math.Max(0L, nowMs - _newestTimestamp) : long.MaxValue;
            double[] rtts = new double[count];
            double[] throughputs = new double[count];
            double[] losses = new double[count];
            double[] fpsValues = new double[count];
            int rttCount = 0;
            int throughputCount = 0;
            int lossCount = 0;
            int fpsCount = 0;
            int freshCount = 0;

            for (int i = 0; i < count; i++)
            {
                PathSample sample = _samples[i];
                // A non-positive timestamp is treated as no timestamp and skipped.
                if (sample.TimestampMs <= 0 || nowMs - sample.TimestampMs > profile.MaxSampleAgeMs)
                {
                    continue;
                }

                freshCount++;
                if (double.IsFinite(sample.RttMs) && sample.RttMs > 0)
                {
                    rtts[rttCount++] = sample.RttMs;
                }

                // A measured capacity older than 45 s is ignored; an unmeasured sample or zero
                // measurement time passes.
                bool capacityFresh = !sample.CapacityMeasured ||
                    sample.CapacityMeasuredAtMs == 0 ||
                    (nowMs >= sample.CapacityMeasuredAtMs && nowMs - sample.CapacityMeasuredAtMs <= 45_000);
                // Throughput is counted only from non-demand-only samples, when it is either a
                // measured capacity or passes the load test.
                if (!sample.TrafficDemandOnly && capacityFresh &&
                    ((sample.CapacityMeasured && double.IsFinite(sample.ThroughputKbps) && sample.ThroughputKbps >= 0) ||
                     IsCapacitySampleUnderLoad(sample.ThroughputKbps, sample.DecodedFps, requiredKbps, targetFps)))
                {
                    throughputs[throughputCount++] = Math.Max(0, sample.ThroughputKbps);
                }

                if (double.IsFinite(sample.LossPercent) && sample.LossPercent >= 0)
                {
                    losses[lossCount++] = sample.LossPercent;
                }

                // FPS from demand-only samples counts only when their throughput reaches the load
                // floor.
                if (sample.DecodedFps is { } fps &&
                    fps >= 0 &&
                    double.IsFinite(fps) &&
                    (!sample.TrafficDemandOnly ||
                     sample.ThroughputKbps >= Math.Max(StaticTrafficFloorKbps, requiredKbps * 0.12)))
                {
                    fpsValues[fpsCount++] = fps;
                }
            }

            string blockReason;
            // An empty reason makes the score eligible; fewer fresh samples than MinSamples means
            // still warming up.
            if (freshCount == 0)
            {
                blockReason = count == 0 ? "no_samples" : "stale_samples";
            }
            else if (freshCount < profile.MinSamples)
            {
                blockReason = "warmup_samples";
            }
            else
            {
                blockReason = "";
            }

            Array.Sort(rtts, 0, rttCount);
            Array.Sort(throughputs, 0, throughputCount);
            Array.Sort(losses, 0, lossCount);
            Array.Sort(fpsValues, 0, fpsCount);

            // Blend of 0.6 × p50 and 0.4 × p95; with 10 RTTs these are sorted indices 4 and 9.
            double rttBlended = rttCount > 0
                ? 0.6 * Percentile(rtts, rttCount, 0.5) + 0.4 * Percentile(rtts, rttCount, 0.95)
                : double.NaN;
            // The 10th percentile takes the low end; with 10 values that is index 0, the minimum.
            double throughputP10 = throughputCount > 0 ? Percentile(throughputs, throughputCount, 0.1) : double.NaN;
            double lossAvg = lossCount > 0 ? Mean(losses, lossCount) : double.NaN;
            double fpsMedian = fpsCount > 0 ? Percentile(fpsValues, fpsCount, 0.5) : double.NaN;

            PathQualityScore score = ScoreFromAggregates(
                profile, kind, blockReason, count, freshCount, newestAge,
                rttBlended, throughputP10, lossAvg, fpsMedian, requiredKbps, targetFps);
            if (count == 0)
            {
                return score;
            }

            // Route and jitter come from the newest sample by insertion, even if it is stale.
            PathSample latest = _samples[(_sampleHead - 1 + SampleCapacity) % SampleCapacity];
            string routeType = latest.RouteType ?? "unknown";
            double jitter = latest.JitterMs;
            // WebRtc over relay loses 0.01; jitter costs jitter/1000 up to 0.08, so 30 ms costs
            // 0.03; Overall never drops below 0.
            double relayPenalty = kind == TransportPathKind.WebRtc && routeType == "relay" ? 0.01 : 0;
            double jitterPenalty = double.IsFinite(jitter) && jitter >= 0 ? Math.Min(0.08, jitter / 1000) : 0;
            return score with
            {
                RouteType = routeType,
                JitterMs = jitter,
                Overall = Math.Max(0, score.Overall - relayPenalty - jitterPenalty)
            };
        }

        private PathQualityScore ScoreFromAggregates(
            PathQualityProfile profile,
            TransportPathKind kind,
            string blockReason,
            int count,
            int freshCount,
            long newestAge,
            double rttBlended,
            double throughputP10,
            double lossAvg,
            double fpsMedian,
            int requiredKbps,
            int targetFps)
        {
            // Capacity saturates at required × ratio; with 2000 kbps and ratio 1.5, a p10 of 1500
            // gives 0.5.
            double capacityScore = double.IsFinite(throughputP10)
                ? Math.Clamp(throughputP10 / (requiredKbps * profile.CapacitySaturatesAtRatio), 0, 1)
                : profile.UnknownCapacityScore;
            // Linear between LatencyBestMs and LatencyWorstMs, floored at 0.05; an unknown RTT
            // gets that same floor.
            double latencyScore = double.IsFinite(rttBlended)
                ? Math.Clamp(1 - (rttBlended - profile.LatencyBestMs) / (profile.LatencyWorstMs - profile.LatencyBestMs), 0.05, 1)
                : 0.05;
            double lossScore = double.IsFinite(lossAvg)
                ? Math.Clamp(1 - lossAvg / profile.LossWorstPercent, 0, 1)
                : profile.UnknownLossScore;
            double fpsScore = double.IsFinite(fpsMedian)
                ? Math.Clamp(fpsMedian / targetFps, 0, 1)
                : profile.UnknownFpsScore;

            // The score is the share of good windows among those noted.
            double stabilityScore;
            if (_stabilityCount == 0)
            {
                stabilityScore = profile.UnknownStabilityScore;
            }
            else
            {
                int badCount = 0;
                // Scanning the first _stabilityCount slots covers exactly the written slots, and
                // the whole ring once it is full.
                for (int i = 0; i < _stabilityCount; i++)
                {
                    if (_stability[i])
                    {
                        badCount++;
                    }
                }

                stabilityScore = Math.Clamp(1 - (double)badCount / _stabilityCount, 0, 1);
            }

            // A plain weighted sum; its range depends on the profile weights.
            double overall = profile.CapacityWeight * capacityScore +
                             profile.LatencyWeight * latencyScore +
                             profile.LossWeight * lossScore +
                             profile.FpsWeight * fpsScore +
                             profile.StabilityWeight * stabilityScore;
            return new PathQualityScore(
                kind,
                blockReason.Length == 0,
                blockReason,
                overall,
                capacityScore,
                latencyScore,
                lossScore,
                fpsScore,
                stabilityScore,
                rttBlended,
                throughputP10,
                lossAvg,
                fpsMedian,
                count,
                freshCount,
                newestAge);
        }

        /// <summary>
        /// Nearest-rank percentile on the sorted prefix: index ceil(p × count) − 1, clamped to the
        /// valid range.
        /// </summary>
        private static double Percentile(double[] sorted, int count, double p)
        {
            if (count == 0)
            {
                return double.NaN;
            }

            int index = Math.Min(count - 1, (int)Math.Ceiling(p * count) - 1);
            return sorted[Math.Max(0, index)];
        }

        private static double Mean(double[] values, int count)
        {
            double sum = 0;
            for (int i = 0; i < count; i++)
            {
                sum += values[i];
            }

            return count == 0 ? double.NaN : sum / count;
        }
    }
}
