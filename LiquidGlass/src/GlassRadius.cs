/*
 * Describes a corner radius that is either a fixed nonnegative length or one of two fully rounded
 * keywords, and creates it from numbers, from text or through a TypeConverter. Every path into the
 * Fixed kind goes through the same finite, nonnegative check: FromValue, the implicit double
 * conversion, TryParse and the converter. Parsing and formatting both use the invariant culture,
 * so ToString output parses back to an equal value. GlassShape reads Kind through IsFullyRounded
 * and reads Value to build its corner parameters.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace LiquidGlass
{
    [TypeConverter(typeof(GlassRadiusConverter))]
    public readonly struct GlassRadius : IEquatable<GlassRadius>
    {
        /// <summary>
        /// Keyword radii carry a Value of 0, so only Kind tells them apart from a fixed radius of
        /// zero.
        /// </summary>
        public static GlassRadius Capsule { get; } = new GlassRadius(GlassRadiusKind.Capsule, 0);

        public static GlassRadius Circle { get; } = new GlassRadius(GlassRadiusKind.Circle, 0);

        /// <summary>
        /// Private, so every public path to a Fixed radius goes through validation.
        /// default(GlassRadius) is still reachable and equals FromValue(0), because Fixed is the
        /// first enum member.
        /// </summary>
        private GlassRadius(GlassRadiusKind kind, double value)
        {
            Kind = kind;
            Value = value;
        }

        public GlassRadiusKind Kind { get; }

        public double Value { get; }

        /// <summary>
        /// True for both Capsule and Circle, and GlassShape.Parameters treats the two alike, giving
        /// each the largest corner that fits.
        /// </summary>
        public bool IsFullyRounded => Kind != GlassRadiusKind.Fixed;

        public static GlassRadius FromValue(double radius)
        {
            if (double.IsNaN(radius) || double.IsInfinity(radius) || radius < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(radius), radius,
                    "A glass radius must be a finite nonnegative number, 'capsule' or 'circle'.");
            }

            return new GlassRadius(GlassRadiusKind.Fixed, radius);
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a negative, NaN or infinite double, so a plain
        /// assignment can fail at run time.
        /// </summary>
        public static implicit operator GlassRadius(double radius) => FromValue(radius);

        public static GlassRadius Parse(string text)
        {
            if (TryParse(text, out GlassRadius radius))
            {
                return radius;
            }

            throw new FormatException($"'{text}' is not a glass radius. Use a nonnegative number, 'capsule' or 'circle'.");
        }

        public static bool TryParse(string text, out GlassRadius radius)
        {
            // Every false return leaves the out value as default, a fixed radius of zero.
            radius = default;
            if (text is null)
            {
                return false;
            }

            // Keywords match after trimming and ignoring case, so " Capsule " yields Capsule.
            string value = text.Trim();
            if (string.Equals(value, "capsule", StringComparison.OrdinalIgnoreCase))
            {
                radius = Capsule;
                return true;
            }

            if (string.Equals(value, "circle", StringComparison.OrdinalIgnoreCase))
            {
                radius = Circle;
                return true;
            }

            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separator, and the invariant culture fixes '.' as the decimal point. The checks that
            // follow reject "NaN", "Infinity" and negatives, which double parsing alone would
            // accept, so "-2" returns false while "1e1" gives a fixed 10.
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
                !double.IsNaN(number) && !double.IsInfinity(number) && number >= 0)
            {
                radius = new GlassRadius(GlassRadiusKind.Fixed, number);
                return true;
            }

            return false;
        }

        public bool Equals(GlassRadius other) => Kind == other.Kind && Value.Equals(other.Value);

        public override bool Equals(object obj) => obj is GlassRadius other && Equals(other);

        /// <summary>
        /// Kind is folded in so that a fixed 0 and the two keywords, which all share Value 0, hash
        /// apart.
        /// </summary>
        public override int GetHashCode() => unchecked((int)Kind * 397 ^ Value.GetHashCode());

        public static bool operator ==(GlassRadius left, GlassRadius right) => left.Equals(right);

        public static bool operator !=(GlassRadius left, GlassRadius right) => !left.Equals(right);

        /// <summary>
        /// "R" writes a round-trippable form, so Parse(ToString()) gives back an equal radius.
        /// </summary>
        public override string ToString() => Kind switch
        {
            GlassRadiusKind.Capsule => "capsule",
            GlassRadiusKind.Circle => "circle",
            _ => Value.ToString("R", CultureInfo.InvariantCulture),
        };
    }

    public sealed class GlassRadiusConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || sourceType == typeof(double) || sourceType == typeof(int) || base.CanConvertFrom(context, sourceType);

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) =>
            destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

        /// <summary>
        /// Strings go through the invariant-culture Parse whatever culture is passed, and int is
        /// widened to double. Bad input throws FormatException or ArgumentOutOfRangeException
        /// rather than returning null.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) =>
            value switch
            {
                string text => GlassRadius.Parse(text),
                double number => GlassRadius.FromValue(number),
                int number => GlassRadius.FromValue(number),
                _ => base.ConvertFrom(context, culture, value),
            };

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) =>
            value is GlassRadius radius && destinationType == typeof(string) ? radius.ToString() : base.ConvertTo(context, culture, value, destinationType);
    }

    public enum GlassRadiusKind
    {
        Fixed,
        Capsule,
        Circle,
    }
}
