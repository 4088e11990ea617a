using System;
using System.Text.RegularExpressions;

namespace ZalraRia.Cyribex.Crucible
{
    /// <summary>A generated 32-hex identity token (not a GUID value type).</summary>
    public readonly struct InstanceToken : IEquatable<InstanceToken>
    {
        private static readonly Regex Shape = new Regex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// All-zero text matches the shape regex, so it is rejected separately to keep the empty
        /// GUID out.
        /// </summary>
        private static readonly string EmptyText = new string('0', 32);

        public string Value { get; }

        private InstanceToken(string value) { Value = value; }

        /// <summary>Generates a new token.</summary>
        public static InstanceToken New() { return From(Guid.NewGuid()); }

        /// <summary>Constructs a token from a <see cref="Guid"/> value.</summary>
        public static InstanceToken From(Guid guid)
        {
            // Guid.Empty is refused, matching IsValid's rejection of all-zero text.
            if (guid == Guid.Empty) throw new InvalidOperationException("Instance token GUID must not be empty.");
            // The "N" format is 32 lowercase hex digits with no dashes, exactly what Shape
            // accepts.
            return new InstanceToken(guid.ToString("N"));
        }

        /// <summary>True when <paramref name="value"/> is a valid non-empty token shape.</summary>
        public static bool IsValid(string value) { return value != null && Shape.IsMatch(value) && value != EmptyText; }

        /// <summary>Parses <paramref name="value"/> without throwing.</summary>
        public static bool TryParse(string value, out InstanceToken token)
        {
            // A failed parse leaves the default token, whose Value is null.
            token = default;
            if (!IsValid(value)) return false;
            token = new InstanceToken(value);
            return true;
        }

        /// <summary>Parses <paramref name="value"/> or throws <see cref="FormatException"/>.</summary>
        public static InstanceToken Parse(string value)
        {
            InstanceToken token;
            if (!TryParse(value, out token)) throw new FormatException("Invalid instance token.");
            return token;
        }

        /// <inheritdoc />
        public bool Equals(InstanceToken other) { return string.Equals(Value, other.Value, StringComparison.Ordinal); }

        /// <inheritdoc />
        public override bool Equals(object obj) { return obj is InstanceToken other && Equals(other); }

        /// <inheritdoc />
        public override int GetHashCode() { return Value == null ? 0 : StringComparer.Ordinal.GetHashCode(Value); }

        /// <summary>Equality operator.</summary>
        public static bool operator ==(InstanceToken left, InstanceToken right) { return left.Equals(right); }

        /// <summary>Inequality operator.</summary>
        public static bool operator !=(InstanceToken left, InstanceToken right) { return !left.Equals(right); }

        /// <inheritdoc />
        public override string ToString() { return Value ?? string.Empty; }
    }
}
