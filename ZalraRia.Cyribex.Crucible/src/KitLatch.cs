namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// A flag that is raised once and stays raised until it is reset.
    /// </summary>
    /// <remarks>
    /// Lets a repeating fault be reported once instead of once per frame.
    /// </remarks>
    public sealed class KitLatch
    {
        /// <summary>True once <see cref="Fail"/> has answered true and
        /// <see cref="Reset"/> has not been called since.</summary>
        public bool Failed { get; private set; }

        /// <summary>Raises the flag, and returns true only on the call that raised it,
        /// so a repeating fault reports once instead of once per frame.</summary>
        public bool Fail()
        {
            // Only the first Fail after a reset answers true; later calls return false until Reset
            // clears it.
            if (Failed)
            {
                return false;
            }

            Failed = true;
            return true;
        }

        /// <summary>Clears the flag, so the next <see cref="Fail"/> reports again.</summary>
        public void Reset()
        {
            Failed = false;
        }
    }
}
