/*
 * Records each compensation leave item's type and the user id it was created for.
 */
namespace Oblatix.ManicTime.Server.LeaveOfAbsence.CompensationLeaves.Storage
{
	public enum CompensationLeaveItemType
	{
		Overtime,
		TimeInLieu
	}

	public record CompensationLeaveItem(CompensationLeaveItemType Type, int CreatedForUser);

	public record CompensationLeaveData(CompensationLeaveItem[] Items);
}
