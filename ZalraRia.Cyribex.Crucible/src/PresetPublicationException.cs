/*
 * IOException reporting that a preset was published but its final readback failed, keeping the
 * cause as inner exception.
 */
using System;
using System.IO;

namespace ZalraRia.Cyribex.Crucible;

internal sealed class PresetPublicationException : IOException
{
        internal PresetPublicationException(Exception error)
                : base("Preset was published, but final readback failed.", error)
        {
        }
}
