namespace Quartz
{
    /// <summary>
    /// 	 An enum to represent Instructions given back to JobStore at the end of 
    /// 	a job execution.
    /// </summary>
    /// <seealso cref="TriggerInstructionCode" />
    public enum SchedulerInstruction
    {
        /// <summary>
        /// 	Don't change the trigger instruction code.
        /// </summary>
        NoInstruction,
        
        /// <summary>
        /// Values follow declaration order from NoInstruction = 0, so ReExecuteJob is 1 and
        /// SetTriggerError is 6.
        /// </summary>
        ReExecuteJob,
        
        SetTriggerComplete,
        
        DeleteTrigger,
        
        SetAllJobTriggersComplete,
        
        SetAllJobTriggersError,
        
        SetTriggerError
    }
}
