/*
 * Validates product skill identity strings and maps them into skill numbers. A valid identity is
 * hashed with StableHash, the sign bit is cleared, and results below 1000 are refused. So the same
 * string gives the same number on every run, and product skills sit apart from the game's own
 * range.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    public static class SkillIdentities
    {
        /// <summary>
        /// Lowercase letter first, then 2 to 63 of lowercase letters, digits, '_' or '.', so 3 to
        /// 64 in all.
        /// </summary>
        static readonly Regex Shape=new Regex("^[a-z][a-z0-9_.]{2,63}$",RegexOptions.CultureInvariant);

        public static bool IsValid(string identity)=>identity!=null&&Shape.IsMatch(identity);
        internal static string Require(string identity,string parameter)
        {
            if(identity==null)throw new ArgumentNullException(parameter);
            if(!IsValid(identity))throw new ArgumentException("Skill identities are 3 to 64 characters of a-z, 0-9, '_' and '.', starting with a letter.",parameter);
            return identity;
        }
    }

    /// <summary>One number space for the game's own skills and the skills that products add.</summary>
    /// <remarks>Vanilla skills use the game's 1-998 numbers; every product skill lives at or above <see cref="FirstCustom"/>,
    /// so the two kinds can never collide.</remarks>
    public readonly struct SkillId : IEquatable<SkillId>
    {
        public const int FirstCustom=1000;

        public int Value{get;}
        SkillId(int value){Value=value;}

        /// <summary>
        /// 0 is neither vanilla nor custom, and 999 counts as vanilla here although Vanilla refuses
        /// it.
        /// </summary>
        public bool IsVanilla=>Value>0&&Value<FirstCustom;
        public bool IsCustom=>Value>=FirstCustom;

        public static SkillId FromIdentity(string identity)
        {
            SkillIdentities.Require(identity,nameof(identity));
            // Masking with int.MaxValue clears the sign bit, so negative hashes map to
            // non-negative ones.
            var value=StableHash.Of(identity)&int.MaxValue;
            if(value<FirstCustom)throw new ArgumentException("This identity hashes into the game's skill numbers; choose another.",nameof(identity));
            return new SkillId(value);
        }

        public static SkillId Vanilla(int value)
        {
            if(value<=0||value>=999)throw new ArgumentOutOfRangeException(nameof(value),"Vanilla skill numbers are 1 to 998.");
            return new SkillId(value);
        }

        /// <summary>
        /// Takes any non-negative number with no vanilla or custom range check.
        /// </summary>
        public static SkillId FromRaw(int value)
        {
            if(value<0)throw new ArgumentOutOfRangeException(nameof(value));
            return new SkillId(value);
        }

        public bool Equals(SkillId other)=>Value==other.Value;
        public override bool Equals(object obj)=>obj is SkillId id&&Equals(id);
        public override int GetHashCode()=>Value;
        public static bool operator ==(SkillId a,SkillId b)=>a.Value==b.Value;
        public static bool operator !=(SkillId a,SkillId b)=>a.Value!=b.Value;
        public override string ToString()=>Value.ToString(CultureInfo.InvariantCulture);
    }
}
