/*
 * Manages hotkey-toggled panels kept in a static list, which a static Tick walks to prune
 * destroyed panels and update the rest. While a window is open and a gamepad is active, pad
 * buttons close it, click the focused Button, or move focus across a grid of controls registered
 * by cell. The first Create registers callbacks with WindowInput and CyribexInput. These report
 * whether any ordinary or typing window is open and whether a HUD-hiding window is open, and
 * provide a way to close all windows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Configuration;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public sealed class KitWindow
{
	/// <summary>
	/// Shared by all instances and pruned by Tick when a panel has been destroyed.
	/// </summary>
	static readonly List<KitWindow> windows = new();
	static bool registered;
	/// <summary>
	/// Decides which of the two open checks, typing or non-typing, counts this window.
	/// </summary>
	readonly bool typing;
	/// <summary>
	/// One control per cell; registering a cell again replaces its control.
	/// </summary>
	readonly Dictionary<GridCell, Selectable> controls = new();
	ConfigEntry<KeyboardShortcut>? hotkey;
	InputContext hotkeyContext;
	/// <summary>
	/// Built lazily by Navigator and reset to null whenever controls changes.
	/// </summary>
	GridNavigator? navigator;
	GridCell? focus;

	public string Id { get; }
	public RectTransform Panel { get; }
	public bool IsOpen => Panel != null && Panel.gameObject.activeSelf;
	public bool HideHud { get; set; } = true;
	public event Action? Opened;
	public event Action? Closed;
	KitWindow(string id, RectTransform panel, bool typing) { Id = id; Panel = panel; this.typing = typing; }

	public static KitWindow? Create(string id, Vector2 size, Transform? parent = null, bool typing = false, bool round = false)
	{
		var panel = KitPanel.Create(parent ?? KitCanvas.Front, "Crucible_window_" + id, size, round);
		if (panel == null) return null;
		panel.gameObject.SetActive(false);
		if (!round) KitForged.Window(panel);
		var window = new KitWindow(id, panel, typing);
		windows.Add(window);
		Register();
		return window;
	}

	public void Toggle(ConfigEntry<KeyboardShortcut> entry, InputContext context = InputContext.Gameplay)
	{ hotkey = entry; hotkeyContext = context; }

	public void Focusable(Selectable control, int x, int y)
	{
		if (control == null) return;
		controls[new GridCell(x, y)] = control;
		navigator = null;
	}

	public void Unfocusable(Selectable control)
	{
		// A control may occupy several cells; the matches are copied first so removal does not
		// disturb the enumeration.
		foreach (var cell in controls.Where(pair => pair.Value == control).Select(pair => pair.Key).ToArray())
		{
			controls.Remove(cell);
			if (focus.HasValue && focus.Value.Equals(cell)) focus = null;
		}
		navigator = null;
	}

	public void Open()
	{
		if (Panel == null || IsOpen) return;
		Panel.gameObject.SetActive(true);
		Panel.SetAsLastSibling();
		// The next pad press reestablishes focus from the current selection or from KitPad.Start.
		focus = null;
		Opened?.Invoke();
	}

	public void Close()
	{
		if (!IsOpen) return;
		Panel.gameObject.SetActive(false);
		Closed?.Invoke();
	}

	public void Destroy()
	{
		windows.Remove(this);
		if (Panel != null) UnityEngine.Object.Destroy(Panel.gameObject);
	}

	internal static void Tick()
	{
		// Iterates backwards so RemoveAt does not skip the next window.
		for (var index = windows.Count - 1; index >= 0; index--)
		{
			var window = windows[index];
			if (window.Panel == null) { windows.RemoveAt(index); continue; }
			window.Update();
		}
	}

	void Update()
	{
		// While open, the hotkey is read in the Window context so it can close the window.
		// Returning afterwards stops the same frame's pad input from also being handled.
		if (hotkey != null && CyribexInput.Pressed(hotkey, IsOpen ? InputContext.Window : hotkeyContext))
		{
			if (IsOpen) Close();
			else Open();
			return;
		}
		if (!IsOpen || !CyribexInput.GamepadActive) return;
		// At most one pad button is handled per update.
		foreach (var button in KitPad.Polled)
			if (CyribexInput.PadDown(button))
			{
				Pad(button);
				return;
			}
	}

	void Pad(PadButton button)
	{
		// Focus follows the current EventSystem selection, so selection changes from outside the
		// gamepad path are picked up.
		SyncSelectedFocus();
		switch (KitPad.ActionOf(button))
		{
			case KitPadAction.Close:
				CyribexInput.PadConsume(button);
				Close();
				break;
			case KitPadAction.Activate:
				// Only Button controls are activated; other Selectables ignore this action.
				if (focus.HasValue && controls.TryGetValue(focus.Value, out var control) && Usable(control) && control is Button clickable) clickable.onClick.Invoke();
				break;
			case KitPadAction.Move:
				var active = Navigator();
				if (active == null) break;
				focus = focus.HasValue ? KitPad.Next(active, focus.Value, button) : KitPad.Start(active);
				if (focus.HasValue && EventSystem.current != null && controls.TryGetValue(focus.Value, out var selected))
					EventSystem.current.SetSelectedGameObject(selected.gameObject);
				break;
		}
	}

	void SyncSelectedFocus()
	{
		var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
		if (selected != null)
			foreach (var pair in controls)
				if (Usable(pair.Value) && pair.Value.gameObject == selected) { focus = pair.Key; return; }
		focus = null;
	}

	GridNavigator? Navigator()
	{
		if (navigator != null) return navigator;
		if (controls.Count == 0) return null;
		var width = 0;
		var height = 0;
		// The grid size comes from the largest coordinates, so cells (0,0) and (2,1) give a 3 by 2
		// grid.
		foreach (var cell in controls.Keys) { width = Math.Max(width, cell.X + 1); height = Math.Max(height, cell.Y + 1); }
		// The predicate reads controls at call time, so a cell's usability reflects the control's
		// current state.
		return navigator = new GridNavigator(width, height, cell => controls.TryGetValue(cell, out var control) && Usable(control));
	}

	static bool Usable(Selectable? control) => control != null && control.gameObject.activeInHierarchy && control.IsInteractable();

	/// <summary>
	/// Uses activeInHierarchy, so a panel under an inactive parent does not count, unlike IsOpen.
	/// </summary>
	static bool AnyOpen(bool typingWindows)
	{
		foreach (var window in windows)
			if (window.Panel != null && window.Panel.gameObject.activeInHierarchy && window.typing == typingWindows) return true;
		return false;
	}

	/// <summary>
	/// Works on a snapshot because Closed handlers run during Close and could change the list.
	/// </summary>
	static void CloseAll() { foreach (var window in windows.ToArray()) window.Close(); }

	static void Register()
	{
		// The callbacks are registered once and cover all windows through the static list.
		if (registered) return;
		registered = true;
		WindowInput.GameWindow.Add(() => AnyOpen(false) || AnyOpen(true), CloseAll, HasHudBlockingWindow);
		CyribexInput.AddModWindow(() => AnyOpen(false));
		CyribexInput.AddTypingWindow(() => AnyOpen(true));
	}
	static bool HasHudBlockingWindow()
	{
		foreach (var window in windows)
		if (window.HideHud && window.Panel != null && window.Panel.gameObject.activeInHierarchy) return true;
		return false;
	}
}

/// <summary>
/// Exposes the state of the shared window registry.
/// </summary>
public static class KitWindows
{
	public static bool AnyOpen => WindowInput.GameWindow.AnyOpen;
	public static bool HudBlocked => WindowInput.GameWindow.AnyHudBlocking;
}
