using System;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>
    /// Float helpers for the pure layout rules, so they need no engine math.
    /// </summary>
    public static class KitMath
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Abs(float value) => Math.Abs(value);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta)
            => Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        public static float Sin(float radians) => MathF.Sin(radians);
        public static float Cos(float radians) => MathF.Cos(radians);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static int CeilToInt(float value) => (int)MathF.Ceiling(value);
    }
}
