/*
 * Lets a task run unawaited while still reporting its failure through CrashReporter, tagged with
 * where it was started.
 */
using System;
using System.Threading.Tasks;
using Services.Infrastructure;
using SharpRaven.Data;

namespace Services.Utils
{
    public static class TaskExt
    {
        public static void Forget(this Task task, string where)
        {
            if (task == null) return;
            // Runs only when the task faulted, on the finishing thread; GetBaseException unwraps
            // the aggregate to the innermost error.
            task.ContinueWith(t =>
            {
                try
                {
                    Exception ex = t.Exception?.GetBaseException();
                    if (ex == null) return;
                    ex.Data["DraleRel.Where"] = where;
                    CrashReporter.Report(ex, ErrorLevel.Error);
                }
                catch (Exception)
                {
                }
            }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
