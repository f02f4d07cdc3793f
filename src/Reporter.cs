namespace DraneMex
{
    /// <summary>Steps of an install, in the order InstallJob reports them.</summary>
    internal enum InstallPhase
    {
        Preparing,
        Installing,
        CreatingShortcuts,
        Launching,
        Done
    }

    /// <summary>
    /// Receives what InstallJob is doing.  Called from the thread that runs the job.
    /// </summary>
    internal interface IInstallReporter
    {
        /// <summary>A new step starts; <paramref name="isUpdate"/> when an existing install is replaced.</summary>
        void OnPhase(InstallPhase phase, bool isUpdate);
        /// <summary>Overall progress, from 0 to 1.</summary>
        void OnProgress(double fraction);
        /// <summary>Asked while the job can still stop without touching the existing install.</summary>
        bool CancelRequested { get; }
        /// <summary>The job passed the last point where it could be cancelled.</summary>
        void OnCommit();
    }
}
