/*
 * Declares one five-member enum; Refused, listed first, is its zero default.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum WorldSettingWriteStatus
{
	Refused,
	Unavailable,
	Invalid,
	Queued,
	Applied
}
