/*
 * Adds custom skills to the game's Skills component through Harmony patches, and lets other
 * products attach per-skill extensions: experience scaling, extra skill-page lines, icons and
 * published levels. Install binds the server-authoritative experience multiplier and patches
 * Skills, Player, ZNetScene and the localization type; Uninstall removes the patches and clears
 * every extension. Registered skills live in a locked dictionary and are handed out sorted by
 * identity; they are added to each Skills instance on Awake, and to the local player's at
 * registration. Update, called with the frame delta, rewrites localized names when their revision
 * changes and writes the local player's levels into the player's ZDO. Saves with importable data
 * are read before Skills.Load and applied after Player.Load, while death loss and the cheat
 * commands are intercepted to apply modifiers and edit policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public static class CyribexSkills
    {
        /// <summary>
        /// Set in Install; most callers use Log?, so code that runs before Install does not throw
        /// for lack of a logger.
        /// </summary>
        internal static CyribexLog Log;

        /// <summary>
        /// Created in Install and set to null in Uninstall; Patch uses it without a null check, so
        /// Patch is only called from Install after this is assigned.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Bound in Install with default 1 and range 0–10; while it is null, BeforeRaiseSkill
        /// treats the global multiplier as 1.
        /// </summary>
        private static ConfigEntry<float> experienceSetting;
        /// <summary>
        /// Seconds added up by Update; it goes back to 0 once it reaches 2, so Update calls
        /// ApplyTexts at most every two seconds.
        /// </summary>
        private static float textTimer;
        /// <summary>
        /// Custom skills keyed by id; the dictionary is also its own lock. Register replaces any
        /// earlier entry under the same id.
        /// </summary>
        private static readonly Dictionary<SkillId, CyribexSkill> skills = new Dictionary<SkillId, CyribexSkill>();
        /// <summary>
        /// Its Due, Publish and Reset decide when and which levels Update writes to the ZDO; it is
        /// reset when there is no local player and on Uninstall.
        /// </summary>
        private static readonly SkillLevelPublisher publisher = new SkillLevelPublisher(1f);
        /// <summary>
        /// Revision of the names last written; -1 means none yet, and Register sets it back to -1
        /// so the next ApplyTexts writes again.
        /// </summary>
        private static long appliedTexts = -1;
        // Cached privates.
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SkillData =
            AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
        /// <summary>
        /// Reads the player that owns a Skills instance, used to limit experience providers to the
        /// local player and to show cheat messages.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Player> SkillsPlayer =
            AccessTools.FieldRefAccess<Skills, Player>("m_player");
        /// <summary>
        /// Looked up by reflection; GetSkill returns null when the method was not found.
        /// </summary>
        private static readonly MethodInfo GetSkillMethod = AccessTools.Method(typeof(Skills), "GetSkill");
        /// <summary>
        /// Invoked after a cheat raise only when the Skills instance has its skill cap on.
        /// </summary>
        private static readonly MethodInfo RebalanceMethod = AccessTools.Method(typeof(Skills), "RebalanceSkills");
        /// <summary>
        /// Keyed weakly by Skills instance, so a block whose Skills is collected before Player.Load
        /// goes with it; written in BeforeSkillsLoad and taken once in AfterPlayerLoad.
        /// </summary>
        private static readonly ConditionalWeakTable<Skills, SavedBlock> pendingImports = new ConditionalWeakTable<Skills, SavedBlock>();
        /// <summary>
        /// Guards the four provider dictionaries and raisingExtension; Register also takes it to
        /// check publish keys.
        /// </summary>
        private static readonly object extensionsGate = new object();
        /// <summary>
        /// Keyed by ExtensionKey, so each owner may have one experience provider per skill.
        /// </summary>
        private static readonly Dictionary<string, ExperienceProvider> experienceProviders = new Dictionary<string, ExperienceProvider>(StringComparer.Ordinal);
        private static readonly Dictionary<string, PageProvider> pageProviders = new Dictionary<string, PageProvider>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by skill alone: a skill has at most one icon owner at a time.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, IconProvider> iconProviders = new Dictionary<Skills.SkillType, IconProvider>();
        /// <summary>
        /// Keyed by publish key; these keys share one space with custom skills' PublishKey, and
        /// both Register and RegisterPublishedLevel check the other side.
        /// </summary>
        private static readonly Dictionary<string, PublishedSkillProvider> publishedProviders = new Dictionary<string, PublishedSkillProvider>(StringComparer.Ordinal);
        /// <summary>
        /// True while experience providers run; a provider that raises a skill from inside its
        /// callback gets the factor back unchanged instead of re-entering the providers.
        /// </summary>
        private static bool raisingExtension;

        /// <summary>
        /// Reference-type holder for parsed save records, as a ConditionalWeakTable value must be a
        /// class.
        /// </summary>
        private sealed class SavedBlock
        {
            public IReadOnlyList<SkillRecord> Records = Array.Empty<SkillRecord>();
        }

        /// <summary>
        /// Links a game skill to the ZDO key its level is published under.
        /// </summary>
        private sealed class PublishedSkillProvider
        {
            internal string Owner = "";
            internal Skills.SkillType Skill;
            internal string Key = "";
        }

        /// <summary>
        /// Warned makes a failing provider log only its first failure.
        /// </summary>
        private sealed class ExperienceProvider
        {
            internal string Owner = "";
            internal Skills.SkillType Skill;
            internal Func<Player, float, float> Scale;
            internal bool Warned;
        }

        private sealed class PageProvider
        {
            internal string Owner = "";
            internal Skills.SkillType Skill;
            internal Func<Player, float, IReadOnlyList<SkillPageLine>> Write;
            internal bool Warned;
        }

        /// <summary>
        /// Remembers the icon a definition had before the provider wrote its own, so Restore can
        /// put it back.
        /// </summary>
        private sealed class IconWrite
        {
            // Weak: skills reload between worlds, and the provider outlives them.
            internal WeakReference<Skills.SkillDef> Definition;
            internal Sprite Before;
            internal Sprite Written;
        }

        /// <summary>
        /// Icon caches the first non-null sprite returned by Load; Writes lists each definition it
        /// was written to.
        /// </summary>
        private sealed class IconProvider
        {
            internal string Owner = "";
            internal Func<Sprite> Load;
            internal Sprite Icon;
            internal readonly List<IconWrite> Writes = new List<IconWrite>();
            internal bool Warned;

            // Put back only where ours is still there — another skill may have taken the slot since.
            internal void Restore()
            {
                foreach (IconWrite write in Writes)
                {
                    if (write.Definition.TryGetTarget(out Skills.SkillDef definition) && definition.m_icon == write.Written)
                        definition.m_icon = write.Before;
                }
                // Emptied after the pass, so a second Restore does nothing.
                Writes.Clear();
            }
        }

        /// <summary>
        /// Returned by the Register* methods; Dispose swaps the action out with
        /// Interlocked.Exchange, so repeated or concurrent calls run it at most once.
        /// </summary>
        private sealed class SkillExtensionLease : IDisposable
        {
            private Action remove;

            internal SkillExtensionLease(Action remove) { this.remove = remove; }

            public void Dispose() { Interlocked.Exchange(ref remove, null)?.Invoke(); }
        }

        public static SkillRegistry Registry { get; } = new SkillRegistry();
        public static SkillModifiers Modifiers { get; } = new SkillModifiers();

        // Stable order, so the skill list is the same on every peer.
        public static IReadOnlyList<CyribexSkill> All
        {
            get
            {
                // Sorted into a new array under the lock, so callers iterate a snapshot without
                // holding it.
                lock (skills) return skills.Values.OrderBy(s => s.Definition.Identity, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>
        /// Checks the publish key against published providers, registers the definition with
        /// Registry, stores the skill, adds it to the local player's Skills, finds its icon once
        /// ZNetScene exists, and forces names to be rewritten.
        /// </summary>
        public static CyribexSkill Register(SkillDefinition definition,
            Func<Sprite> icon = null, ProductTranslations texts = null)
        {
            lock (extensionsGate)
            {
                if (publishedProviders.ContainsKey(definition.PublishKey))
                    throw new InvalidOperationException("Skill publish key already registered: " + definition.PublishKey);
            }
            var skill = new CyribexSkill(Registry.Register(definition), icon, texts);
            lock (skills) skills[definition.Id] = skill;
            // The local player's Skills has already run Awake, so it would not otherwise get the
            // new definition; later Skills instances get it in AfterSkillsAwake.
            AddTo(Player.m_localPlayer?.GetSkills());
            if (ZNetScene.instance) skill.FindIcon();
            appliedTexts = -1; // force a rewrite
            ApplyTexts();
            return skill;
        }

        /// <summary>
        /// Removes the entry only if it is still this very instance, so a stale skill cannot
        /// unregister a newer one under the same id.
        /// </summary>
        internal static void Forget(CyribexSkill skill)
        {
            lock (skills)
            {
                if (skills.TryGetValue(skill.Definition.Id, out CyribexSkill current) && ReferenceEquals(current, skill))
                    skills.Remove(skill.Definition.Id);
            }
        }

        /// <summary>
        /// Negative game types are never looked up, as custom ids are built from non-negative raw
        /// values.
        /// </summary>
        public static bool TryGet(Skills.SkillType type, out CyribexSkill skill)
        {
            lock (skills)
                if ((int)type >= 0 && skills.TryGetValue(SkillId.FromRaw((int)type), out skill)) return true;
            skill = null;
            return false;
        }

        public static SkillModifier AddModifier(string owner, Skills.SkillType skill,
            SkillModifierKind kind, float value)
        {
            return Modifiers.Add(owner, SkillId.FromRaw((int)skill), kind, value);
        }

        /// <summary>
        /// Order of sources: a custom skill answers for itself; a remote player with a published
        /// key for this game skill gives the level read from their ZDO; the local player gets
        /// Modifiers applied to the game level; any other remote player gets the plain game level.
        /// </summary>
        public static float EffectiveLevel(Player player, Skills.SkillType type)
        {
            if (!player) return 0;
            if (TryGet(type, out CyribexSkill skill)) return skill.Of(player);
            if (player != Player.m_localPlayer && TryPublishedGameLevel(player, type, out float published)) return published;
            return player == Player.m_localPlayer
                ? Modifiers.EffectiveLevel(SkillId.FromRaw((int)type), player.GetSkillLevel(type))
                : player.GetSkillLevel(type);
        }

        /// <summary>
        /// Before the plugin is ready the decision is made as single player, with the remaining
        /// facts false or default.
        /// </summary>
        public static SkillEditDecision EditDecision(string productId)
        {
            return Plugin.IsReady
                ? SkillEditPolicy.Decide(CyribexAuthority.Facts(productId))
                : SkillEditPolicy.Decide(new AuthorityFacts(SessionRole.SinglePlayer, false, false,
                    default(ServerCrucible), default(PeerClass), default(ServerProduct)));
        }

        /// <summary>
        /// Reads the existing skill data entry only; returns null with no player or when the
        /// character has no entry for the type yet.
        /// </summary>
        internal static SkillProgress? Progress(Player player, Skills.SkillType type)
        {
            Dictionary<Skills.SkillType, Skills.Skill> data = player ? SkillData(player.GetSkills()) : null;
            return data != null && data.TryGetValue(type, out Skills.Skill skill)
                ? new SkillProgress(skill.m_level, skill.m_accumulator) : null;
        }

        /// <summary>
        /// Checks edit policy and that a local player exists, fetches the skill through GetSkill,
        /// passes its level and accumulator to change, and writes both results back; message is
        /// empty on success.
        /// </summary>
        internal static bool Edit(CyribexSkill skill, Func<SkillProgress, SkillProgress> change, out string message)
        {
            SkillEditDecision decision = EditDecision(skill.Definition.Owner);
            Player player = Player.m_localPlayer;
            if (!decision.Allowed || !player)
            { message = decision.Allowed ? "No local character has skills to edit." : decision.Message; return false; }
            Skills.Skill current = GetSkill(player.GetSkills(), skill.Type);
            if (current == null)
            { message = "The skill " + skill.Definition.Name + " is not known to this character."; return false; }
            SkillProgress edited = change(new SkillProgress(current.m_level, current.m_accumulator));
            current.m_level = edited.Level;
            current.m_accumulator = edited.Accumulator;
            message = ""; return true;
        }

        private static Skills.Skill GetSkill(Skills skills, Skills.SkillType type)
        {
            // Returns null when the method is missing or the result is not a Skill.
            return GetSkillMethod?.Invoke(skills, new object[] { type }) as Skills.Skill;
        }

        private static void AddTo(Skills target)
        {
            if (!target) return;
            foreach (CyribexSkill skill in All)
            {
                // Types already present are skipped, so Awake and Register can both call this
                // without adding a definition twice; null entries are ignored.
                if (target.m_skills.Exists(def => def != null && def.m_skill == skill.Type)) continue;
                target.m_skills.Add(skill.GameDefinition);
            }
        }

        internal static void Install(ConfigFile config, ManualLogSource logger)
        {
            Log = CyribexLog.For(logger, "Crucible");
            // Server-authoritative, so in multiplayer the server's value is the one
            // BeforeRaiseSkill reads.
            experienceSetting = CyribexConfig.Bind(config,
                "Skills", "ExperienceMultiplier", 1f,
                "Multiplies experience in every CyriBex custom skill (products' own skills, not the game's). The server's value applies in multiplayer. Crucible owns this server setting; its value applies to joining clients.",
                ConfigScope.ServerAuthoritative, new AcceptableValueRange<float>(0f, 10f));

            harmony = new Harmony("com.cyribex.crucible.skills");
            // Each patch stands alone: a method that cannot be found only switches off its own
            // part, as Patch logs and returns.
            Patch(typeof(Skills), "Awake", postfix: nameof(AfterSkillsAwake));
            Patch(typeof(Skills), "IsSkillValid", postfix: nameof(AfterIsSkillValid));
            Patch(typeof(Skills), "Load", prefix: nameof(BeforeSkillsLoad));
            Patch(typeof(Player), "Load", postfix: nameof(AfterPlayerLoad));
            Patch(typeof(Skills), "RaiseSkill", prefix: nameof(BeforeRaiseSkill));
            Patch(typeof(Skills), "LowerAllSkills", prefix: nameof(BeforeLowerAll), postfix: nameof(AfterLowerAll));
            Patch(typeof(Skills), "CheatRaiseSkill", prefix: nameof(BeforeCheatRaise), postfix: nameof(AfterCheatRaise));
            Patch(typeof(Skills), "CheatResetSkill", prefix: nameof(BeforeCheatReset), postfix: nameof(AfterCheatReset));
            Patch(typeof(ZNetScene), "Awake", postfix: nameof(AfterZNetSceneAwake));

            // Names are written when the language is set up, and on a timer in Update.
            System.Type localization = CyribexTranslations.LocalizationType.Get();
            if (localization != null) Patch(localization, "SetupLanguage", postfix: nameof(AfterSetupLanguage));
            else Log.Warning("Localization type not found; custom skill names stay untranslated.");
        }

        /// <summary>
        /// Prefix and postfix are names of static methods of this class, resolved by HarmonyMethod.
        /// </summary>
        private static void Patch(System.Type type, string method, string prefix = null, string postfix = null)
        {
            MethodInfo original = AccessTools.Method(type, method);
            if (original == null) { Log?.Warning("Skill registry: " + type.Name + "." + method + " not found; that part is off."); return; }
            harmony.Patch(original,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(CyribexSkills), prefix),
                postfix: postfix == null ? null : new HarmonyMethod(typeof(CyribexSkills), postfix));
        }

        internal static void Uninstall()
        {
            // Unpatches only patches under this Harmony id; registered skills and the definitions
            // already added to Skills stay.
            harmony?.UnpatchAll(harmony.Id);
            harmony = null;
            publisher.Reset();
            ResetExtensions();
        }

        internal static void Update(float deltaTime)
        {
            textTimer += deltaTime;
            if (textTimer >= 2f)
            {
                textTimer = 0;
                ApplyTexts();
            }

            Player p = Player.m_localPlayer;
            // No local player: the publisher is reset so the next character starts fresh.
            if (!p) { publisher.Reset(); return; }
            var nview = p.GetComponent<ZNetView>();
            // Only the owner of the player's network view writes its ZDO.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            if (!HasPublishedLevels()) return;
            if (!publisher.Due(p.GetPlayerID(), deltaTime)) return;
            IReadOnlyList<CyribexSkill> skills = All;
            KeyValuePair<string, float>[] published = PublishedGameLevels(p);
            // Custom skill levels keyed by PublishKey are joined with published game-skill levels;
            // the publisher returns those to write now, and an empty result writes nothing.
            IReadOnlyList<KeyValuePair<string, float>> ready = publisher.Publish(
                skills.Select(skill => new KeyValuePair<string, float>(skill.Definition.PublishKey, skill.Of(p)))
                    .Concat(published));
            if (ready.Count == 0) return;
            ZDO zdo = nview.GetZDO();
            foreach (KeyValuePair<string, float> level in ready) zdo.Set(level.Key, level.Value);
        }

        private static void ApplyTexts()
        {
            // Sum of each skill's texts revision, 0 where it has none, plus the registry's; e.g.
            // texts revisions 3 and 0 with registry revision 5 give 8, and an unchanged 8 skips
            // the rewrite.
            long revision = All.Sum(s => s.Texts?.Revision ?? 0) + Registry.Revision;
            if (revision == appliedTexts) return;
            System.Type localizationType = CyribexTranslations.LocalizationType.Get();
            object instance = localizationType == null ? null
                : Traverse.Create(localizationType).Field("m_instance").GetValue();
            // With no localization instance yet, appliedTexts is left as it was, so the next tick
            // tries again.
            if (instance == null) return;
            AddNames(instance);
            appliedTexts = revision;
        }

        private static void AddNames(object localization, string setupLanguage = null)
        {
            // Uses the language passed in by SetupLanguage when given, otherwise asks the instance
            // for its selected language; both go through CyribexLanguages.Normalize.
            string reported = setupLanguage ?? AccessTools.Method(localization.GetType(),
                "GetSelectedLanguage")?.Invoke(localization, null)?.ToString();
            string language = CyribexLanguages.Normalize(reported);
            MethodInfo addWord = AccessTools.Method(localization.GetType(), "AddWord");
            foreach (CyribexSkill skill in All)
            {
                // The description is written onto the game definition directly, while the name is
                // added as a localization word under the skill's game word key.
                skill.GameDefinition.m_description = SkillTexts.Description(
                    skill.Definition, skill.Texts, language);
                addWord?.Invoke(localization, new object[] {
                    SkillTexts.GameWord(skill.Definition.Id),
                    SkillTexts.Name(skill.Definition, skill.Texts, language) });
            }
            // Clear cached lookups so the new names show.
            Traverse.Create(localization).Field("m_cache").Method("EvictAll").GetValue();
        }

        private static void AfterSetupLanguage(object __instance, string __0)
        {
            // __0 is SetupLanguage's first argument; any exception is caught and logged by type
            // name only, so the game's language setup carries on.
            try { AddNames(__instance, __0); }
            catch (System.Exception e) { Log?.Warning("Skill names not added: " + e.GetType().Name); }
        }

        private static void AfterSkillsAwake(Skills __instance)
        {
            AddTo(__instance);
            // Icons are applied after AddTo, so the definitions just added are covered too.
            ApplyRegisteredIcons(__instance);
        }

        // Registered custom ids count as valid skills.
        private static void AfterIsSkillValid(Skills.SkillType __0, ref bool __result)
        {
            // Only turns a false result into true, and only for non-negative ids the registry
            // knows; it never rejects a skill the game accepts.
            if (!__result && (int)__0 >= 0 && Registry.IsRegistered(SkillId.FromRaw((int)__0))) __result = true;
        }

        private static void AfterZNetSceneAwake()
        {
            // Icons are found once the scene exists, and Register does the same when the scene is
            // already there.
            foreach (var skill in All) skill.FindIcon();
            ApplyRegisteredIcons(Player.m_localPlayer?.GetSkills());
        }

        // The raw skills block is kept for the import that runs once the player has loaded.
        private static void BeforeSkillsLoad(Skills __instance, ZPackage __0)
        {
            // Nothing to import: leave the game's load completely alone, so vanilla and every
            // other product keep the exact code path they have always had.
            if (!All.Any(s => s.Definition.ImportFrom.Count > 0)) return;
            // The read position is saved and restored in finally, so the game's own Load reads the
            // block from the same start whether or not parsing worked.
            int start = __0.GetPos();
            try
            {
                var records = SkillSaveData.Read(__0.GetArray(), start);
                // ConditionalWeakTable.Add throws on an existing key, so an earlier block for the
                // same Skills is removed first and replaced.
                pendingImports.Remove(__instance);
                pendingImports.Add(__instance, new SavedBlock { Records = records });
            }
            catch (Exception e) { Log?.Warning("Skill import skipped, unreadable skills block: " + e.GetType().Name); }
            finally { __0.SetPos(start); }
        }

        /// <summary>
        /// Takes the pending block once and removes it before planning, so a failed import is not
        /// retried on a later load; the predicate tells the plan which markers the character
        /// already carries.
        /// </summary>
        private static void AfterPlayerLoad(Player __instance)
        {
            Skills playerSkills = __instance.GetSkills();
            if (!playerSkills || !pendingImports.TryGetValue(playerSkills, out SavedBlock saved)) return;
            pendingImports.Remove(playerSkills);
            try
            {
                foreach (SkillImportAction action in SkillImport.Plan(saved.Records,
                    All.Select(s => s.Definition), name => __instance.m_customData.ContainsKey(name)))
                {
                    if (action.Applied)
                    {
                        // The target id is cast back to the game's skill type; when GetSkill gives
                        // no entry, continue skips this action altogether, marker included.
                        Skills.Skill skill = GetSkill(playerSkills, (Skills.SkillType)action.Target.Id.Value);
                        if (skill == null) continue;
                        // Level and accumulator move together.
                        skill.m_level = action.Imported.Level;
                        skill.m_accumulator = action.Imported.Accumulator;
                    }
                    // One mark either way — a save must never be imported twice nor offered twice.
                    __instance.m_customData[action.Marker] = action.SourceIdentity;
                    Log?.Info("Skill import " + action);
                }
            }
            catch (Exception e) { Log?.Warning("Skill import failed: " + e.GetType().Name); }
        }

        private static void BeforeRaiseSkill(Skills __instance, Skills.SkillType __0, ref float __1)
        {
            // Types at or below zero are left untouched.
            if ((int)__0 <= 0) return;
            // CyriBex extensions transform the calculation-base total. Crucible's multiplier remains a separate final step.
            __1 = ApplyRegisteredExperience(__instance, __0, __1);
            SkillId id = SkillId.FromRaw((int)__0);
            // A custom skill follows both global experience policies. A vanilla skill may gain a private
            // policy multiplier, but its global multiplier remains the vanilla skill's responsibility.
            float global = Registry.IsRegistered(id) && experienceSetting != null
                ? CyribexConfig.Effective(experienceSetting, "com.cyribex.crucible",
                    ConfigScope.ServerAuthoritative, 1f, true)
                : 1f;
            float local = Modifiers.ExperienceMultiplier(id);
            // SkillMath.ExperienceFactor is called only when at least one multiplier differs from
            // 1, so the usual case leaves the factor as the providers left it.
            if (local != 1 || global != 1) __1 = SkillMath.ExperienceFactor(__1, local, global);
        }

        // LowerAllSkills is the vanilla skill tax at death.
        // Scaling the result lets 0 become a true no-loss policy and 2 punish harder without going outside the skill's valid range.
        private static void BeforeLowerAll(Skills __instance, out Dictionary<Skills.SkillType, float> __state)
        {
            // Levels are recorded only for skills whose death-loss multiplier is not 1; when there
            // are none __state stays null and the postfix does nothing.
            __state = null;
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(__instance);
            if (data == null) return;
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in data)
            {
                if ((int)pair.Key < 0) continue;
                if (Modifiers.DeathLossMultiplier(SkillId.FromRaw((int)pair.Key)) == 1f) continue;
                (__state ?? (__state = new Dictionary<Skills.SkillType, float>()))[pair.Key] =
                    pair.Value.m_level;
            }
        }

        private static void AfterLowerAll(Skills __instance, Dictionary<Skills.SkillType, float> __state)
        {
            if (__state == null) return;
            Dictionary<Skills.SkillType, Skills.Skill> data = SkillData(__instance);
            foreach (KeyValuePair<Skills.SkillType, float> before in __state)
            {
                if (!data.TryGetValue(before.Key, out var skill)) continue;
                // Example: level 50 before death, 45 after the game's loss, so loss is 5; a
                // multiplier of 0 sets 50 again, 2 gives 40, passed through SkillMath.SetLevel.
                // The accumulator is not changed here.
                float loss = before.Value - skill.m_level;
                skill.m_level = SkillMath.SetLevel(
                    before.Value - loss * Modifiers.DeathLossMultiplier(SkillId.FromRaw((int)before.Key))).Level;
            }
        }

        private static bool Allowed(CyribexSkill skill)
        {
            SkillEditDecision decision = EditDecision(skill.Definition.Owner);
            // A denial is shown in the console with the policy's message.
            if (!decision.Allowed) Console.instance?.Print("Skill " + skill.Definition.Name + ": " + decision.Message);
            return decision.Allowed;
        }

        private static void CheatRaise(Skills skills, CyribexSkill custom, float value, bool showMessage)
        {
            Skills.Skill skill = GetSkill(skills, custom.Type);
            if (skill == null) return;
            // Only the edited level is written back; the edited accumulator is not used.
            SkillProgress edited = SkillMath.CheatRaise(new SkillProgress(skill.m_level, skill.m_accumulator), value);
            skill.m_level = edited.Level;
            // With the skill cap on, the game's rebalance runs for this skill after its level
            // changed.
            if (skills.m_useSkillCap) RebalanceMethod?.Invoke(skills, new object[] { custom.Type });
            if (!showMessage) return;
            // The $-prefixed keys are passed to the HUD message, with the level cut to an integer.
            SkillsPlayer(skills)?.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $" +
                SkillTexts.GameWord(custom.Definition.Id) + ": " + ((int)skill.m_level), 0, skill.m_info?.m_icon);
            Console.instance?.Print("Skill " + custom.Definition.Name + " = " + skill.m_level);
        }

        /// <summary>
        /// An unknown name returns true so the game's command runs; a custom skill returns false,
        /// skipping the game's command even when policy denies the raise.
        /// </summary>
        private static bool BeforeCheatRaise(Skills __instance, string __0, float __1, bool __2)
        {
            SkillDefinition definition = Registry.Find(__0);
            if (definition == null || !TryGet((Skills.SkillType)definition.Id.Value, out CyribexSkill skill))
                return true;
            if (Allowed(skill)) CheatRaise(__instance, skill, __1, __2);
            return false;
        }

        private static void AfterCheatRaise(Skills __instance, string __0, float __1)
        {
            // After the game has raised its own skills for "all" in any case, each custom skill
            // that policy allows is raised without a message.
            if (__0 == null || __0.ToLowerInvariant() != "all") return;
            foreach (var skill in All)
                if (EditDecision(skill.Definition.Owner).Allowed) CheatRaise(__instance, skill, __1, false);
        }

        private static bool BeforeCheatReset(Skills __instance, string __0)
        {
            // A custom skill is reset here; the game's command does not know its name.
            SkillDefinition definition = Registry.Find(__0);
            // Same split as BeforeCheatRaise: unknown names go to the game, custom ones never do.
            if (definition == null || !TryGet((Skills.SkillType)definition.Id.Value, out CyribexSkill skill))
                return true;
            if (Allowed(skill))
            {
                __instance.ResetSkill(skill.Type);
                Console.instance?.Print("Skill " + skill.Definition.Name + " reset");
            }
            return false;
        }

        private static void AfterCheatReset(Skills __instance, string __0)
        {
            // For "all", custom skills are reset after the game's own reset, one by one as policy
            // allows.
            if (__0 == null || __0.ToLowerInvariant() != "all") return;
            foreach (var skill in All)
                if (EditDecision(skill.Definition.Owner).Allowed) __instance.ResetSkill(skill.Type);
        }

        private static string ExtensionKey(string owner, Skills.SkillType skill)
        {
            // The owner may not contain NUL, so the NUL separator keeps keys distinct; owner "x"
            // with skill 12 gives "x", NUL, "12".
            if (string.IsNullOrWhiteSpace(owner) || owner.IndexOf('\0') >= 0)
                throw new ArgumentException("Skill extension owner required.", nameof(owner));
            // Zero and negative skill types are rejected for every extension kind.
            if ((int)skill <= 0) throw new ArgumentOutOfRangeException(nameof(skill));
            return owner + "\0" + ((int)skill);
        }

        public static IDisposable RegisterPublishedLevel(string owner, Skills.SkillType skill,
            string publishKey)
        {
            ExtensionKey(owner, skill); // validates owner and skill
            if (string.IsNullOrWhiteSpace(publishKey) || publishKey.IndexOf('\0') >= 0)
                throw new ArgumentException("Skill publish key required.", nameof(publishKey));
            // Only skill types defined by the game's enum may be published here; custom skills
            // publish through their own PublishKey.
            if (!Enum.IsDefined(typeof(Skills.SkillType), skill))
                throw new ArgumentException("Use the custom skill registry for custom skills.", nameof(skill));
            var provider = new PublishedSkillProvider { Owner = owner, Skill = skill, Key = publishKey };
            lock (extensionsGate)
            {
                // The key may not be used by another published provider nor by any custom skill's
                // PublishKey.
                if (publishedProviders.ContainsKey(publishKey) || All.Any(s => s.Definition.PublishKey == publishKey))
                    throw new InvalidOperationException("Skill publish key already registered: " + publishKey);
                publishedProviders.Add(publishKey, provider);
            }
            // The lease removes the entry only while it still holds this provider, so disposing an
            // old lease cannot drop a newer registration.
            return new SkillExtensionLease(() => { lock (extensionsGate)
                if (publishedProviders.TryGetValue(publishKey, out var current) && ReferenceEquals(current, provider))
                    publishedProviders.Remove(publishKey); });
        }

        private static bool HasPublishedLevels()
        {
            // The two locks are taken one after the other, never nested.
            lock (skills) if (skills.Count > 0) return true;
            lock (extensionsGate) return publishedProviders.Count > 0;
        }

        private static KeyValuePair<string, float>[] PublishedGameLevels(Player player)
        {
            PublishedSkillProvider[] ours; lock (extensionsGate) ours = publishedProviders.Values.ToArray();
            // The local player's modifiers are applied before publishing, so peers read the same
            // level EffectiveLevel gives locally.
            return ours.Select(p => new KeyValuePair<string, float>(p.Key,
                Modifiers.EffectiveLevel(SkillId.FromRaw((int)p.Skill), player.GetSkillLevel(p.Skill)))).ToArray();
        }

        private static bool TryPublishedGameLevel(Player player, Skills.SkillType skill, out float level)
        {
            // With several keys for one skill, the ordinally first is read, so each peer picks the
            // same one.
            string key; lock (extensionsGate) key = publishedProviders.Values.Where(p => p.Skill == skill)
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key).FirstOrDefault();
            level = 0;
            if (key == null) return false;
            var nview = player.GetComponent<ZNetView>();
            // Returns true once a key exists, even when the view is invalid and the level stays 0;
            // a read value goes through PublishedLevel.Sanitize.
            if (nview && nview.IsValid()) level = PublishedLevel.Sanitize(nview.GetZDO().GetFloat(key, 0f));
            return true;
        }

        public static IDisposable RegisterExperience(string owner, Skills.SkillType skill,
            Func<Player, float, float> scale)
        {
            string key = ExtensionKey(owner, skill);
            var provider = new ExperienceProvider { Owner = owner, Skill = skill,
                Scale = scale ?? throw new ArgumentNullException(nameof(scale)) };
            lock (extensionsGate)
            {
                if (experienceProviders.ContainsKey(key)) throw new InvalidOperationException("Experience provider already registered: " + owner);
                experienceProviders.Add(key, provider);
            }
            return new SkillExtensionLease(() => { lock (extensionsGate)
                if (experienceProviders.TryGetValue(key, out var current) && ReferenceEquals(current, provider))
                    experienceProviders.Remove(key); });
        }

        private static float ApplyRegisteredExperience(Skills target, Skills.SkillType skill, float factor)
        {
            Player player = Player.m_localPlayer;
            // Runs only for the local player's own Skills, and not while providers are already
            // running.
            if (raisingExtension || !player || SkillsPlayer(target) != player) return factor;
            ExperienceProvider[] providers;
            lock (extensionsGate)
            {
                if (experienceProviders.Count == 0) return factor;
                // Providers for this skill are ordered by owner, so each peer chains them the same
                // way.
                providers = experienceProviders.Values.Where(p => p.Skill == skill).OrderBy(p => p.Owner, StringComparer.Ordinal).ToArray();
            }
            raisingExtension = true;
            try
            {
                // Each provider receives the previous result: a factor of 1 scaled to 1.5 by the
                // first and given 0.5 more by the second ends at 2.
                foreach (ExperienceProvider provider in providers)
                {
                    // Checked again per provider, so a lease disposed during the loop stops its
                    // provider from running.
                    lock (extensionsGate)
                        if (!experienceProviders.Values.Contains(provider)) continue;
                    try
                    {
                        float next = provider.Scale(player, factor);
                        // One provider cannot poison the game's own level/accumulator math.
                        if (float.IsNaN(next) || float.IsInfinity(next) || next < 0)
                            throw new InvalidOperationException("Invalid experience factor.");
                        factor = next;
                    }
                    catch (Exception e)
                    {
                        if (!provider.Warned) { provider.Warned = true; Log?.Warning("Skill experience provider " + provider.Owner + " failed: " + e.GetType().Name); }
                    }
                }
            }
            finally { raisingExtension = false; }
            return factor;
        }

        public static IDisposable RegisterPage(string owner, Skills.SkillType skill,
            Func<Player, float, IReadOnlyList<SkillPageLine>> write)
        {
            string key = ExtensionKey(owner, skill);
            // A null writer throws before anything is registered.
            var provider = new PageProvider { Owner = owner, Skill = skill,
                Write = write ?? throw new ArgumentNullException(nameof(write)) };
            lock (extensionsGate)
            {
                if (pageProviders.ContainsKey(key)) throw new InvalidOperationException("Skill page provider already registered: " + owner);
                pageProviders.Add(key, provider);
            }
            return new SkillExtensionLease(() => { lock (extensionsGate)
                if (pageProviders.TryGetValue(key, out var current) && ReferenceEquals(current, provider))
                    pageProviders.Remove(key); });
        }

        public static IReadOnlyList<SkillPageLine> PagesFor(Player player, Skills.SkillType skill)
        {
            if (!player) return Array.Empty<SkillPageLine>();
            PageProvider[] providers;
            lock (extensionsGate)
                providers = pageProviders.Values.Where(p => p.Skill == skill).OrderBy(p => p.Owner, StringComparer.Ordinal).ToArray();
            var lines = new List<SkillPageLine>();
            // One level for every provider, so all pages agree on the figure.
            float level = EffectiveLevel(player, skill);
            foreach (PageProvider provider in providers)
            {
                lock (extensionsGate)
                    if (!pageProviders.Values.Contains(provider)) continue;
                // A null list or null lines from a provider are dropped; a throwing provider is
                // logged once and the others still run.
                try { var written = provider.Write(player, level); if (written != null) lines.AddRange(written.Where(line => line != null)); }
                catch (Exception e) { if (!provider.Warned) { provider.Warned = true; Log?.Warning("Skill page provider " + provider.Owner + " failed: " + e.GetType().Name); } }
            }
            // Returned as a new array, so callers do not share the working list.
            return lines.ToArray();
        }

        public static IDisposable RegisterIcon(string owner, Skills.SkillType skill, Func<Sprite> load)
        {
            ExtensionKey(owner, skill); // validates owner and skill
            var provider = new IconProvider
            {
                Owner = owner,
                Load = load ?? throw new ArgumentNullException(nameof(load)),
            };
            lock (extensionsGate)
            {
                // One owner per skill: a second owner is refused until the first lease is
                // disposed.
                if (iconProviders.ContainsKey(skill)) throw new InvalidOperationException("Skill icon already has an owner: " + skill);
                iconProviders.Add(skill, provider);
            }
            // Applied at once to the local player's skills; Skills instances created later get it
            // in AfterSkillsAwake.
            ApplyRegisteredIcons(Player.m_localPlayer?.GetSkills());
            return new SkillExtensionLease(() => { lock (extensionsGate)
                if (iconProviders.TryGetValue(skill, out var current) && ReferenceEquals(current, provider))
                { iconProviders.Remove(skill); provider.Restore(); } });
        }

        // Each provider's icon is loaded once and cached.
        private static void ApplyRegisteredIcons(Skills target)
        {
            // Skipped on a headless instance, so Load is not called there.
            if (!target || target.m_skills == null || CyribexHeadless.IsHeadless) return;
            KeyValuePair<Skills.SkillType, IconProvider>[] ours;
            lock (extensionsGate) ours = iconProviders.ToArray();
            foreach (var pair in ours)
            {
                IconProvider provider = pair.Value;
                lock (extensionsGate) { if (!iconProviders.TryGetValue(pair.Key, out var current) || !ReferenceEquals(current, provider)) continue; }
                // A failed or null Load leaves Icon null, so Load is tried again on the next
                // apply.
                try { if (provider.Icon == null) provider.Icon = provider.Load(); }
                catch (Exception e)
                { if (!provider.Warned) { provider.Warned = true; Log?.Warning("Skill icon provider " + provider.Owner + " failed: " + e.GetType().Name); } continue; }
                if (provider.Icon == null) continue;
                // Writes whose definition has been collected are dropped first.
                provider.Writes.RemoveAll(w => !w.Definition.TryGetTarget(out _));
                // Definitions not yet written get the icon.
                foreach (Skills.SkillDef definition in target.m_skills.Where(d => d != null && d.m_skill == pair.Key))
                    if (!provider.Writes.Any(w => w.Definition.TryGetTarget(out Skills.SkillDef held) && held == definition))
                    {
                        // Each definition is written once per provider, so Before keeps the icon
                        // it had before the first write.
                        provider.Writes.Add(new IconWrite { Definition = new WeakReference<Skills.SkillDef>(definition), Before = definition.m_icon, Written = provider.Icon });
                        definition.m_icon = provider.Icon;
                    }
            }
        }

        /// <summary>
        /// Called by Uninstall; clears all four provider kinds under the gate and drops the
        /// re-entry flag.
        /// </summary>
        private static void ResetExtensions()
        {
            lock (extensionsGate)
            {
                // Icons are restored even for leases that were never disposed.
                foreach (IconProvider provider in iconProviders.Values) provider.Restore();
                iconProviders.Clear();
                pageProviders.Clear();
                experienceProviders.Clear();
                publishedProviders.Clear();
                raisingExtension = false;
            }
        }
    }
}
