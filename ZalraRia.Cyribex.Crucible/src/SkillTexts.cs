/*
 * Builds skill display text. GameWord gives a game skill's console word as "skill_" plus its
 * lowercase name, or plus the id's string form if the game table has no name. Name and Description
 * use the translation when the key exists and otherwise the definition's own text.
 */
using System;
using System.Linq;
namespace ZalraRia.Cyribex.Crucible
{ public static class SkillTexts
  { public static string GameWord(SkillId id) { var name=VanillaSkills.NameOf(id); return "skill_"+(name!=null ? name.ToLowerInvariant() : id.ToString()); }
    public static string Name(SkillDefinition skill,ProductTranslations translations,string language) { return Text(skill,skill.NameKey,skill.Name,translations,language); }
    public static string Description(SkillDefinition skill,ProductTranslations translations,string language) { return Text(skill,skill.DescriptionKey,skill.Description,translations,language); }
    /// <summary>
    /// A null skill throws even when translations are missing.
    /// </summary>
    static string Text(SkillDefinition skill,string key,string fallback,ProductTranslations translations,string language) { if(skill==null) throw new ArgumentNullException("skill"); if(translations==null || !translations.Keys.Contains(key)) return fallback; return translations.Text(key,language); }
  }
}
