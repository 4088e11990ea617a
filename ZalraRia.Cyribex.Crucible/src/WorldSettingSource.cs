/*
 * Declares one three-member enum; World, listed first, is its default zero value.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum WorldSettingSource
{
	World,
	Config,
	Default
}
