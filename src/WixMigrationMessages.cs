namespace MelveVo.Plugin.Misc.WixMigrationToolkit
{
    /// <summary>
    /// Messages that the watchdog and the run options write into logs and run errors
    /// </summary>
    public static class WixMigrationMessages
    {
        /// <summary>The run error of a running run whose process stopped writing its heartbeat</summary>
        public const string ProcessInterrupted = "The migration process stopped without finishing the run; the run was marked as interrupted.";

        /// <summary>The log line of a run that the watchdog resumed</summary>
        public const string RunResumed = "The interrupted run was resumed by the watchdog.";

        /// <summary>The error of the watchdog when it could not resume runs</summary>
        public const string WatchdogResumeFailed = ": the watchdog could not check or resume interrupted runs: ";

        /// <summary>The error of the watchdog when it could not send password recovery e-mails</summary>
        public const string WatchdogPasswordRecoveryFailed = ": the watchdog could not send the pending password recovery e-mails: ";

        /// <summary>The error of the watchdog when it could not delete old logs and staging rows</summary>
        public const string WatchdogRetentionFailed = ": the watchdog could not delete logs and staging rows past their retention: ";

        /// <summary>The error of an undo run whose options name no run to undo</summary>
        public const string UndoRunMissing = "The undo run's options do not say which run to undo.";
    }
}
