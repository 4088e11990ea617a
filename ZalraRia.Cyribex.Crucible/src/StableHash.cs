/*
 * Computes a string hash from its characters alone, so equal text gives equal ints across runs.
 */
using System;

namespace ZalraRia.Cyribex.Crucible
{
    public static class StableHash
    {
        public static int Of(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            var first = 5381;
            var second = first;
            // Two accumulators take alternate characters, each times 33 xor the character; the
            // first '\0' ends the input.
            for (var i = 0; i < text.Length && text[i] != '\0'; i += 2)
            {
                first = ((first << 5) + first) ^ text[i];
                if (i == text.Length - 1 || text[i + 1] == '\0')
                    break;
                second = ((second << 5) + second) ^ text[i + 1];
            }

            return first + (second * 1566083941);
        }
    }
}
