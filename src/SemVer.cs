using System;
using System.Text.RegularExpressions;

namespace RalteVio.Launcher
{
    /// <summary>
    /// Версии вида 1.2.3, 1.3.0-beta.2, 1.3.0+build.5 и их порядок по правилам SemVer 2.0.
    /// </summary>
    public static class SemVer
    {
        private static readonly Regex Pattern = new Regex(
            @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)(?:-((?:0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*)(?:\.(?:0|[1-9][0-9]*|[0-9]*[A-Za-z-][0-9A-Za-z-]*))*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?$",
            RegexOptions.CultureInvariant);

        public static bool IsValid(string text)
        {
            return text != null && Pattern.IsMatch(text);
        }

        /// <summary>
        /// &lt; 0, если a старше b. Сборочная часть (+...) в порядке не участвует.
        /// </summary>
        public static int Compare(string a, string b)
        {
            Match x = Parse(a);
            Match y = Parse(b);
            for (int i = 1; i <= 3; i++)
            {
                int c = CompareNumbers(x.Groups[i].Value, y.Groups[i].Value);
                if (c != 0) return c;
            }
            // A version with a pre-release part comes before the release itself.
            bool xPre = x.Groups[4].Success, yPre = y.Groups[4].Success;
            if (!xPre || !yPre) return xPre == yPre ? 0 : (xPre ? -1 : 1);
            string[] xs = x.Groups[4].Value.Split('.');
            string[] ys = y.Groups[4].Value.Split('.');
            for (int i = 0; i < Math.Min(xs.Length, ys.Length); i++)
            {
                bool xNum = IsNumber(xs[i]), yNum = IsNumber(ys[i]);
                int c;
                // Numeric identifiers compare as numbers and rank below alphanumeric ones, which
                // compare in ASCII order.
                if (xNum && yNum) c = CompareNumbers(xs[i], ys[i]);
                else if (xNum || yNum) c = xNum ? -1 : 1;
                else c = string.CompareOrdinal(xs[i], ys[i]);
                if (c != 0) return c < 0 ? -1 : 1;
            }
            return xs.Length.CompareTo(ys.Length);
        }

        private static Match Parse(string text)
        {
            Match m = text == null ? null : Pattern.Match(text);
            if (m == null || !m.Success) throw new UpdateException("Неверный номер версии: " + (text ?? "(нет)"));
            return m;
        }

        private static bool IsNumber(string s)
        {
            foreach (char c in s) if (c < '0' || c > '9') return false;
            return true;
        }

        /// <summary>Цифры без ведущих нулей любой длины: длиннее — значит больше.</summary>
        private static int CompareNumbers(string a, string b)
        {
            if (a.Length != b.Length) return a.Length < b.Length ? -1 : 1;
            int c = string.CompareOrdinal(a, b);
            return c < 0 ? -1 : (c > 0 ? 1 : 0);
        }
    }
}
