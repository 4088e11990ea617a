/*
 * Declares one three-member enum; Experience, listed first, is its zero default.
 */
namespace ZalraRia.Cyribex.Crucible;
public enum SkillModifierKind
{
	Experience,
	Level,
	DeathLoss
}
