/*
 * Thrown when a handler declines a run, such as when a backup is already in progress.
 */
namespace OutputBooksSchedulerService;

public class JobSkippedException : Exception
{
    public JobSkippedException(string message) : base(message) { }
}
