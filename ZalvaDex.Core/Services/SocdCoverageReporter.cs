/*
 * Builds an SOCD coverage report for one session. It counts non-repeat input events and those on
 * resolved movement binds, and tallies the recorded violations by source. It then copies in the
 * coalescence analyzer's measurement. The reversal count and the analysis both receive the same
 * events and session, so they resolve the same movement binds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalvaDex.Core.Models;

namespace ZalvaDex.Core.Services;

// Coverage statement: how much of the session the SOCD monitor could examine, with the violation counts
// and the coalescence measurement folded in.
public static class SocdCoverageReporter
{
    public static SocdCoverageReport Build(SessionData session, IReadOnlyList<InputEvent>? events)
    {
        // A null event list is treated as empty, so both counts come out zero and the analyzer
        // declines with "no input stream".
        events ??= Array.Empty<InputEvent>();
        var movement = MovementKeyResolver.Resolve(session);

        int total = 0, movementEvents = 0;

        foreach (var evt in events)
        {
            // Auto-repeat events are skipped so held keys inflate neither count, as the analyzer
            // also ignores them.
            if (evt.IsRepeat) continue;
            total++;
            if (movement.ContainsKey(evt.VirtualKey)) movementEvents++;
        }

        // ExceedsReviewThreshold comes out null whenever this analysis is not measurable.
        var analysis = SocdCoalescenceAnalyzer.Analyze(events, session);
        return new SocdCoverageReport
        {
            InputEventsExamined = total,
            MovementEventsExamined = movementEvents,
            OpposingReversalsExamined = SocdCoalescenceAnalyzer.CountOpposingReversals(events, session),
            ViolationsRecorded = session.SnapTapViolations.Count,
            NullCancelViolations = session.SnapTapViolations.Count(v =>
                v.Source == SocdSource.NullCancel),
            OverlapViolations = session.SnapTapViolations.Count(v =>
                v.Source == SocdSource.Overlap),
            UnrecordedSourceViolations = session.SnapTapViolations.Count(v =>
                v.Source == null),
            UnobservableMovementBinds = MovementKeyResolver.UnobservableMovementBinds(session).ToList(),
            CoalescenceMeasurable = analysis.Measurable,
            CoalescenceReason = analysis.Reason,
            PollQuantumMs = analysis.PollQuantumMs,
            MaxWindowPercent = analysis.MaxWindowPercent,
            SessionPercent = analysis.SessionPercent,
            ExceedsReviewThreshold = analysis.ExceedsReviewThreshold,
        };
    }
}
