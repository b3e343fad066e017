namespace SyviRo.Utils;

/// <summary>
/// default(TaltatiaInvitationStatus) is 0, which matches no named member.
/// </summary>
public enum TaltatiaInvitationStatus
{
	Free = 10,
	Tentative = 20,
	Busy = 30,
	OutOfTheOffice = 40,
}
