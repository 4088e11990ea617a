/*
 * Immutable, comparable snapshot of a weather event: kind, phase, remaining seconds, biome count,
 * whether the local area is affected, and a revision. The constructor rejects inconsistent
 * combinations through Valid. Equality and hashing use all six fields, so two snapshots that
 * differ only in revision are not equal. ToString gives a compact label, with idle states reduced
 * to their revision.
 */
using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Contracts
{
    public readonly struct WeatherEventState : IEquatable<WeatherEventState>
    {
        public WeatherEventKind Kind { get; }
        public WeatherEventPhase Phase { get; }
        public float SecondsLeft { get; }
        public int Biomes { get; }
        public bool LocalAffected { get; }
        public int Revision { get; }

        public WeatherEventState(
            WeatherEventKind kind,
            WeatherEventPhase phase,
            float secondsLeft,
            int biomes,
            bool localAffected,
            int revision)
        {
            // Revision is not checked, so any integer, including a negative one, is accepted.
            if (!Valid((int)kind, (int)phase, secondsLeft, biomes, localAffected))
            {
                throw new ArgumentOutOfRangeException("kind", "invalid weather event state");
            }
            Kind = kind;
            Phase = phase;
            SecondsLeft = secondsLeft;
            Biomes = biomes;
            LocalAffected = localAffected;
            Revision = revision;
        }

        /// <summary>
        /// The default struct skips the constructor, but its all-zero fields (None, Idle, 0, 0,
        /// false, revision 0) still meet the Idle rule in Valid.
        /// </summary>
        public static WeatherEventState Idle { get { return default(WeatherEventState); } }
        public bool Running { get { return Phase != WeatherEventPhase.Idle; } }

        internal static bool Valid(
            int kind,
            int phase,
            float secondsLeft,
            int biomes,
            bool localAffected)
        {
            // The ranges 0 to 2 and 0 to 3 match the declared WeatherEventKind and
            // WeatherEventPhase values, so casts of undefined numbers are rejected.
            if (kind < 0 || kind > 2)
            {
                return false;
            }
            if (phase < 0 || phase > 3)
            {
                return false;
            }
            if (float.IsNaN(secondsLeft) ||
                float.IsInfinity(secondsLeft) ||
                secondsLeft < 0f ||
                secondsLeft > WeatherEventsContract.MaximumSecondsLeft)
            {
                return false;
            }
            if (biomes < 0)
            {
                return false;
            }
            // An idle phase must carry no event data, and every other phase needs a real kind. For
            // example, (Blizzard, Idle, 0, 0, false) fails because the kind is not None, and
            // (None, Active, 5, 1, false) fails at the final check.
            if (phase == 0)
            {
                return kind == 0 && secondsLeft == 0f && biomes == 0 && !localAffected;
            }
            return kind != 0;
        }

        public bool Equals(WeatherEventState other)
        {
            return Kind == other.Kind &&
                Phase == other.Phase &&
                SecondsLeft.Equals(other.SecondsLeft) &&
                Biomes == other.Biomes &&
                LocalAffected == other.LocalAffected &&
                Revision == other.Revision;
        }

        public override bool Equals(object obj)
        {
            return obj is WeatherEventState other && Equals(other);
        }

        /// <summary>
        /// Each field in turn is multiplied by 397 and XOR-combined. LocalAffected contributes 7919
        /// only when it is true.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = (int)Kind;
            hash = (hash * 397) ^ (int)Phase;
            hash = (hash * 397) ^ SecondsLeft.GetHashCode();
            hash = (hash * 397) ^ Biomes;
            hash = (hash * 397) ^ Revision;
            return hash ^ (LocalAffected ? 7919 : 0);
        }

        public override string ToString()
        {
            if (!Running)
            {
                return "idle r" + Revision.ToString();
            }
            // For example, Blizzard, Active, 12.4 seconds, 3 biomes, local, revision 5 produces
            // "Blizzard Active 12s biomes 3 here r5", because the "0" format rounds the seconds to
            // a whole number.
            return Kind.ToString() + " " + Phase.ToString() + " " +
                SecondsLeft.ToString("0", CultureInfo.InvariantCulture) +
                "s biomes " + Biomes.ToString() + (LocalAffected ? " here" : "") +
                " r" + Revision.ToString();
        }
    }
}
