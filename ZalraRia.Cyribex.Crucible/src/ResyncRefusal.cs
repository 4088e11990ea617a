/*
 * Declares one enum whose first member, None, is the zero default.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum ResyncRefusal
{
	None,
	Disabled,
	SteppedAside,
	ProfileUsedCheats,
	WorldCheated,
	MarkedItemsHeld
}
