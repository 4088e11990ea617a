// Stand-in for the game's scene UI roots (assembly_valheim): the EventSystem every scene has, and the in-game GUI as a screen-space canvas with the HUD root stretched over it.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static partial class StandInWorld
{
    /// <summary>
    /// Adds the scene's EventSystem; with a HUD, makes the GUI a screen-space overlay canvas (scaler, raycaster) and
    /// stretches hudroot over it, as the game's GUI prefab lays them out.
    /// </summary>
    static void BuildSceneUi(GameObject root, GameObject gui)
    {
        new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(root.transform, false);
        if (Hud.instance == null)
            return;
        gui.AddComponent<RectTransform>();
        gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        gui.AddComponent<CanvasScaler>();
        gui.AddComponent<GraphicRaycaster>();
        var hudRoot = (RectTransform)Hud.instance.m_rootObject.transform;
        hudRoot.anchorMin = Vector2.zero;
        hudRoot.anchorMax = Vector2.one;
        hudRoot.offsetMin = hudRoot.offsetMax = Vector2.zero;
    }
}
