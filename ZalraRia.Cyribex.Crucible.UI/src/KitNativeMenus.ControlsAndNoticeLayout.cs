/*
 * Lays out and reskins several native game screens, and arranges the HUD's notice area.
 * ReservesDropdowns, ReservesFeedback and ReservesMap report which native images belong to a
 * dropdown, the feedback form or the map's public-position toggle. TickFeedback, TickInventory and
 * TickMap each drop their bound surface, actions or controls when the native host changes or goes
 * away, rebind when it is valid again, and then apply the On state. TickNoticeLayout prunes
 * destroyed popups, then places achievement popups in free columns below the compass and releases
 * held ones. It also turns the message HUD text and icon into a plate-shaped row and moves unlock
 * cards beneath it. PlaceRow must record rowLeft and rowBottom before PlaceUnlock reads them, and
 * Columns must fill the card measurements before PlaceRow uses them.
 */
using System;
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

public static partial class KitNativeMenus
{
	/// <summary>
	/// True when the image lies under any registered dropdown's template or open popup and is
	/// native relative to that dropdown's root; a null image is never reserved.
	/// </summary>
	private static bool ReservesDropdowns(Image image)
	{
		if (image == null)
		{
			return false;
		}
		foreach (SettingsDropdown dropdown in settingsDropdowns.Values)
		{
			if ((dropdown.Template != null && image.transform.IsChildOf(dropdown.Template) && Native(image.transform, dropdown.Root)) || (dropdown.Popup != null && image.transform.IsChildOf(dropdown.Popup.transform) && Native(image.transform, dropdown.Root)))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Snapshot holding the dropdown count and each dropdown's own Status, in the dictionary's
	/// enumeration order.
	/// </summary>
	internal static object DropdownStatus
	{
		get
		{
			List<object> rows = new List<object>();
			foreach (SettingsDropdown dropdown in settingsDropdowns.Values)
			{
				rows.Add(dropdown.Status);
			}
			return new { Count = rows.Count, Rows = rows.ToArray() };
		}
	}

	/// <summary>
	/// Asks each surface in turn and stops at the first one that resolves the label; a null label
	/// returns false with both outputs null.
	/// </summary>
	private static bool NativeFont(TMP_Text label, out TMP_FontAsset font, out Material material)
	{
		font = null;
		material = null;
		if (label == null)
		{
			return false;
		}
		foreach (Surface surface in surfaces.Values)
		{
			if (surface.NativeFont(label, out font, out material))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns the live feedback form only when UI is allowed and the form is a direct child of the
	/// start screen whose prefab carries a Feedback component; any failed check gives null, which
	/// callers treat as "no form".
	/// </summary>
	private static Feedback NativeFeedback()
	{
		Feedback feedback = (CyribexHeadless.AllowsUi ? (feedbackInstance?.GetValue(null) as Feedback) : null);
		FejdStartup startup = FejdStartup.instance;
		if (feedback == null || startup == null || startup.m_feedbackPrefab == null || startup.m_feedbackPrefab.GetComponent<Feedback>() == null || feedback.transform.parent != startup.transform || !Native(feedback.transform, feedback.gameObject))
		{
			return null;
		}
		return feedback;
	}

	/// <summary>
	/// Looks only at direct children; two children named "panel" make the body ambiguous, so null
	/// is returned rather than picking one.
	/// </summary>
	private static Image FeedbackBody(Feedback host)
	{
		if (host == null)
		{
			return null;
		}
		Transform panel = null;
		foreach (Transform item in host.transform)
		{
			if (item.name == "panel")
			{
				if (panel != null)
				{
					return null;
				}
				panel = item;
			}
		}
		if (panel == null)
		{
			return null;
		}
		return panel.GetComponent<Image>();
	}

	/// <summary>
	/// Requires host non-null and FejdStartup.instance with a prefab, which TickFeedback guarantees
	/// by calling this only after NativeFeedback succeeds. All six controls must sit natively under
	/// the panel image and match the prefab's controls by type and by name path.
	/// </summary>
	private static bool FeedbackBindings(Feedback host)
	{
		GameObject root = host.gameObject;
		Image image = FeedbackBody(host);
		if (image == null || !Native(image.transform, root) || host.m_subject == null || host.m_text == null || host.m_sendButton == null || host.m_catBug == null || host.m_catFeedback == null || host.m_catIdea == null)
		{
			return false;
		}
		Selectable[] controls = new Selectable[6] { host.m_subject, host.m_text, host.m_sendButton, host.m_catBug, host.m_catFeedback, host.m_catIdea };
		foreach (Selectable selectable in controls)
		{
			if (!selectable.transform.IsChildOf(image.transform) || !Native(selectable.transform, root))
			{
				return false;
			}
		}
		// The two arrays are compared index by index, so both must list the fields in the same
		// order.
		Feedback prefab = FejdStartup.instance.m_feedbackPrefab.GetComponent<Feedback>();
		Selectable[] prefabControls = new Selectable[6] { prefab.m_subject, prefab.m_text, prefab.m_sendButton, prefab.m_catBug, prefab.m_catFeedback, prefab.m_catIdea };
		for (int j = 0; j < controls.Length; j++)
		{
			if (prefabControls[j] == null || controls[j].GetType() != prefabControls[j].GetType() || FeedbackPath(controls[j].transform, host.transform) != FeedbackPath(prefabControls[j].transform, prefab.transform))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Builds the name path from at up to root, excluding root, with a trailing slash: send under
	/// panel under root gives "send/", then "panel/send/", then stops. A node that is not under
	/// root, or is more than 16 levels deep, gives null.
	/// </summary>
	private static string FeedbackPath(Transform at, Transform root)
	{
		string path = "";
		int depth = 0;
		while (at != null && at != root && depth < 16)
		{
			path = at.name + "/" + path;
			at = at.parent;
			depth++;
		}
		if (at != root)
		{
			return null;
		}
		return path;
	}

	/// <summary>
	/// A changed host, including one that has become null, disposes the old surface before any new
	/// one is considered.
	/// </summary>
	private static void TickFeedback()
	{
		Feedback feedback = NativeFeedback();
		if (feedbackSurface != null && feedbackSurface.Host != feedback)
		{
			feedbackSurface.Dispose();
			feedbackSurface = null;
		}
		if (feedbackSurface == null && feedback != null && feedback.gameObject.activeInHierarchy && FeedbackBindings(feedback))
		{
			Image image = FeedbackBody(feedback);
			// The panel must be visibly drawn and not claimed elsewhere; GamePanelTheme.TryRelease
			// is tested last, so it runs only after every other check has passed.
			if (image.enabled && image.gameObject.activeInHierarchy && image.sprite != null && image.fillCenter && image.color.a > 0f && image.canvasRenderer.GetAlpha() > 0f && !owned.Contains(image) && !KitSkin.Owns(image) && !KitNativeDialogs.Owns(image) && GamePanelTheme.TryRelease(image))
			{
				feedbackSurface = new FeedbackSurface(feedback, image);
			}
		}
		// Applies On on every tick, to a surface that was just created or one that already
		// existed.
		feedbackSurface?.Apply(On);
	}

	private static void ShutdownFeedback()
	{
		feedbackSurface?.Dispose();
		feedbackSurface = null;
	}

	/// <summary>
	/// Any image native under the current feedback form counts, not only the panel body.
	/// </summary>
	private static bool ReservesFeedback(Image image)
	{
		Feedback feedback = NativeFeedback();
		return feedback != null && image != null && Native(image.transform, feedback.gameObject);
	}

	internal static object FeedbackStatus => feedbackSurface?.Status;

	/// <summary>
	/// The cast to object makes the host comparison by reference, so a different InventoryGui
	/// instance disposes every action before the new host is bound.
	/// </summary>
	private static void TickInventory()
	{
		if (!CyribexHeadless.AllowsUi)
		{
			ShutdownInventory();
			return;
		}
		InventoryGui gui = InventoryGui.instance;
		if (gui == null)
		{
			ShutdownInventory();
			return;
		}
		if ((object)gui != inventoryHost)
		{
			ShutdownInventory();
			inventoryHost = gui;
		}
		foreach (InventoryAction action in inventoryActions)
		{
			action.Refresh(gui, On);
		}
	}

	/// <summary>
	/// Disposes each action but keeps the array; the same actions are refreshed against the next
	/// host.
	/// </summary>
	private static void ShutdownInventory()
	{
		foreach (InventoryAction action in inventoryActions)
		{
			action.Dispose();
		}
		inventoryHost = null;
	}

	/// <summary>
	/// One row per action in array order; a missing button is reported as an empty name.
	/// </summary>
	internal static object InventoryStatus
	{
		get
		{
			object[] rows = new object[inventoryActions.Length];
			for (int i = 0; i < rows.Length; i++)
			{
				InventoryAction action = inventoryActions[i];
				rows[i] = new
				{
					Id = action.Id,
					Button = (action.Button != null) ? action.Button.name : "",
					Captured = action.Captured,
					Yielded = action.Yielded,
					LabelCandidates = action.LabelCandidates
				};
			}
			return new
			{
				Bound = (inventoryHost != null),
				On = On,
				Rows = rows
			};
		}
	}

	private static void MarkMapChanged()
	{
		mapGeneration++;
	}

	internal static object MapStatus => mapControls?.Status;

	/// <summary>
	/// Only the public-position toggle's background or check graphic is reserved, and only while
	/// the toggle sits natively under the large map root.
	/// </summary>
	private static bool ReservesMap(Image image)
	{
		Minimap map = Minimap.instance;
		Toggle toggle = ((map != null) ? map.m_publicPosition : null);
		if (image != null && toggle != null && MapNative(toggle.transform, map.m_largeRoot) && (image == toggle.targetGraphic || image == toggle.graphic))
		{
			return Native(image.transform, toggle.gameObject);
		}
		return false;
	}

	private static void TickMap()
	{
		if (!CyribexHeadless.AllowsUi)
		{
			ShutdownMap();
			return;
		}
		Minimap map = Minimap.instance;
		// Controls that no longer match the current map, including a null one, are discarded
		// before a new binding is tried.
		if (mapControls != null && !mapControls.Matches(map))
		{
			mapControls.Dispose();
			mapControls = null;
		}
		// New controls are created only while the small or the large map root is active.
		if (mapControls == null && map != null && ((map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy) || (map.m_largeRoot != null && map.m_largeRoot.activeInHierarchy)))
		{
			mapControls = new MapControls(map);
		}
		mapControls?.Apply(On);
	}

	private static void ShutdownMap()
	{
		mapControls?.Dispose();
		mapControls = null;
	}

	/// <summary>
	/// Any ancestor up to and including root whose name starts with "Cairn_" rejects the node,
	/// using ordinal comparison. Because IsChildOf has already passed, the walk reaches root and
	/// then defers to Native.
	/// </summary>
	private static bool MapNative(Transform at, GameObject root)
	{
		if (at == null || root == null || !at.IsChildOf(root.transform))
		{
			return false;
		}
		for (Transform node = at; node != null; node = node.parent)
		{
			if (node.name.StartsWith("Cairn_", StringComparison.Ordinal))
			{
				return false;
			}
			if (node == root.transform)
			{
				return Native(at, root);
			}
		}
		return false;
	}

	/// <summary>
	/// Covers the message text and icon captured as the row and every rect recorded in
	/// movedNotices; the placement methods use this to leave those rects alone.
	/// </summary>
	public static bool OwnsNoticeLayout(RectTransform rect)
	{
		if (rect == null)
		{
			return false;
		}
		if (rowText != null && (rect == rowText || rect == rowIcon))
		{
			return true;
		}
		for (int i = 0; i < movedNotices.Count; i++)
		{
			if (movedNotices[i].Rect == rect)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Always writes the current row left edge and icon, but returns true only for the text that is
	/// currently placed as the row.
	/// </summary>
	internal static bool NoticePlate(TMP_Text text, out float left, out RectTransform icon)
	{
		left = rowLeft;
		icon = rowIcon;
		if (rowText != null && text != null)
		{
			return text.rectTransform == rowText;
		}
		return false;
	}

	internal static object NoticeLayoutStatus => new
	{
		Live = livePopups.Count,
		Moved = movedNotices.Count,
		Row = (rowText != null),
		Held = heldPopups.Count
	};

	public static bool PopupQueued(AchievementUnlockPopup popup)
	{
		return heldPopups.Contains(popup);
	}

	/// <summary>
	/// The heldSince entry is removed even for a null popup. startingPopup marks the popup only
	/// while its start method runs and is cleared in finally, even if the invoke throws.
	/// </summary>
	private static void ShowHeldPopup(AchievementUnlockPopup popup)
	{
		heldSince.Remove(popup);
		if (popup == null)
		{
			return;
		}
		popup.m_root.gameObject.SetActive(value: true);
		popup.enabled = true;
		startingPopup = popup;
		try
		{
			popupStartMethod.Invoke(popup, null);
		}
		finally
		{
			startingPopup = null;
		}
	}

	/// <summary>
	/// Returns whether the held popup may proceed. A popup held at frame 100 is refused on frames
	/// 100 and 101 and checked from frame 102. Without a visible compass it proceeds with no
	/// reserved slot.
	/// </summary>
	private static bool PlaceHeldPopup(AchievementUnlockPopup popup, bool force)
	{
		if (heldSince.TryGetValue(popup, out var heldFrame) && Time.frameCount - heldFrame < 2)
		{
			return false;
		}
		if (!KitHudLayout.ShownScreenRect(CompassPanel, out var compass))
		{
			return true;
		}
		if (!KitHudLayout.ScreenRect(popup.m_root as RectTransform, out var current))
		{
			return force;
		}
		float top = compass.yMin - NoticeGap;
		Rect slot = PopupSlot(popup, current, top, out var free);
		// With force set, the fallback slot is recorded even though it overlaps something.
		if (!free && !force)
		{
			return false;
		}
		popupPlaces[popup] = slot;
		return true;
	}

	private static bool AnyPopupShown()
	{
		for (int i = 0; i < livePopups.Count; i++)
		{
			if (livePopups[i] != null && !heldPopups.Contains(livePopups[i]))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Destroyed popups compare equal to null, so they are dropped from both lists first. The
	/// moved-notice list is walked backwards so RemoveAt does not skip entries.
	/// </summary>
	private static void TickNoticeLayout()
	{
		livePopups.RemoveAll((AchievementUnlockPopup p) => p == null);
		heldPopups.Prune((AchievementUnlockPopup p) => p == null);
		if (popupPlaces.Count > 0 || heldSince.Count > 0)
		{
			PruneDead();
		}
		for (int i = movedNotices.Count - 1; i >= 0; i--)
		{
			if (movedNotices[i].Rect == null)
			{
				movedNotices.RemoveAt(i);
			}
		}
		MessageHud hud = MessageHud.instance;
		Vector2Int screen = new Vector2Int(Screen.width, Screen.height);
		// With the layout off, popups are restored and every held popup is shown at once.
		if (!On)
		{
			RestorePopups();
			heldPopups.ReleaseAll(ShowHeldPopup);
		}
		else
		{
			for (int i = 0; i < livePopups.Count; i++)
			{
				PlacePopup(livePopups[i]);
			}
			heldPopups.Release(PlaceHeldPopup, AnyPopupShown, ShowHeldPopup);
		}
		bool wanted = On;
		// The row is restored when the layout is off, the HUD is gone, its message text is a
		// different object, or the screen size differs from the size recorded in rowFor.
		if (!wanted || (rowText != null && (hud == null || rowText != hud.m_messageText.rectTransform || screen != rowFor)))
		{
			RestoreColumn();
		}
		// If rowText is still set, PlaceRow is skipped; unlock roots are then placed in index
		// order, and that index becomes their stacking slot.
		if (wanted && hud != null && (rowText != null || PlaceRow(hud, screen)))
		{
			FollowIcon(hud);
			List<GameObject> roots = unlockRoots(hud);
			for (int i = 0; i < roots.Count; i++)
			{
				if (roots[i] != null)
				{
					PlaceUnlock(roots[i].transform as RectTransform, i, hud.m_maxUnlockMsgSpace);
				}
			}
		}
	}

	/// <summary>
	/// Skipped for rects that are already moved or held, and while popupStart still reads zero. A
	/// reserved slot is used once and removed. When there is no slot and no compass, a hiding popup
	/// gets slot = current, so Shift receives a zero offset.
	/// </summary>
	private static void PlacePopup(AchievementUnlockPopup popup)
	{
		RectTransform root = popup.m_root as RectTransform;
		if (root == null || OwnsNoticeLayout(root) || heldPopups.Contains(popup))
		{
			return;
		}
		if (popupStart(popup) == Vector3.zero)
		{
			return;
		}
		if (!KitHudLayout.ScreenRect(root, out var current))
		{
			return;
		}
		bool placed = popupPlaces.TryGetValue(popup, out var slot);
		bool compassShown = KitHudLayout.ShownScreenRect(CompassPanel, out var compass);
		if (!placed && !compassShown && !popupHiding(popup))
		{
			return;
		}
		if (!placed)
		{
			slot = (compassShown ? PopupSlot(popup, current, compass.yMin - NoticeGap, out _) : current);
		}
		popupPlaces.Remove(popup);
		Vector2 pixels = slot.position - current.position;
		Vector3 offset = WorldOffset(root, pixels);
		Shift(new Moved
		{
			Rect = root,
			Popup = popup,
			Offset = offset
		}, 1f);
	}

	/// <summary>
	/// Blockers are the shown HUD rects, the current rects of other moved popups and the slots
	/// reserved by other popups. Columns are tried in the order 0, +1, -1, +2, -2. For a 200-wide
	/// popup at x 500 with a gap of 10, step 1 tries x 710 and step 2 tries x 290.
	/// </summary>
	private static Rect PopupSlot(AchievementUnlockPopup popup, Rect at, float top, out bool free)
	{
		popupBlocks.Clear();
		KitHudLayout.ShownScreenRects(popupBlocks);
		bool badgeShown = KitHudLayout.ShownScreenRect(BadgePanel, out var badge);
		for (int i = 0; i < movedNotices.Count; i++)
		{
			AchievementUnlockPopup other = movedNotices[i].Popup;
			if (other != null && other != popup && KitHudLayout.ScreenRect(movedNotices[i].Rect, out var rect))
			{
				popupBlocks.Add(rect);
			}
		}
		foreach (KeyValuePair<AchievementUnlockPopup, Rect> place in popupPlaces)
		{
			if (place.Key != null && place.Key != popup)
			{
				popupBlocks.Add(place.Value);
			}
		}
		// The fallback keeps the popup's own column with its top at top, lowered below the badge
		// if it overlaps, and is returned with free false.
		Rect fallback = new Rect(at.x, top - at.height, at.width, at.height);
		if (badgeShown && badge.Overlaps(fallback))
		{
			fallback.y = badge.yMin - NoticeGap - at.height;
		}
		// A zero-width popup skips the search and takes the fallback.
		for (int step = 0; at.width > 0f; step++)
		{
			int column = (step + 1) / 2 * ((step % 2 == 1) ? 1 : (-1));
			Rect slot = new Rect(at.x + column * (at.width + NoticeGap), top - at.height, at.width, at.height);
			// A right-hand column that leaves the screen is skipped so the next left column is
			// still tried; a left or centre column that leaves the screen ends the search.
			if (slot.xMin < 0f || slot.xMax > Screen.width)
			{
				if (step % 2 != 0)
				{
					continue;
				}
				break;
			}
			if (badgeShown && badge.Overlaps(slot))
			{
				slot.y = badge.yMin - NoticeGap - at.height;
			}
			free = true;
			for (int j = 0; j < popupBlocks.Count && free; j++)
			{
				if (popupBlocks[j].Overlaps(slot))
				{
					free = false;
				}
			}
			if (free)
			{
				return slot;
			}
		}
		free = false;
		return fallback;
	}

	/// <summary>
	/// Dead keys are collected first and removed afterwards, because a dictionary cannot be changed
	/// while it is being enumerated.
	/// </summary>
	private static void PruneDead()
	{
		deadPopups.Clear();
		foreach (AchievementUnlockPopup popup in popupPlaces.Keys)
		{
			if (popup == null)
			{
				deadPopups.Add(popup);
			}
		}
		foreach (AchievementUnlockPopup popup in heldSince.Keys)
		{
			if (popup == null)
			{
				deadPopups.Add(popup);
			}
		}
		foreach (AchievementUnlockPopup deadPopup in deadPopups)
		{
			popupPlaces.Remove(deadPopup);
			heldSince.Remove(deadPopup);
		}
	}

	/// <summary>
	/// Converts a screen-pixel delta into a world delta on the rect's plane, using no camera for
	/// overlay canvases and the root canvas camera otherwise. Zero input, or a projection that
	/// fails, yields zero.
	/// </summary>
	private static Vector3 WorldOffset(RectTransform rect, Vector2 pixels)
	{
		if (pixels == Vector2.zero)
		{
			return Vector3.zero;
		}
		Canvas canvas = rect.GetComponentInParent<Canvas>();
		Camera worldCamera = ((canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.rootCanvas.worldCamera : null);
		Vector2 screen = RectTransformUtility.WorldToScreenPoint(worldCamera, rect.position);
		if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, screen, worldCamera, out var origin))
		{
			return Vector3.zero;
		}
		if (RectTransformUtility.ScreenPointToWorldPointInRectangle(rect, screen + pixels, worldCamera, out var shifted))
		{
			return shifted - origin;
		}
		return Vector3.zero;
	}

	/// <summary>
	/// The prefab's child positions are measured from the card centre; adding halfCard turns them
	/// into offsets from the card's left edge. A 400-wide card with the icon at x -150 gives
	/// iconFromLeft 50.
	/// </summary>
	private static bool Columns(MessageHud hud)
	{
		Transform prefab = (hud.m_unlockMsgPrefab != null) ? hud.m_unlockMsgPrefab.transform : null;
		RectTransform card = ((prefab != null) ? (prefab.Find("UnlockMessage") as RectTransform) : null);
		RectTransform icon = ((prefab != null) ? (prefab.Find("UnlockMessage/icon_bkg") as RectTransform) : null);
		RectTransform description = ((prefab != null) ? (prefab.Find("UnlockMessage/UnlockDescription") as RectTransform) : null);
		if (card == null || icon == null || description == null)
		{
			return false;
		}
		float halfCard = card.sizeDelta.x * 0.5f;
		cardWidth = card.sizeDelta.x;
		iconFromLeft = halfCard + icon.anchoredPosition.x;
		textFromLeft = halfCard + description.anchoredPosition.x - description.sizeDelta.x * description.pivot.x;
		return true;
	}

	/// <summary>
	/// Saves the native anchored positions before moving anything. The text's left edge minus
	/// padding becomes the plate's left edge, and the plate height is the larger of the icon height
	/// and the text height.
	/// </summary>
	private static bool PlaceRow(MessageHud hud, Vector2Int screen)
	{
		if (hud.m_messageText == null || hud.m_messageIcon == null || !Columns(hud))
		{
			return false;
		}
		RectTransform text = hud.m_messageText.rectTransform;
		RectTransform icon = hud.m_messageIcon.rectTransform;
		float scaleX = text.lossyScale.x;
		Vector3[] corners = new Vector3[4];
		text.GetWorldCorners(corners);
		// GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so corners 0 and 1
		// give the left edge and the vertical extent.
		float textLeft = corners[0].x;
		float middle = (corners[0].y + corners[1].y) * 0.5f;
		rowText = text;
		rowIcon = icon;
		rowFor = screen;
		rowTextNative = text.anchoredPosition;
		rowIconNative = icon.anchoredPosition;
		rowLeft = textLeft - PlatePadX * scaleX;
		float halfHeight = Mathf.Max(icon.rect.height * icon.lossyScale.y, corners[1].y - corners[0].y) * 0.5f;
		float margin = PlatePadY * text.lossyScale.y;
		float drop = RowDrop(text, rowLeft, rowLeft + cardWidth * scaleX, middle + halfHeight + margin, middle - halfHeight - margin);
		// Moves the text so its left sits textFromLeft in from the plate edge, lowered by RowDrop;
		// the icon is then centred at iconFromLeft on the new middle.
		text.position += new Vector3(rowLeft + textFromLeft * scaleX - textLeft, drop, 0f);
		middle += drop;
		icon.position = new Vector3(rowLeft + iconFromLeft * scaleX, middle, icon.position.z);
		rowBottom = middle - halfHeight - margin;
		rowTextIcon = text.anchoredPosition;
		// The bare position pulls the text left so that, with no icon, it starts one padding in
		// from the plate edge.
		rowTextBare = rowTextIcon - new Vector2((textFromLeft - PlatePadX) * text.localScale.x, 0f);
		rowSeen = null;
		rowBare = false;
		return true;
	}

	/// <summary>
	/// Needs rowText and the HUD message text to be set. Bare mode is decided per message text: it
	/// is rechecked when the text changes, and a bare row switches to the icon position once the
	/// icon shows. An icon that fades out during the same message does not move the text.
	/// </summary>
	private static void FollowIcon(MessageHud hud)
	{
		Image icon = hud.m_messageIcon;
		bool iconShown = icon != null && icon.sprite != null && icon.gameObject.activeInHierarchy && icon.canvasRenderer.GetAlpha() > 0.01f;
		string text = hud.m_messageText.text;
		if (text != rowSeen || (rowBare && iconShown))
		{
			rowSeen = text;
			rowBare = !iconShown;
		}
		Vector2 wanted = (rowBare ? rowTextBare : rowTextIcon);
		if (rowText.anchoredPosition != wanted)
		{
			rowText.anchoredPosition = wanted;
		}
	}

	/// <summary>
	/// Lowers the plate's top below any shown HUD rect or active hotkey slot that overlaps it
	/// horizontally and is centred above the plate's centre. With the top at 300 px, a slot bottom
	/// at 290 and a gap of 10, the top becomes 280, a 20 px drop converted to world units.
	/// </summary>
	private static float RowDrop(RectTransform text, float left, float right, float top, float bottom)
	{
		Canvas canvas = text.GetComponentInParent<Canvas>();
		Camera worldCamera = ((canvas != null && canvas.rootCanvas.renderMode != RenderMode.ScreenSpaceOverlay) ? canvas.rootCanvas.worldCamera : null);
		Vector2 topLeft = RectTransformUtility.WorldToScreenPoint(worldCamera, new Vector3(left, top, text.position.z));
		Vector2 bottomRight = RectTransformUtility.WorldToScreenPoint(worldCamera, new Vector3(right, bottom, text.position.z));
		Rect rectangle = Rect.MinMaxRect(Mathf.Min(topLeft.x, bottomRight.x), Mathf.Min(topLeft.y, bottomRight.y), Mathf.Max(topLeft.x, bottomRight.x), Mathf.Max(topLeft.y, bottomRight.y));
		rowBlocks.Clear();
		KitHudLayout.ShownScreenRects(rowBlocks);
		if (Hud.instance != null)
		{
			foreach (HotkeyBar bar in Hud.instance.GetComponentsInChildren<HotkeyBar>())
			{
				foreach (Transform item in bar.transform)
				{
					if (item.gameObject.activeInHierarchy && item is RectTransform slot && KitHudLayout.ScreenRect(slot, out var slotRect))
					{
						rowBlocks.Add(slotRect);
					}
				}
			}
		}
		float yMax = rectangle.yMax;
		foreach (Rect rowBlock in rowBlocks)
		{
			if (!(rowBlock.xMin >= rectangle.xMax) && !(rowBlock.xMax <= rectangle.xMin) && !(rowBlock.center.y <= rectangle.center.y) && !((rowBlock.yMin - NoticeGap) >= yMax))
			{
				yMax = rowBlock.yMin - NoticeGap;
			}
		}
		if (yMax >= rectangle.yMax)
		{
			return 0f;
		}
		return WorldOffset(text, new Vector2(0f, yMax - rectangle.yMax)).y;
	}

	/// <summary>
	/// The hold point is the card's top-left corner in root space, offset by UnlockHoldX and
	/// UnlockHoldY. Slots stack upward by index times the message spacing.
	/// </summary>
	private static void PlaceUnlock(RectTransform root, int slot, float space)
	{
		if (root == null || OwnsNoticeLayout(root))
		{
			return;
		}
		RectTransform message = root.Find("UnlockMessage") as RectTransform;
		RectTransform title = root.Find("UnlockMessage/UnlockTitle") as RectTransform;
		RectTransform description = root.Find("UnlockMessage/UnlockDescription") as RectTransform;
		if (message == null || title == null || description == null)
		{
			return;
		}
		float scaleY = root.lossyScale.y;
		float holdX = root.rect.xMin + Mathf.Lerp(0f, root.rect.width, message.anchorMin.x) + UnlockHoldX - message.rect.width * message.pivot.x;
		float holdY = root.rect.yMin + Mathf.Lerp(0f, root.rect.height, message.anchorMin.y) + UnlockHoldY + message.rect.height * (1f - message.pivot.y);
		Vector3 hold = root.TransformPoint(new Vector3(holdX, holdY, 0f));
		float slotY = hold.y + space * slot * scaleY;
		// The x shift aligns the card with the row edge. The y shift only moves cards down: with
		// rowBottom 100, a scaled gap of 10 and slotY 120 it is -30, while slotY 80 gives 0.
		Vector2 shift = new Vector2(rowLeft - hold.x, Mathf.Min(0f, rowBottom - NoticeGap * scaleY - slotY));
		Moved messageRow = new Moved
		{
			Rect = root,
			Offset = new Vector3(shift.x, shift.y, 0f)
		};
		TMP_Text titleText = title.GetComponent<TMP_Text>();
		// When the title and description share horizontal anchors, the title is widened from the
		// description's left edge to the card's right padding and left-aligned. Its original
		// alignment, position and size are stored in the record passed to Shift.
		if (titleText != null && Mathf.Approximately(title.anchorMin.x, description.anchorMin.x) && Mathf.Approximately(title.anchorMax.x, description.anchorMax.x))
		{
			messageRow.Title = titleText;
			messageRow.TitleAlignment = titleText.alignment;
			messageRow.TitlePosition = title.anchoredPosition;
			messageRow.TitleSize = title.sizeDelta;
			float descriptionLeft = description.anchoredPosition.x - description.rect.width * description.pivot.x;
			float titleWidth = message.rect.width * (1f - title.anchorMin.x) - PlatePadX - descriptionLeft;
			title.sizeDelta = new Vector2(titleWidth - message.rect.width * (title.anchorMax.x - title.anchorMin.x), title.sizeDelta.y);
			title.anchoredPosition = new Vector2(descriptionLeft + titleWidth * title.pivot.x, title.anchoredPosition.y);
			titleText.alignment = TextAlignmentOptions.MidlineLeft;
		}
		Shift(messageRow, 1f);
	}
}
