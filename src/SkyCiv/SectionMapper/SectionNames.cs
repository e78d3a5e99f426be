using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace cs_section_mapper
{
    // Normalises section names so that "W8X31", "W 8 x 31" and "W8x31" or "HSS4x4x0.25" and "HSS4x4x1/4" compare equal.
    internal static class SectionNames
    {
        private static readonly Regex NumberPattern = new Regex(@"(\d+[ -]+)?\d+(\.\d+)?(/\d+)?");

        public static string Key(string name)
        {
            string key = (name ?? "").ToLowerInvariant().Replace('×', 'x').Replace('*', 'x');
            key = NumberPattern.Replace(key, m => TryParseNumber(m.Value, out double v) ? v.ToString("0.####", CultureInfo.InvariantCulture) : m.Value);
            return Regex.Replace(key, @"\s+", "");
        }

        // The key without its leading and trailing letters ("hss4x4x0.25" -> "4x4x0.25", "150ub14" stays).
        public static string Bare(string name)
        {
            return Regex.Replace(Key(name), "^[a-z]+|[a-z]+$", "");
        }

        // The numbers of a size name "50 x 30 x 2.6", or null when a part is not a number.
        public static double[] Numbers(string name)
        {
            var numbers = Regex.Split((name ?? "").Trim(), @"\s*[xX×*]\s*")
                .Select(part => TryParseNumber(part, out double v) ? v : double.NaN)
                .ToArray();
            return numbers.Any(double.IsNaN) ? null : numbers;
        }

        // "2.6", "1/4", "1-1/2" or "1 1/2".
        public static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            var m = Regex.Match((text ?? "").Trim(), @"^(?:(\d+)[ -]+)?(\d+(?:\.\d+)?)(?:/(\d+))?$");
            if (!m.Success || (m.Groups[1].Success && !m.Groups[3].Success))
            {
                return false;
            }

            value = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (m.Groups[3].Success)
            {
                value /= double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            }
            if (m.Groups[1].Success)
            {
                value += double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            }
            return value > 0 && !double.IsInfinity(value);
        }
    }
}
