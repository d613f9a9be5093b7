/*
 * Tallies snapshot write outcomes; Record updates the counters that ShouldAbort and
 * BoundedRunHasNoSuccessfulWrite read.
 */
namespace QuateRen.SensorHost;

internal sealed class SnapshotWritePolicy
{
    internal const int ConsecutiveFailureLimit = 3;

    public int Attempts { get; private set; }
    public int SuccessfulWrites { get; private set; }
    public int ConsecutiveFailures { get; private set; }

    public bool ShouldAbort => ConsecutiveFailures >= ConsecutiveFailureLimit;
    public bool BoundedRunHasNoSuccessfulWrite => Attempts > 0 && SuccessfulWrites == 0;

    public void Record(bool success)
    {
        Attempts++;
        if (success)
        {
            SuccessfulWrites++;
            // A success resets the streak, so fail, fail, success, fail, fail leaves two
            // consecutive failures and ShouldAbort stays false until a third.
            ConsecutiveFailures = 0;
        }
        else
        {
            ConsecutiveFailures++;
        }
    }
}
