namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// The four dialog shapes: yes or no, a message with one button, a text input, and a list of
/// choices.
/// </summary>
public enum KitDialogKind { Confirm, Message, Input, Choice }
