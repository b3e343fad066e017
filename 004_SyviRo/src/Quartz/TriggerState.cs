namespace Quartz;

/// <summary>
/// A Quartz enumeration for Trigger State.
/// </summary>
public enum TriggerState
{
	/// <summary>State of the trigger is normal for the trigger.</summary>
	///<remarks>Only this state can change from outside Quartz</remarks>
    Normal = 0,
    
	/// <summary>State of the trigger is paused for the trigger</summary>
    Paused,
    
	/// <summary>State of the trigger is Complete.</summary>
	///<remarks>Not stored in database</remarks>
    Complete,
    
	/// <summary>State of the trigger is Error.</summary>
    Error,
    
	/// <summary>State of the trigger is Blocked.</summary>
	///<remarks>Not stored in database</remarks>
    Blocked,

    /// <summary>State of the trigger is in doubt.</summary>
    ///<remarks>Not stored in database</remarks>
    None
}
