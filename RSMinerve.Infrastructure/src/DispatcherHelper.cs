/*
 * Forces the current dispatcher to run every queued operation whose priority is above the given
 * one, plus any queued earlier at that priority, before returning. It does this by nesting a
 * message loop that a callback queued at that priority ends.
 */
namespace RSMinerve.Infrastructure
{
    using System.Windows.Threading;

    /// <summary>
    /// Helper methods for dispatcher operations.
    /// </summary>
    public static class DispatcherHelper
    {
        internal static void WaitForPriority(DispatcherPriority priority)
        {
            DispatcherFrame frame = new DispatcherFrame();

            DispatcherOperation dispatcherOperation = Dispatcher.CurrentDispatcher.BeginInvoke(priority, new DispatcherOperationCallback(ExitFrameOperation), frame);

            // This loop returns once ExitFrameOperation clears Continue, or earlier if the
            // dispatcher shuts down.
            Dispatcher.PushFrame(frame);

            // If the loop returned before the callback ran, the still-pending operation is aborted
            // rather than left in the queue.
            if (dispatcherOperation.Status != DispatcherOperationStatus.Completed)
            {
                dispatcherOperation.Abort();
            }
        }

        private static object ExitFrameOperation(object obj)
        {
            ((DispatcherFrame)obj).Continue = false;
            return null;
        }
    }
}
