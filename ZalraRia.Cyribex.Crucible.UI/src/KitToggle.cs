using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>A settings switch whose tint, knob and on/off word all show its state.</summary>
public sealed class KitToggle : IDisposable
{
    /// <summary>The track button; the tint is what is read first.</summary>
    public Button Button { get; }
    public bool Value { get; private set; }

    readonly Image thumb;
    readonly TMP_Text caption;
    readonly Action<bool> changed;
    string onText;
    string offText;

    string topic = "", tooltip = "", reason = "";

    /// <summary>A named option blocked the switch; this keeps that name in the tooltip.</summary>
    string blockedTopic = "";

    bool usable = true;
    bool disposed;

    KitToggle(Button button, bool value, Action<bool> changed, string onText, string offText)
    {
        Button = button;
        Value = value;
        this.changed = changed;
        // A null caption falls back to the localised word, while SetLabels treats null as empty
        // and hides it.
        this.onText = onText ?? KitText.Text("on", CrucibleUiPlugin.Language, null);
        this.offText = offText ?? KitText.Text("off", CrucibleUiPlugin.Language, null);
        caption = button.GetComponentInChildren<TMP_Text>(includeInactive: true);
        var thumbObject = new GameObject("Crucible_switchThumb", typeof(RectTransform), typeof(Image));
        thumbObject.layer = button.gameObject.layer;
        thumbObject.transform.SetParent(button.transform, false);
        thumb = thumbObject.GetComponent<Image>();
        thumb.raycastTarget = false;
        thumb.type = Image.Type.Sliced;
        KitLook.Changed += Refresh;
        Refresh();
    }

    /// <summary>A pill switch whose on/off word and colour both carry the state.</summary>
    public static KitToggle Create(RectTransform parent, string name, bool value, Action<bool> changed,
        Vector2 at, Vector2 size, string onText = null, string offText = null)
    {
        // Finiteness is checked too, because NaN fails every comparison and would pass the size
        // tests.
        if (size.x < size.y * 2f || size.y < 12f || !Finite(size.x) || !Finite(size.y))
            throw new ArgumentOutOfRangeException(nameof(size),
                "A switch needs a finite rectangular track at least twice its height.");
        if (parent != null && parent.Find(name) != null)
            throw new ArgumentException("The switch must own a new named control.", nameof(name));
        KitToggle result = null;
        // The click closure reads result, which is assigned only after construction; a click
        // before then does nothing.
        var button = KitButton.Create(parent, name, "", () => result?.Click(), at, size);
        if (button == null) return null;
        return result = new KitToggle(button, value, changed, onText, offText);
    }

    // Unity's size setter turns a non-finite value into zero, which would then
    // slip past the bounds check as a tiny but legal switch.
    static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    public void SetValue(bool value)
    {
        if (disposed) return;
        Value = value;
        Refresh();
    }

    /// <summary>Replace the on/off captions for the current output language; empty hides a caption.</summary>
    public void SetLabels(string onText, string offText)
    {
        this.onText = onText ?? "";
        this.offText = offText ?? "";
        Refresh();
    }

    /// <summary>Grey the switch out while its gate fails; the reason belongs in the tooltip.</summary>
    public void SetUsable(bool value, string reason = "")
    {
        usable = value;
        this.reason = reason ?? "";
        Refresh();
    }

    public void Tooltip(string topic, string text)
    {
        this.topic = topic ?? "";
        tooltip = text ?? "";
        Refresh();
    }

    /// <summary>Apply the named blocked state shared by every Crucible switch screen.</summary>
    public KitControlDecision Block(BlockedOption option, bool usable = true)
    {
        var decision = KitControls.Decide(usable, option, CrucibleUiPlugin.Language, null);
        // The decision overrides any earlier SetUsable state and reason.
        this.usable = decision.Interactable;
        blockedTopic = decision.TooltipTopic;
        reason = decision.Tooltip;
        Refresh();
        return decision;
    }

    void Click()
    {
        if (disposed || !usable || Button == null || !Button.IsInteractable()) return;
        var previous = Value;
        // The value is flipped and redrawn before the callback so the handler sees the new state.
        SetValue(!previous);
        try
        {
            changed?.Invoke(Value);
        }
        catch
        {
            // A throwing handler rolls the switch back to its previous value before the exception
            // propagates.
            SetValue(previous);
            throw;
        }
    }

    public void Refresh()
    {
        if (disposed || Button == null) return;
        Button.interactable = usable;
        GameButtons.Tint(Button, Value && usable);
        var track = (RectTransform)Button.transform;
        // An undersized track would give a negative knob.
        var thumbSize = Mathf.Max(6f, track.rect.height - 6f);
        thumb.sprite = KitArt.Button;
        thumb.color = usable ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f);
        var area = thumb.rectTransform;
        area.pivot = area.anchorMin = area.anchorMax = new Vector2(0.5f, 0.5f);
        area.sizeDelta = new Vector2(thumbSize, thumbSize);
        var side = Value ? 1 : -1;
        // Half the track width less the knob and a margin puts the knob against the right end when
        // on and the left end when off.
        area.anchoredPosition = new Vector2(side * (track.rect.width - thumbSize - 6f) * 0.5f, 0f);
        if (caption != null)
        {
            caption.text = Value ? onText : offText;
            // Beside the thumb, never under it.
            caption.rectTransform.anchorMin = Vector2.zero;
            caption.rectTransform.anchorMax = Vector2.one;
            // The caption's padding flips with the value so the text fills the side the knob has
            // left.
            caption.rectTransform.offsetMin = new Vector2(Value ? 3f : thumbSize + 6f, 0f);
            caption.rectTransform.offsetMax = new Vector2(Value ? -thumbSize - 6f : -3f, 0f);
        }
        var text = tooltip;
        // The reason is appended only when it is not already the tooltip or its ending, so
        // repeated refreshes never duplicate it.
        if (!usable && reason.Length > 0 && reason != tooltip &&
            !tooltip.EndsWith("\n" + reason, StringComparison.Ordinal))
            text = tooltip.Length > 0 ? tooltip + "\n\n" + reason : reason;
        // A blocked topic replaces the normal topic only while the switch is unusable.
        KitTooltip.Set(Button.gameObject, !usable && blockedTopic.Length > 0 ? blockedTopic : topic, text);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Unsubscribed first so a later look change cannot refresh a destroyed button.
        KitLook.Changed -= Refresh;
        if (Button != null)
        {
            // Deactivated at once because Destroy takes effect only at the end of the frame.
            Button.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(Button.gameObject);
        }
    }
}
