// Stand-in for the game's GUIFramework (GuiInputField with its on-screen keyboard hooks and submit event, GuiDropdown): TMP controls with the game's additions; the platform has no on-screen keyboard unless one is set.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine.Events;

namespace GUIFramework
{
    public enum VirtualKeyboardState { Opening = 0, Opened = 1, Closed = 2, Failed = 3 }

    [Serializable]
    public partial class OnInputSubmitEvent : UnityEvent<string> { }

    /// <summary>
    /// A text field of the game. Enter raises OnInputSubmit (besides onSubmit). OpenKeyboard asks the platform's
    /// on-screen keyboard (<see cref="VirtualKeyboard"/>, none by default) for text: when it answers, the text is
    /// taken if ValidateVirtualKeyboardText accepts it.
    /// </summary>
    public partial class GuiInputField : TMP_InputField
    {
        /// <summary>
        /// The platform's on-screen keyboard: given the title and the current text it starts and returns true, or
        /// returns false when it cannot open. Null when the platform has none.
        /// </summary>
        public static Func<GuiInputField, string, string, bool> VirtualKeyboard;

        public OnInputSubmitEvent OnInputSubmit = new OnInputSubmitEvent();

        public string VirtualKeyboardTitle = "";

        [NonSerialized] bool keyboardOpen;

        public event Action<VirtualKeyboardState> VirtualKeyboardStateChange;

        /// <summary>Opens the on-screen keyboard for this field; false when there is none or it fails to open.</summary>
        public bool OpenKeyboard()
        {
            if (VirtualKeyboard == null || keyboardOpen)
                return false;
            keyboardOpen = true;
            VirtualKeyboardStateChange?.Invoke(VirtualKeyboardState.Opening);
            if (!VirtualKeyboard(this, VirtualKeyboardTitle ?? "", text))
            {
                keyboardOpen = false;
                VirtualKeyboardStateChange?.Invoke(VirtualKeyboardState.Failed);
                return false;
            }
            VirtualKeyboardStateChange?.Invoke(VirtualKeyboardState.Opened);
            return true;
        }

        /// <summary>Whether text from the on-screen keyboard may go into the field.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        bool ValidateVirtualKeyboardText(string text) => !readOnly && IsInteractable();

        protected override void Submitted()
        {
            OnInputSubmit?.Invoke(text);
            base.Submitted();
        }
    }

    public partial class GuiDropdown : TMP_Dropdown { }
}
