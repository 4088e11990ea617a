using System;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI;

/// <summary>
/// Runs the owner's refresh action every LateUpdate and deactivates
/// itself whenever no action is set.
/// </summary>
public sealed class KitNativeMenuTextButton : MonoBehaviour
{
    internal Action Refresh;

    private void OnEnable()
    {
        // Enabling without an action turns the object straight back off.
        if (Refresh is null) gameObject.SetActive(false);
    }

    private void LateUpdate()
    {
        // If the action is cleared while the object is active, the next frame turns the object
        // off.
        if (Refresh is null) { gameObject.SetActive(false); return; }
        Refresh();
    }
}
