/*
 * Immutable snapshot of a weather event that stores its kind as a raw integer and adds a display
 * token. The constructor validates its input before any field is set, so an instance built that
 * way always passed that check. Running is true in every phase except Idle. ToString produces a
 * short label for logs or display.
 */
using System;
using System.Globalization;

namespace ZalraRia.Cyribex.Contracts
{
    public readonly struct WeatherEventDetail
    {
        public int Kind { get; }
        public WeatherEventPhase Phase { get; }
        public float SecondsLeft { get; }
        public int Biomes { get; }
        public bool LocalAffected { get; }
        public int Revision { get; }
        public string Token { get; }
        public bool Running { get { return Phase != WeatherEventPhase.Idle; } }

        public WeatherEventDetail(
            int kind,
            WeatherEventPhase phase,
            float secondsLeft,
            int biomes,
            bool localAffected,
            int revision,
            string token)
        {
            // Every field except revision goes to the shared detail check. Any failure throws with
            // the parameter name "kind", whichever value was at fault.
            if (!WeatherEventsDetailContract.Valid(
                kind,
                (int)phase,
                secondsLeft,
                biomes,
                localAffected,
                token))
            {
                throw new ArgumentOutOfRangeException("kind", "invalid weather event detail");
            }
            Kind = kind;
            Phase = phase;
            SecondsLeft = secondsLeft;
            Biomes = biomes;
            LocalAffected = localAffected;
            Revision = revision;
            // A null token is stored as an empty string, so Token is not null after this
            // constructor runs.
            Token = token ?? "";
        }

        /// <summary>
        /// Each read builds a new instance through the validating constructor, using zero and empty
        /// values throughout.
        /// </summary>
        public static WeatherEventDetail Idle
        {
            get { return new WeatherEventDetail(0, WeatherEventPhase.Idle, 0f, 0, false, 0, ""); }
        }

        public override string ToString()
        {
            if (!Running)
            {
                return "idle r" + Revision.ToString();
            }
            return Token + " (" + Kind.ToString(CultureInfo.InvariantCulture) + ") " +
                Phase.ToString() + " " + SecondsLeft.ToString("0", CultureInfo.InvariantCulture) +
                "s biomes " + Biomes.ToString() + (LocalAffected ? " here" : "") +
                " r" + Revision.ToString();
        }
    }
}
