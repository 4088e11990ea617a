namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Does the World Builder night shade keep some light?
    /// </summary>
    /// <remarks>
    /// The shade follows the light in the scene: a lit scene stays at full exposure,
    /// and only a dark one falls to the night value. Pure so the decision reads
    /// without the game.
    /// </remarks>
    public static class NightShadeCurve
    {
        /// <summary>Where the curve starts.</summary>
        public const float Default = 0.65f;

        /// <summary>Smallest exposure the slider offers.</summary>
        public const float Min = 0.3f;

        /// <summary>Largest exposure the slider offers.</summary>
        public const float Max = 1.0f;

        // How much the sun counts next to the ambient term.
        public const float SunWeight = 0.25f;

        // Below NightLight the light is dark enough to count as night, above
        // DayLight it is fully lifted.
        public const float NightLight = 0.42f;
        public const float DayLight = 0.90f;

        // Exposure change per second while fading.
        public const float Fade = 0.50f;

        /// <summary>Differences below this are not worth moving for.</summary>
        public const float Epsilon = 0.004f;

        /// <summary>
        /// Rec. 709 luma of a linear colour, weighting the channels by what an eye
        /// gets from them.
        /// </summary>
        public static float Luminance(float r, float g, float b)
        {
            return 0.2126f * r + 0.7152f * g + 0.0722f * b;
        }

        /// <summary>
        /// Where the shade wants to be. Exactly 1 unless the night shade is in force,
        /// and lifted towards 1 by the scene's light.
        /// </summary>
        public static float Target(
            float night,
            bool lookOn,
            bool inWorld,
            float ambientR,
            float ambientG,
            float ambientB,
            float sunR,
            float sunG,
            float sunB)
        {
            // The night value only applies when it is below 1, the look is on and the player is in
            // the world; otherwise the shade stays at full exposure.
            if (night >= 1f || !lookOn || !inWorld)
            {
                return 1f;
            }

            // The sun counts a quarter as much as the ambient term: ambient luma 0.4 plus sun luma
            // 0.8 gives 0.4 + 0.25 * 0.8 = 0.6.
            float light =
                Luminance(ambientR, ambientG, ambientB)
                + SunWeight * Luminance(sunR, sunG, sunB);

            // Maps light from the 0.42..0.90 band onto 0..1 and clamps it: 0.6 gives (0.6 - 0.42)
            // / 0.48 = 0.375, anything at or below 0.42 gives 0.
            float lit = KitMath.Clamp01((light - NightLight) / (DayLight - NightLight));

            // With night 0.65 and lit 0.375 the target is 0.65 + 0.35 * 0.375, about 0.78.
            return KitMath.Lerp(night, 1f, lit);
        }

        /// <summary>True while the target is far enough away to be worth moving for.</summary>
        public static bool Moves(float current, float target)
        {
            // Written as a negated less-than, so a NaN difference counts as moving rather than
            // settled.
            return !(KitMath.Abs(target - current) < Epsilon);
        }

        /// <summary>One smoothing step. <paramref name="unscaledDeltaTime"/> keeps the
        /// fade on wall time.</summary>
        public static float Step(float current, float target, float unscaledDeltaTime)
        {
            // At 0.5 per second a 0.1 s frame moves at most 0.05, so a fall from 1 to 0.65 takes
            // at least 0.7 s of wall time.
            float maximum = Fade * unscaledDeltaTime;
            return KitMath.MoveTowards(current, target, maximum);
        }
    }
}
