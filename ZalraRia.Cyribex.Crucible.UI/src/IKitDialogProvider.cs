namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Capability `cyribex.ui.dialogs` 1.0: another mod draws the dialogs. TryShow returns true when
/// it took the request; the provider then answers it through the request's TryAccept, TrySubmit,
/// TryChoose or TryCancel. False leaves the request to the game's own popups.
/// </summary>
public interface IKitDialogProvider
{
    bool TryShow(KitDialogRequest request);
}
