/*
 * Holds one dialog choice's caption and optional callback; a null caption throws
 * ArgumentNullException, a null callback is accepted.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public sealed class KitDialogChoice
    {
        public string Caption { get; }
        internal readonly Action Callback;

        public KitDialogChoice(string caption, Action callback) {
            Caption = caption ?? throw new ArgumentNullException(nameof(caption));
            Callback = callback;
        }
    }
}
