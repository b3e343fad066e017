/*
 * Participant roles for an invitation event, valued 0, 1, 3 and 4; no member has the value 2.
 */
namespace SyviRo.Utils;

public enum TaltatiaInvitationEventRole
{
	REQ_PARTICIPANT=0,
	NON_PARTICIPANT=1,
	OPT_PARTICIPAN=3,
	UNDEFINED=4
}
