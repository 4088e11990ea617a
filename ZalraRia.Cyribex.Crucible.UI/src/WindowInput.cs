using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>How the mod's own windows take part in the game's input.</summary>
    public static class WindowInput
    {
        /// <summary>
        /// Mod windows treated like the game's own: Escape closes them before it can open the
        /// pause menu, and while one that hides the HUD is open the HUD stays hidden. Each owner
        /// registers once with three callbacks and is asked every time; a callback that throws
        /// counts as closed.
        /// </summary>
        public static class GameWindow
        {
            private sealed class Owner
            {
                internal Func<bool> AnyOpen;
                internal Action CloseAll;
                internal Func<bool> HudBlocking;
            }

            private static readonly List<Owner> owners = new List<Owner>();
            private static Harmony installedWith;
            private static GameObject hiddenHud;
            private static bool hudWasActive;

            private static readonly FieldInfo hudRoot = AccessTools.Field(typeof(Hud), "m_rootObject");

            public static void Add(Func<bool> anyOpen, Action closeAll, Func<bool> hudBlocking)
            {
                if (anyOpen == null) return;
                owners.Add(new Owner { AnyOpen = anyOpen, CloseAll = closeAll, HudBlocking = hudBlocking });
            }

            public static bool AnyOpen
            {
                get
                {
                    foreach (Owner owner in owners)
                        if (Ask(owner.AnyOpen)) return true;
                    return false;
                }
            }

            public static bool AnyHudBlocking
            {
                get
                {
                    foreach (Owner owner in owners)
                        if (Ask(owner.HudBlocking)) return true;
                    return false;
                }
            }

            /// <summary>
            /// Hooks the game's pause-menu update (for Escape) and HUD update (for hiding). A
            /// game without either method simply goes without that hook. Installing twice with the
            /// same Harmony does nothing; a new plugin instance installs again after the old one
            /// unpatched itself.
            /// </summary>
            public static void Install(Harmony harmony)
            {
                if (harmony == null || ReferenceEquals(installedWith, harmony)) return;
                installedWith = harmony;
                hiddenHud = null;
                MethodInfo menu = AccessTools.Method(typeof(Menu), "Update");
                if (menu != null)
                    harmony.Patch(menu, prefix: new HarmonyMethod(typeof(GameWindow), nameof(BeforeMenuUpdate)));
                else CrucibleUiPlugin.Log?.Warning("Crucible.UI: the pause menu has no Update; Escape will not close kit windows.");
                MethodInfo hud = AccessTools.Method(typeof(Hud), "Update");
                if (hud != null && hudRoot != null)
                    harmony.Patch(hud, postfix: new HarmonyMethod(typeof(GameWindow), nameof(AfterHudUpdate)));
                else CrucibleUiPlugin.Log?.Warning("Crucible.UI: the HUD has no Update or root; kit windows will not hide it.");
            }

            /// <summary>
            /// Escape's answer: true when a mod window took the key. Keys typed into a kit field
            /// belong to the field, so Escape there is taken without closing anything; otherwise
            /// every open window closes. Dialogs patch this to close themselves first.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool CloseOpen()
            {
                if (!AnyOpen) return false;
                if (KitTextField.Typing) return true;
                foreach (Owner owner in owners.ToArray())
                {
                    if (!Ask(owner.AnyOpen) || owner.CloseAll == null) continue;
                    try { owner.CloseAll(); }
                    catch (Exception error) { CrucibleUiPlugin.Log?.Error("Crucible.UI: closing a window failed: " + error); }
                }
                return true;
            }

            // False skips the menu's update for this one frame, so the Escape that closed a
            // window does not also open the pause menu.
            private static bool BeforeMenuUpdate()
            {
                if (!CrucibleUiPlugin.Active || !CyribexHeadless.AllowsInput || Menu.IsVisible()) return true;
                if (!ZInput.GetKeyDown(KeyCode.Escape, true)) return true;
                return !CloseOpen();
            }

            // Runs after the HUD set itself up for the frame. Only what this hook switched off is
            // switched back on, and to the state it had before.
            private static void AfterHudUpdate(Hud __instance)
            {
                GameObject root = hudRoot?.GetValue(__instance) as GameObject;
                if (root == null) return;
                if (CrucibleUiPlugin.Active && AnyHudBlocking)
                {
                    if (hiddenHud != root)
                    {
                        hiddenHud = root;
                        hudWasActive = root.activeSelf;
                    }
                    if (root.activeSelf) root.SetActive(false);
                    return;
                }
                if (hiddenHud != root) return;
                hiddenHud = null;
                if (hudWasActive && !root.activeSelf) root.SetActive(true);
            }

            private static bool Ask(Func<bool> question)
            {
                if (question == null) return false;
                try { return question(); }
                catch (Exception) { return false; }
            }
        }
    }
}
