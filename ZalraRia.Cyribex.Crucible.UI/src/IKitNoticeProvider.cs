namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Capability `cyribex.ui.notices` 1.0: another mod shows the notices. TryShow returns true when
/// it displayed the notice; false hands it to the game's own message display.
/// </summary>
public interface IKitNoticeProvider
{
    bool TryShow(ProductRegistration source, KitNotice notice);
}
