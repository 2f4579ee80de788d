/*
 * Parses and orders versions of the form major.minor.patch with an optional pre-release suffix.
 * Build metadata after '+' is dropped and takes no part in ordering. ManifestTrust uses TryParse
 * to validate manifest versions and CompareTo to decide whether a release is newer and meets its
 * minimum.
 */
namespace SyriLio.UpdateHost;

internal readonly record struct SemanticVersion(int Major, int Minor, int Patch, string? PreRelease)
    : IComparable<SemanticVersion>
{
    public static bool TryParse(string? value, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Splits at the first '+' and then the first '-', so "2.1.0-rc.1+abc" gives core "2.1.0"
        // and pre-release "rc.1"; later hyphens stay inside the pre-release.
        var withoutBuild = value.Trim().Split(new[] { '+' }, 2)[0];
        var preReleaseSeparator = withoutBuild.Split(new[] { '-' }, 2);
        var coreParts = preReleaseSeparator[0].Split('.');
        // Exactly three numeric parts are required. NumberStyles.None rejects signs and spaces but
        // accepts leading zeros, so "01" reads as 1. Values too large for int fail to parse.
        if (coreParts.Length != 3 ||
            !int.TryParse(coreParts[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(coreParts[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(coreParts[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var patch) ||
            major < 0 || minor < 0 || patch < 0)
        {
            return false;
        }

        // An empty suffix such as "1.0.0-" yields null, making it equal to the plain release.
        var preRelease = preReleaseSeparator.Length == 2 && !string.IsNullOrWhiteSpace(preReleaseSeparator[1])
            ? preReleaseSeparator[1]
            : null;
        version = new SemanticVersion(major, minor, patch, preRelease);
        return true;
    }

    public int CompareTo(SemanticVersion other)
    {
        var result = Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }

        result = Minor.CompareTo(other.Minor);
        if (result != 0)
        {
            return result;
        }

        result = Patch.CompareTo(other.Patch);
        if (result != 0)
        {
            return result;
        }

        // Past this point the core numbers are equal, so only the pre-release decides the order.
        if (PreRelease is null && other.PreRelease is null)
        {
            return 0;
        }

        // Release without pre-release is greater than any pre-release.
        if (PreRelease is null)
        {
            return 1;
        }

        if (other.PreRelease is null)
        {
            return -1;
        }

        // Identifiers are compared dot by dot: "rc.2" against "rc.10" ties on "rc", then 2 < 10
        // gives -1.
        var leftParts = PreRelease.Split('.');
        var rightParts = other.PreRelease.Split('.');
        for (var index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            // When all shared identifiers are equal, the shorter list sorts lower, so "alpha" <
            // "alpha.1".
            if (index >= leftParts.Length)
            {
                return -1;
            }

            if (index >= rightParts.Length)
            {
                return 1;
            }

            var leftIsNumber = int.TryParse(leftParts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var leftNumber);
            var rightIsNumber = int.TryParse(rightParts[index], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var rightNumber);
            int compared;
            if (leftIsNumber && rightIsNumber)
            {
                compared = leftNumber.CompareTo(rightNumber);
            }
            else if (leftIsNumber != rightIsNumber)
            {
                // A numeric identifier sorts below an alphanumeric one.
                compared = leftIsNumber ? -1 : 1;
            }
            else
            {
                // Two alphanumeric identifiers compare by ordinal character codes, so "RC" sorts
                // below "rc".
                compared = string.Compare(leftParts[index], rightParts[index], StringComparison.Ordinal);
            }

            if (compared != 0)
            {
                return compared;
            }
        }

        return 0;
    }
}
