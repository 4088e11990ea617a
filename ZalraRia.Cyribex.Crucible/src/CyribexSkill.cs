/*
 * Wraps one registered skill: it builds the game's SkillDef from the registration's definition,
 * reads levels and routes level edits through CyribexSkills.Edit. The local player's level passes
 * through the Progression modifiers. Another player's level is read from a float published on that
 * player's ZDO, then sanitized. Dispose acts only once: it marks the skill unregistered, disposes
 * the registration and removes the skill from CyribexSkills, after which Raise does nothing.
 */
using System;
using System.Collections.Concurrent;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>Singleton native skill registration with local textures and a live effective-level facade.</summary>
    public sealed class CyribexSkill : IDisposable
    {
        private readonly SkillRegistration registration;
        private readonly Func<Sprite> icon;

        public bool Registered { get; private set; } = true;

        internal CyribexSkill(SkillRegistration registration, Func<Sprite> icon,
            ProductTranslations texts)
        {
            this.registration = registration;
            this.icon = icon;
            Texts = texts;
            GameDefinition = new Skills.SkillDef
            {
                m_skill = Type, m_description = Definition.Description,
                m_increseStep = Definition.IncreaseStep
            };
        }

        public SkillDefinition Definition => registration.Definition;
        /// <summary>
        /// The definition's numeric Id is cast directly into the game's SkillType enum, so that Id
        /// value is the game's skill key.
        /// </summary>
        public Skills.SkillType Type => (Skills.SkillType)Definition.Id.Value;
        public Skills.SkillDef GameDefinition { get; }
        public ProductTranslations Texts { get; }

        /// <summary>Effective Progression-modified level for the local player or an authority-synchronized remote player.</summary>
        public float Of(Player player)
        {
            if (player == null) return 0f;
            if (player == Player.m_localPlayer)
            {
                return CyribexSkills.Modifiers.EffectiveLevel(Definition.Id, player.GetSkillLevel(Type));
            }
            var view = player.GetComponent<ZNetView>();
            // A remote player without a valid ZNetView reads as 0, and so does one that has no
            // published value, because the ZDO default is 0.
            return view != null && view.IsValid()
                ? PublishedLevel.Sanitize(view.GetZDO().GetFloat(Definition.PublishKey, 0f)) : 0f;
        }

        public float Local() => Of(Player.m_localPlayer);

        /// <summary>Unmodified local level for operator controls that must not need modifiers.</summary>
        public float SavedLevel()
        {
            // Reads stored progress with no modifiers applied; a missing local player or missing
            // progress gives 0.
            SkillProgress? progress = CyribexSkills.Progress(Player.m_localPlayer, Type);
            return progress?.Level ?? 0f;
        }

        public void Raise(float factor = 1f)
        {
            if (Registered) Player.m_localPlayer?.RaiseSkill(Type, factor);
        }

        public bool TrySetLevel(float level, out string message)
            => CyribexSkills.Edit(this, _ => SkillMath.SetLevel(level), out message);

        public bool TryReset(out string message)
            => CyribexSkills.Edit(this, _ => SkillProgress.Zero, out message);

        internal void FindIcon()
        {
            // Skips when an icon is already set, no icon factory was given, or the process is
            // headless. The factory therefore keeps being tried only until it yields a sprite, and
            // a throw is logged rather than rethrown.
            if (GameDefinition.m_icon != null || icon == null || CyribexHeadless.IsHeadless) return;
            try { GameDefinition.m_icon = icon(); }
            catch (Exception ex) { CyribexSkills.Log?.Warning($"Skill icon for {Definition.Identity} failed: {ex.GetType().Name}"); }
        }

        public void Dispose()
        {
            if (!Registered) return;
            Registered = false;
            registration.Dispose();
            CyribexSkills.Forget(this);
        }
    }
}
