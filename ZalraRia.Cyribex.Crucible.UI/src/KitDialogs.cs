/*
 * Opens modal prompts for an extension and routes every answer through one request object that can
 * close only once. Open first offers the request to a registered dialog provider capability. If
 * that provider neither handles nor resolves it, the request is shown as a native UnifiedPopup for
 * confirm, message and text entry, or as a paged KitWindow of choice buttons. All requests sit in
 * a shared static list stamped with a generation counter; a scene change or Shutdown bumps the
 * generation and disposes them. Tick disposes requests whose source went inactive, whose provider
 * changed or whose popup left the popup stack, then drops closed ones. A Harmony postfix on
 * UnifiedPopup.Show restores the retained text-entry draft when its prompt is shown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>
    /// A retained confirmation, message, text-entry or multiple-choice prompt.
    /// </summary>
    public sealed class KitDialogRequest : IDisposable
    {
        private readonly Action accept;
        private readonly Action cancel;
        private readonly Action<string> submit;
        private readonly Func<string, bool> validate;
        /// <summary>
        /// Copy of KitDialogs.Generation taken at creation; once a scene change or shutdown bumps
        /// the shared counter, Live, Answer and Tick treat this request as stale.
        /// </summary>
        internal readonly int Generation;
        /// <summary>
        /// Set only while a registered provider has taken the request; ProviderLive compares it by
        /// reference with the currently registered provider, and null means the built-in fallback
        /// shows it.
        /// </summary>
        internal IKitDialogProvider Provider;
        /// <summary>
        /// The popup and the UnifiedPopup instance it was pushed on are cleared together by
        /// CloseNative or Tick; Top compares the stored host with the current singleton so a
        /// replaced host is never touched.
        /// </summary>
        internal PopupBase NativePopup;
        internal UnifiedPopup NativeHost;
        /// <summary>
        /// Used only by Choice requests; Dispose destroys it.
        /// </summary>
        internal KitWindow ChoiceWindow;
        /// <summary>The exact input text last presented by the native editor.</summary>
        internal string InputDraft;
        /// <summary>Retained release listener; it is removed or proven moribund with <see cref="NativePopup"/>.</summary>
        internal UnityAction<string> InputChanged;

        /// <summary>The extension that requested this dialog.</summary>
        public ProductRegistration Source { get; }
        public KitDialogKind Kind { get; }
        public string Title { get; }
        public string Text { get; }
        /// <summary>False for source-authored dynamic text that must not enter the game's Localization.</summary>
        public bool LocalizeText { get; }
        public string Value { get; }
        public string Placeholder { get; }
        public int CharacterLimit { get; }
        public IReadOnlyList<KitDialogChoice> Choices { get; }
        public int CancelIndex { get; }
        /// <summary>
        /// Starts true and only Dispose sets it false, so the answer routes and Closed take effect
        /// at most once.
        /// </summary>
        public bool IsOpen { get; private set; } = true;
        /// <summary>Invoked once when the request closes by any route.</summary>
        public event Action Closed;

        /// <summary>
        /// Null title, text, value and placeholder become empty strings and null choices an empty
        /// list; the choices array is wrapped, not copied, which is why Choose passes a clone.
        /// </summary>
        internal KitDialogRequest(ProductRegistration source, KitDialogKind kind,
            string title, string text, Action accept, Action cancel, string value,
            string placeholder, int limit, Func<string, bool> validate,
            Action<string> submit, KitDialogChoice[] choices, int cancelIndex,
            int generation, bool localizeText)
        {
            Source = source;
            Kind = kind;
            Title = title ?? "";
            Text = text ?? "";
            this.accept = accept;
            this.cancel = cancel;
            LocalizeText = localizeText;
            Value = value ?? "";
            // The draft starts as the initial value; RestoreInput writes it back into the native
            // field each time the prompt is shown.
            InputDraft = Value;
            Placeholder = placeholder ?? "";
            CharacterLimit = limit;
            this.validate = validate;
            this.submit = submit;
            Choices = Array.AsReadOnly(choices ?? Array.Empty<KitDialogChoice>());
            CancelIndex = cancelIndex;
            Generation = generation;
        }

        /// <summary>
        /// True only while the request is open, its source is active, the generation has not moved
        /// and any provider that took it is still the registered one.
        /// </summary>
        private bool Live
        {
            get { return IsOpen && Source.IsActive && Generation == KitDialogs.Generation && KitDialogs.ProviderLive(this); }
        }

        /// <summary>Pure host-side validation before accepting, submitting or automation Enter.</summary>
        public bool IsValid(string value)
        {
            // Length is checked before the caller's validator, and a limit of zero means no limit;
            // with a limit of 5, "abcdef" fails here without calling validate.
            if (!Live || value == null || CharacterLimit > 0 && value.Length > CharacterLimit)
            {
                return false;
            }
            // A throwing validator is logged and counts as invalid instead of escaping into the
            // popup.
            try { return validate == null || validate(value); }
            catch (Exception error) { KitDialogs.Failure("Dialog validation", error); return false; }
        }

        public bool TryAccept()
        {
            // Confirm and Message share the accept action; other kinds return false and stay open.
            return (Kind == KitDialogKind.Confirm || Kind == KitDialogKind.Message) && Answer(accept);
        }

        public bool TrySubmit(string value)
        {
            // The value must pass IsValid before the request closes, so an invalid submit leaves
            // the prompt open.
            return Kind == KitDialogKind.Input && IsValid(value) && Answer(() => { submit?.Invoke(value); });
        }

        /// <summary>Invokes a choice by index in its original, unpaged order.</summary>
        public bool TryChoose(int index)
        {
            // An out-of-range index returns false and leaves the request open.
            return Kind == KitDialogKind.Choice && index >= 0 && index < Choices.Count && Answer(Choices[index].Callback);
        }

        public bool TryCancel()
        {
            // With a cancel index, cancelling is the same as choosing that entry; a Choice with
            // index -1 has a null cancel action, so it just closes.
            if (Kind == KitDialogKind.Choice && CancelIndex >= 0)
            {
                return TryChoose(CancelIndex);
            }
            return Answer(cancel);
        }

        /// <summary>
        /// Closes before running the callback, so a callback that opens another prompt or calls
        /// back into this request finds it already closed; returns true only when the callback was
        /// reached.
        /// </summary>
        private bool Answer(Action callback)
        {
            // A stale request is still closed, so its popup or window is taken down.
            if (!Live)
            {
                Dispose(); // Stop a stranded native prompt or snapshot from lingering.
                return false;
            }
            Dispose();
            // Checked again after Dispose because Closed handlers run inside it and can deactivate
            // the source or move the generation; the answer is then dropped.
            if (!Source.IsActive || Generation != KitDialogs.Generation)
            {
                return false;
            }
            // A throwing callback is logged and the request still counts as answered.
            try { callback?.Invoke(); }
            catch (Exception error) { KitDialogs.Failure("Dialog callback", error); }
            return true;
        }

        public void Dispose()
        {
            // Reentrant calls from a popup hook, a Closed handler or Tick return here because
            // IsOpen is cleared before anything else runs.
            if (!IsOpen)
            {
                return;
            }
            IsOpen = false;
            // The popup goes first; if destroying the choice window raises its Closed event, the
            // TryCancel hooked to it finds the request already closed.
            KitDialogs.CloseNative(this);
            if (ChoiceWindow != null)
            {
                ChoiceWindow.Destroy();
                ChoiceWindow = null;
            }
            // Handlers are detached before running so each runs at most once, and each is invoked
            // on its own so one throwing handler does not stop the rest.
            Action closing = Closed;
            Closed = null;
            if (closing != null)
            {
                foreach (Action callback in closing.GetInvocationList())
                {
                    try { callback(); }
                    catch (Exception error) { KitDialogs.Failure("Dialog close", error); }
                }
            }
        }
    }

    /// <summary>
    /// Modal prompts and choices. Provider 1.0 may host a production-style prompt;
    /// the fallback uses GUIFramework/native prompts.
    /// </summary>
    public static class KitDialogs
    {
        /// <summary>
        /// Capability id and contract version used to look up an external dialog provider.
        /// </summary>
        public const string CapabilityId = "cyribex.ui.dialogs";
        public static readonly Version ContractVersion = new Version(1, 0);

        private static readonly CapabilityLink<IKitDialogProvider> provider =
            new CapabilityLink<IKitDialogProvider>(CapabilityId, ContractVersion);
        /// <summary>
        /// Every request made by Open, open or closed; Tick removes closed ones and Shutdown clears
        /// the list.
        /// </summary>
        private static readonly List<KitDialogRequest> requests = new List<KitDialogRequest>();
        private static bool initialized;
        /// <summary>
        /// Set while a provider's TryShow runs, so a prompt opened from inside TryShow skips the
        /// provider and uses the fallback.
        /// </summary>
        private static bool presenting;
        /// <summary>
        /// Incremented on every active scene change and on Shutdown; requests stamped with an older
        /// value are stale.
        /// </summary>
        internal static int Generation { get; private set; }

        public static void Initialize()
        {
            // Does nothing in headless mode and subscribes to scene changes only once until
            // Shutdown resets the flag.
            if (initialized || !CyribexHeadless.AllowsUi)
            {
                return;
            }
            initialized = true;
            SceneManager.activeSceneChanged += SceneChanged;
        }

        private static void SceneChanged(Scene before, Scene after)
        {
            // The generation moves first so Closed handlers run by these disposals see the new
            // value; counting down from the current end skips requests a handler opens during the
            // loop.
            Generation++;
            for (int index = requests.Count - 1; index >= 0; index--)
            {
                requests[index].Dispose();
            }
        }

        public static KitDialogRequest Confirm(ProductRegistration source, string title,
            string text, Action yes, Action no = null, bool localizeText = true)
        {
            return Open(source, KitDialogKind.Confirm, title, text, yes, no, "", "", 0, null, null, null, -1, localizeText);
        }

        public static KitDialogRequest Message(ProductRegistration source, string title,
            string text, Action okay = null)
        {
            return Open(source, KitDialogKind.Message, title, text, okay, null, "", "", 0, null, null, null, -1, true);
        }

        public static KitDialogRequest Input(ProductRegistration source, string title,
            string text, string value, Action<string> submit, Action cancel = null,
            int characterLimit = 0, Func<string, bool> validate = null, string placeholder = "")
        {
            // A character limit of 0 means unlimited; a negative one makes Open throw.
            return Open(source, KitDialogKind.Input, title, text, null, cancel, value,
                placeholder, characterLimit, validate, submit, null, -1, true);
        }

        public static KitDialogRequest Choose(ProductRegistration source, string title,
            string text, KitDialogChoice[] choices, int cancelIndex = -1)
        {
            // Bad choice arguments throw here, before any request exists.
            if (choices == null || choices.Length == 0)
            {
                throw new ArgumentException(
                    "At least one choice is required.", nameof(choices));
            }
            foreach (KitDialogChoice choice in choices)
            {
                if (choice == null)
                {
                    throw new ArgumentException("Null choice.", nameof(choices));
                }
            }
            // With 3 choices, cancelIndex must be -1, 0, 1 or 2; -1 means closing only dismisses.
            if (cancelIndex < -1 || cancelIndex >= choices.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(cancelIndex));
            }
            // The array is cloned so later edits to the caller's array do not change the shown
            // choices.
            return Open(
                source, KitDialogKind.Choice, title, text, null, null, "", "", 0,
                null, null, (KitDialogChoice[])choices.Clone(), cancelIndex, true);
        }

        /// <summary>
        /// Throws for a null source or negative limit, but returns null without throwing when the
        /// source is inactive, UI is disallowed, the plugin is inactive or nothing could be shown.
        /// </summary>
        private static KitDialogRequest Open(ProductRegistration source,
            KitDialogKind kind, string title, string text, Action accept,
            Action cancel, string value = "", string placeholder = "", int limit = 0,
            Func<string, bool> validate = null, Action<string> submit = null,
            KitDialogChoice[] choices = null, int cancelIndex = -1,
            bool localizeText = true)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (limit < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(limit));
            }
            if (!source.IsActive || !CyribexHeadless.AllowsUi || !CrucibleUiPlugin.Active)
            {
                return null;
            }
            // Subscribes to scene changes before the current generation is stamped into the
            // request.
            Initialize();
            var request = new KitDialogRequest(source, kind, title, text, accept,
                cancel, value, placeholder, limit, validate, submit, choices,
                cancelIndex, Generation, localizeText);
            // Listed before showing so Tick and the Show postfix can find it even if showing
            // fails.
            requests.Add(request);
            if (!presenting && Plugin.IsReady &&
                provider.TryGet(Plugin.Services.Capabilities, out var registered))
            {
                var handled = false;
                presenting = true;
                request.Provider = registered;
                try { handled = registered.TryShow(request); }
                catch (Exception error) { Failure("Dialog provider", error); }
                finally { presenting = false; }
                if (handled || !request.IsOpen) // The provider may self-resolve.
                {
                    return request;
                }
                // Not handled: the provider is cleared so ProviderLive stops tying the request to
                // it before the fallback runs.
                request.Provider = null;
            }
            var shown = false;
            try
            {
                // Choice uses a custom window; the other kinds use native popups.
                shown = kind == KitDialogKind.Choice ? ShowChoices(request) : ShowNative(request);
            }
            catch (Exception error)
            {
                // A failed show closes the request and Open returns null; Tick removes the closed
                // entry from the list later.
                Failure("Native dialog", error);
                request.Dispose();
            }
            return shown ? request : null;
        }

        private static bool ShowNative(KitDialogRequest request)
        {
            // Without a popup host the request is closed and Open returns null.
            if (!UnifiedPopup.IsAvailable())
            {
                request.Dispose();
                return false;
            }
            PopupBase popup;
            switch (request.Kind)
            {
                case KitDialogKind.Confirm:
                    // Popup buttons go through TryAccept and TryCancel, so the request's own
                    // checks decide whether a callback runs.
                    popup = new YesNoPopup(request.Title, request.Text,
                        delegate { request.TryAccept(); },
                        delegate { request.TryCancel(); },
                        request.LocalizeText, false);
                    break;
                case KitDialogKind.Message:
                    popup = new WarningPopup(request.Title, request.Text,
                        delegate { request.TryAccept(); }, true);
                    break;
                default:
                    // Reached only by Input; the request's IsValid is handed to the popup as its
                    // validator, and its submit goes through TrySubmit.
                    popup = new TextEntryPopup(request.Title, request.Text,
                        request.Placeholder, delegate { request.TryCancel(); },
                        request.IsValid, delegate(string value) { request.TrySubmit(value); }, true);
                    break;
            }
            // The current UnifiedPopup singleton is captured so later code can tell if it was
            // replaced.
            request.NativeHost = Native.Instance();
            request.NativePopup = popup;
            UnifiedPopup.Push(popup);
            return true;
        }

        private static void RestoreInput(KitDialogRequest request)
        {
            // Runs only for an open Input request whose popup is on top of the current host,
            // because the host has a single text field.
            if (request.Kind != KitDialogKind.Input || !request.IsOpen || !Top(request))
            {
                return;
            }
            var input = Native.Input(request.NativeHost);
            // The listener is made once and reused so RemoveListener finds the same delegate.
            if (request.InputChanged == null)
            {
                request.InputChanged = delegate(string value)
                {
                    if (request.IsOpen && Top(request))
                    {
                        request.InputDraft = value;
                    }
                };
            }
            // Removing before adding keeps exactly one copy of the listener across repeated shows;
            // writing without notify keeps the listener from firing on the restore itself.
            input.onValueChanged.RemoveListener(request.InputChanged);
            input.SetTextWithoutNotify(request.InputDraft);
            // The draft takes whatever the field holds after the write.
            request.InputDraft = input.text;
            // No change event fired, so the confirm button's state is recomputed for the restored
            // text.
            Native.Confirm(request.NativeHost).interactable = request.IsValid(input.text);
            input.onValueChanged.AddListener(request.InputChanged);
        }

        private static bool ShowChoices(KitDialogRequest request)
        {
            // Six choices per page by ceiling division; 13 choices give (13 + 5) / 6 = 3 pages.
            var pages = (request.Choices.Count + 6 - 1) / 6;
            var page = 0;
            float width = 520f;
            // A fixed 140 plus 38 per visible row, at most 6, plus one more 38 for the pager; 13
            // choices give 140 + 228 + 38 = 406.
            float height = 140f + Math.Min(6, request.Choices.Count) * 38f +
                (pages > 1 ? 38f : 0f);
            // If no window can be made, the request closes and Open returns null.
            var window = KitWindow.Create("dialog_choice", new Vector2(width, height), null, false, false);
            if (window == null)
            {
                request.Dispose();
                return false;
            }
            request.ChoiceWindow = window;
            var titleLabel = KitCanvas.Text(window.Panel, "Title",
                KitNotices.Localize(request.Title), 22f, KitUnity.Colour(KitPalette.TabLitText),
                TextAlignmentOptions.Center, true);
            Place(titleLabel.rectTransform, 16f, -12f, width - 32f, 32f);
            var body = KitCanvas.Text(window.Panel, "Body",
                KitNotices.Localize(request.Text), 16f, Color.white,
                TextAlignmentOptions.TopLeft, true);
            Place(body.rectTransform, 16f, -50f, width - 32f, 52f);
            // Row buttons are made once and relabelled per page, not recreated.
            var rows = new Button[Math.Min(6, request.Choices.Count)];
            for (var row = 0; row < rows.Length; row++)
            {
                rows[row] = KitButton.Create(window.Panel, "Choice_" + row, "", null,
                    new Vector2(16f, -108f - row * 38f), new Vector2(width - 32f, 32f));
            }
            // Pagination stays inside the modal panel.
            float buttonsY = -height + 44f;
            Button previous = null;
            Button next = null;
            // Listeners are cleared before rebinding so a row never fires a choice from an earlier
            // page; rows past the last choice are hidden and left unfocusable, and index is fresh
            // each iteration so each listener keeps its own choice, as page 2 row 0 maps to choice
            // 12.
            Action draw = () =>
            {
                for (var row = 0; row < rows.Length; row++)
                {
                    var button = rows[row];
                    var index = page * 6 + row;
                    window.Unfocusable(button);
                    button.onClick.RemoveAllListeners();
                    button.gameObject.SetActive(index < request.Choices.Count);
                    if (index < request.Choices.Count)
                    {
                        GameButtons.Caption(button.gameObject, KitNotices.Localize(request.Choices[index].Caption));
                        button.onClick.AddListener(delegate { request.TryChoose(index); });
                        window.Focusable(button, 0, row);
                    }
                }
                // Previous and Next exist only with more than one page; their interactable states
                // keep page within 0 to pages - 1.
                if (previous != null)
                {
                    previous.interactable = page > 0;
                }
                if (next != null)
                {
                    next.interactable = page + 1 < pages;
                }
            };
            if (pages > 1)
            {
                // The handlers recheck bounds and share the captured page variable with draw.
                previous = KitButton.Create(window.Panel, "Previous", "Previous", delegate
                {
                    if (page > 0) { page--; draw(); }
                }, new Vector2(16f, buttonsY), new Vector2(230f, 32f));
                next = KitButton.Create(window.Panel, "Next", "Next", delegate
                {
                    if (page + 1 < pages) { page++; draw(); }
                }, new Vector2(258f, buttonsY), new Vector2(246f, 32f));
                // The pager sits on the focus row after the last choice row, in columns 0 and 1.
                window.Focusable(previous, 0, rows.Length);
                window.Focusable(next, 1, rows.Length);
            }
            draw();
            // Closing the window cancels; a second notification from one close
            // is a no-op because the request is already closed.
            window.Closed += delegate { request.TryCancel(); };
            // Opened only after content and the close hook are in place.
            window.Open();
            return true;
        }

        /// <summary>
        /// Pivot and anchors at the parent's top-left make x and y offsets from that corner, with
        /// negative y moving down.
        /// </summary>
        private static void Place(RectTransform rect, float x, float y, float width, float height)
        {
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// True only if this request's popup is on top of the stack of the same host instance that
        /// is current now.
        /// </summary>
        private static bool Top(KitDialogRequest request)
        {
            if (request.NativePopup == null || request.NativeHost == null ||
                Native.Instance() != request.NativeHost)
            {
                return false;
            }
            var stack = Native.Stack(request.NativeHost);
            return stack.Count > 0 && ReferenceEquals(stack.Peek(), request.NativePopup);
        }

        /// <summary>
        /// Requests without a provider always pass; provider-hosted ones fail when the plugin is
        /// not ready or the registered provider is no longer the same object.
        /// </summary>
        internal static bool ProviderLive(KitDialogRequest request)
        {
            return request.Provider == null || Plugin.IsReady &&
                provider.TryGet(Plugin.Services.Capabilities, out var current) &&
                ReferenceEquals(current, request.Provider);
        }

        /// <summary>
        /// The native references are cleared at the end even when the popup cannot be found, which
        /// lets Tick drop the request.
        /// </summary>
        internal static void CloseNative(KitDialogRequest request)
        {
            var popup = request.NativePopup;
            if (popup == null)
            {
                return;
            }
            // Remove the retained release target while we can prove it is this
            // prompt. If the prompt is already moribund this instance may be gone.
            if (request.NativeHost != null && request.InputChanged != null)
            {
                Native.Input(request.NativeHost).onValueChanged
                    .RemoveListener(request.InputChanged);
            }
            request.InputChanged = null;
            // A top popup is popped through the public API; a buried one is spliced out of the
            // stack directly.
            if (Top(request))
            {
                UnifiedPopup.Pop();
            }
            else if (request.NativeHost != null && Native.Instance() == request.NativeHost)
            {
                // Preserve newer nested prompts while removing only our snapshot.
                var stack = Native.Stack(request.NativeHost);
                if (stack.Contains(popup))
                {
                    // Popups above ours move to a temporary stack and are pushed back in order;
                    // with A, ours, B, C (C on top), C and B are lifted, ours is popped, then B
                    // and C return.
                    var above = new Stack<PopupBase>();
                    while (stack.Count > 0 && !ReferenceEquals(stack.Peek(), popup))
                    {
                        above.Push(stack.Pop());
                    }
                    if (stack.Count > 0)
                    {
                        stack.Pop();
                    }
                    while (above.Count > 0)
                    {
                        stack.Push(above.Pop());
                    }
                }
            }
            request.NativePopup = null;
            request.NativeHost = null;
        }

        /// <summary>Host housekeeping for scene replacement and stranded prompts.</summary>
        public static void Tick()
        {
            if (!initialized || !CyribexHeadless.AllowsUi)
            {
                return;
            }
            for (var index = requests.Count - 1; index >= 0; index--)
            {
                var request = requests[index];
                // Each check can close the request, and later checks see the updated IsOpen.
                if (!request.Source.IsActive || request.Generation != Generation)
                {
                    request.Dispose();
                }
                if (request.IsOpen && !ProviderLive(request))
                {
                    request.Dispose();
                }
                // A popup missing from the host stack, or a replaced host, means the prompt is
                // gone; the references are cleared before Dispose so CloseNative does not touch
                // the stack, and no cancel callback runs.
                if (request.NativePopup != null &&
                    (request.NativeHost == null || Native.Instance() != request.NativeHost ||
                     !Native.Stack(request.NativeHost).Contains(request.NativePopup)))
                {
                    request.NativePopup = null;
                    request.NativeHost = null;
                    request.Dispose();
                }
                // CloseNative always clears the popup reference, so a closed request leaves the
                // list in this pass.
                if (!request.IsOpen)
                {
                    CloseNative(request);
                    if (request.NativePopup == null)
                    {
                        requests.RemoveAt(index);
                    }
                }
            }
        }

        /// <summary>
        /// Unsubscribes, bumps the generation and closes everything; resetting initialized lets
        /// Initialize subscribe again.
        /// </summary>
        public static void Shutdown()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            Generation++;
            for (var index = requests.Count - 1; index >= 0; index--)
            {
                requests[index].Dispose();
            }
            requests.Clear();
            initialized = false;
        }

        internal static void Failure(string operation, Exception error)
        {
            // Logs only the exception type name.
            CrucibleUiPlugin.Log?.Warning(operation + ": " + error.GetType().Name);
        }

        private static class Native
        {
            /// <summary>
            /// Harmony field accessors for UnifiedPopup's private singleton, popup stack, text
            /// field and confirm button.
            /// </summary>
            internal static readonly AccessTools.FieldRef<UnifiedPopup> Instance =
                AccessTools.StaticFieldRefAccess<UnifiedPopup>(
                    typeof(UnifiedPopup).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic));
            internal static readonly AccessTools.FieldRef<UnifiedPopup, Stack<PopupBase>> Stack =
                AccessTools.FieldRefAccess<UnifiedPopup, Stack<PopupBase>>("popupStack");
            internal static readonly AccessTools.FieldRef<UnifiedPopup, GuiInputField> Input =
                AccessTools.FieldRefAccess<UnifiedPopup, GuiInputField>("textEntryField");
            internal static readonly AccessTools.FieldRef<UnifiedPopup, Button> Confirm =
                AccessTools.FieldRefAccess<UnifiedPopup, Button>("buttonConfirm");
        }

        [HarmonyPatch(typeof(UnifiedPopup), "Show")]
        private static class InputShown
        {
            /// <summary>
            /// Restores the retained input text once the matching native prompt is shown.
            /// </summary>
            private static void Postfix(UnifiedPopup __instance, PopupBase popup)
            {
                // Searches from the newest request and restores only the first open one bound to
                // this host and popup.
                for (var index = requests.Count - 1; index >= 0; index--)
                {
                    var request = requests[index];
                    if (request.IsOpen && ReferenceEquals(request.NativeHost, __instance) &&
                        ReferenceEquals(request.NativePopup, popup))
                    {
                        RestoreInput(request);
                        break;
                    }
                }
            }
        }
    }
}
