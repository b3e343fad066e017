namespace Quartz
{
    /// <summary>
    /// Scheduler constants.
    /// </summary>
    public struct SchedulerConstants
    {
        /// <summary>
        /// The default group name. Jobs and triggers added to the scheduler without
        /// group name will be put into this group.
        /// </summary>
        public const string DefaultGroup = "DEFAULT";

        /// <summary>
        /// The default manual triggers name.
        /// </summary>
        public const string DefaultManualTriggers = "MANUAL_TRIGGER";
    }
}
