// Stand-in for the Semver library's SemVersion (written for this project): parsing of MAJOR[.MINOR[.PATCH]][-PRERELEASE][+BUILD] and Semantic Versioning 2.0.0 precedence.
using System;

namespace Semver
{
    /// <summary>
    /// Only Major is public in this stub; minor, patch, prerelease and build are private fields,
    /// unlike Semver, where Minor, Patch, Prerelease and Build are public properties. The stub also
    /// does not override ToString, Equals or ==. So ToString gives the type name and == compares
    /// references, while Semver's ToString gives the version text and its == compares by value.
    /// </summary>
    public sealed class SemVersion
    {
        readonly int minor, patch;
        readonly string prerelease, build;

        public SemVersion(int major, int minor, int patch, string prerelease, string build)
        {
            Major = major; this.minor = minor; this.patch = patch;
            this.prerelease = prerelease ?? ""; this.build = build ?? "";
        }

        public int Major { get; }

        /// <summary>Strict: exactly MAJOR.MINOR.PATCH without leading zeros (numeric pre-release
        /// identifiers too). Not strict: MINOR and PATCH may be left out (they are 0) and leading
        /// zeros are allowed, as in "01.16.04". Throws ArgumentException on an invalid version.</summary>
        public static SemVersion Parse(string version, bool strict = false)
        {
            if (version == null) throw new ArgumentNullException(nameof(version));
            string rest = version, pre = "", build = "";
            int plus = rest.IndexOf('+');
            if (plus >= 0) { build = rest.Substring(plus + 1); rest = rest.Substring(0, plus); CheckIdentifiers(build, false, version); }
            int dash = rest.IndexOf('-');
            if (dash >= 0) { pre = rest.Substring(dash + 1); rest = rest.Substring(0, dash); CheckIdentifiers(pre, strict, version); }
            var parts = rest.Split('.');
            if (parts.Length > 3 || (strict && parts.Length != 3)) throw Invalid(version);
            var numbers = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i];
                if (p.Length == 0 || !AllDigits(p) || (strict && p.Length > 1 && p[0] == '0')) throw Invalid(version);
                if (!int.TryParse(p, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i])) throw Invalid(version);
            }
            return new SemVersion(numbers[0], numbers[1], numbers[2], pre, build);
        }

        static void CheckIdentifiers(string ids, bool noLeadingZeros, string version)
        {
            foreach (var id in ids.Split('.'))
            {
                if (id.Length == 0) throw Invalid(version);
                foreach (var c in id)
                    if (!(c >= '0' && c <= '9' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c == '-')) throw Invalid(version);
                if (noLeadingZeros && id.Length > 1 && id[0] == '0' && AllDigits(id)) throw Invalid(version);
            }
        }

        static bool AllDigits(string s)
        {
            foreach (var c in s) if (c < '0' || c > '9') return false;
            return s.Length > 0;
        }

        static ArgumentException Invalid(string version) { return new ArgumentException("Invalid version '" + version + "'.", nameof(version)); }

        /// <summary>Precedence: major, minor, patch, then a pre-release sorts before the release;
        /// build metadata is ignored. A null version sorts first.</summary>
        public static int Compare(SemVersion versionA, SemVersion versionB)
        {
            if (ReferenceEquals(versionA, versionB)) return 0;
            if (ReferenceEquals(versionA, null)) return -1;
            if (ReferenceEquals(versionB, null)) return 1;
            int c = versionA.Major.CompareTo(versionB.Major);
            if (c == 0) c = versionA.minor.CompareTo(versionB.minor);
            if (c == 0) c = versionA.patch.CompareTo(versionB.patch);
            return c != 0 ? Math.Sign(c) : ComparePrerelease(versionA.prerelease, versionB.prerelease);
        }

        static int ComparePrerelease(string a, string b)
        {
            if (a == b) return 0;
            if (a.Length == 0) return 1;
            if (b.Length == 0) return -1;
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            {
                bool xn = AllDigits(x[i]), yn = AllDigits(y[i]);
                int c;
                if (xn && yn)
                {
                    string xs = x[i].TrimStart('0'), ys = y[i].TrimStart('0');
                    c = xs.Length != ys.Length ? xs.Length.CompareTo(ys.Length) : string.CompareOrdinal(xs, ys);
                }
                else if (xn != yn) c = xn ? -1 : 1;
                else c = string.CompareOrdinal(x[i], y[i]);
                if (c != 0) return Math.Sign(c);
            }
            return x.Length.CompareTo(y.Length);
        }

        public static bool operator <(SemVersion left, SemVersion right) { return Compare(left, right) < 0; }
        public static bool operator >(SemVersion left, SemVersion right) { return Compare(left, right) > 0; }
        public static bool operator <=(SemVersion left, SemVersion right) { return Compare(left, right) <= 0; }
        public static bool operator >=(SemVersion left, SemVersion right) { return Compare(left, right) >= 0; }
    }
}
