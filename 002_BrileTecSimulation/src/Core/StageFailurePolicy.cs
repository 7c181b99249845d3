/*
 * Sorts a stage exception into a severity and counts failures per stage within a window of ticks,
 * so an alert can be raised once per window. OutOfMemoryException is WorldFatal in any stage.
 * Failures in Tower, EventBus and Snapshot are Recoverable, and every other stage is
 * TickInvalidating.
 */
using System;

namespace BrileTec.Simulation.Core;

internal static class StageFailureClassifier
{
    public static StageFailureSeverity Classify(SimulationTickStage stage, Exception exception)
    {
        // This check comes before the stage lookup, so it overrides even the Recoverable stages.
        if (exception is OutOfMemoryException)
        {
            return StageFailureSeverity.WorldFatal;
        }

        return BaseSeverity(stage);
    }

    public static StageFailureSeverity BaseSeverity(SimulationTickStage stage)
    {
        return stage switch
        {
            SimulationTickStage.Tower => StageFailureSeverity.Recoverable,
            SimulationTickStage.EventBus => StageFailureSeverity.Recoverable,
            SimulationTickStage.Snapshot => StageFailureSeverity.Recoverable,
            _ => StageFailureSeverity.TickInvalidating,
        };
    }
}

internal sealed class StageFailureLedger
{
    private readonly int _windowTicks;
    private readonly int _alertThreshold;
    /// <summary>
    /// These three arrays run in parallel, indexed by stage index and sized to stageCount.
    /// </summary>
    private readonly int[] _failureCounts;
    private readonly int[] _windowStartTick;
    private readonly bool[] _alertEmitted;

    public StageFailureLedger(int stageCount, int windowTicks, int alertThreshold)
    {
        if (stageCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(stageCount));
        }

        if (windowTicks <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(windowTicks));
        }

        if (alertThreshold <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(alertThreshold));
        }

        _windowTicks = windowTicks;
        _alertThreshold = alertThreshold;
        _failureCounts = new int[stageCount];
        _windowStartTick = new int[stageCount];
        _alertEmitted = new bool[stageCount];
    }

    public int FailureCount(int stageIndex)
    {
        // There is no range check here, so a bad index throws the array's own
        // IndexOutOfRangeException.
        return _failureCounts[stageIndex];
    }

    public bool AlertEmitted(int stageIndex)
    {
        return _alertEmitted[stageIndex];
    }

    public bool RecordFailure(int stageIndex, int currentTick)
    {
        if (stageIndex < 0 || stageIndex >= _failureCounts.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(stageIndex));
        }

        // The window restarts when it is empty or after more than _windowTicks ticks. With a
        // window of 100 starting at tick 10, a failure at tick 110 keeps the window, and one at
        // tick 111 resets it.
        if (_failureCounts[stageIndex] == 0 ||
            currentTick - _windowStartTick[stageIndex] > _windowTicks)
        {
            _failureCounts[stageIndex] = 0;
            _windowStartTick[stageIndex] = currentTick;
            _alertEmitted[stageIndex] = false;
        }

        _failureCounts[stageIndex]++;
        // Returns true only on the failure that reaches the threshold, once per window. With a
        // threshold of 3, the third failure returns true and the fourth returns false.
        if (_alertEmitted[stageIndex] || _failureCounts[stageIndex] < _alertThreshold)
        {
            return false;
        }

        _alertEmitted[stageIndex] = true;
        return true;
    }
}
