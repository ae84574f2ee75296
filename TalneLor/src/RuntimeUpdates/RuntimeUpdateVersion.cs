namespace TalneLor.RuntimeUpdates;

public static class RuntimeUpdateVersion
{
    /// <summary>
    /// Compares numerically when both sides parse, else by case-insensitive ordinal text, so "1.10"
    /// sorts after "1.9" only when both parse.
    /// </summary>
    public static int Compare(string left, string right)
    {
        if (TryParse(left, out var leftVersion) && TryParse(right, out var rightVersion))
        {
            return leftVersion.CompareTo(rightVersion);
        }

        return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryParse(string version, out Version parsed)
    {
        // Drops any prerelease or metadata suffix, pads to three parts and adds the build number,
        // e.g. "2.1-beta+7" becomes 2.1.0.7.
        var normalized = version.Split('-', '+')[0].Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (normalized.Count < 3)
        {
            normalized.Add("0");
        }

        var buildMetadata = version.Contains('+', StringComparison.Ordinal)
            ? version[(version.IndexOf('+') + 1)..].Split('-', '.')[0]
            : "0";
        // The build number takes the fourth part only when the version has none of its own.
        if (normalized.Count < 4)
        {
            normalized.Add(int.TryParse(buildMetadata, out var build) ? build.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0");
        }

        return Version.TryParse(string.Join('.', normalized), out parsed!);
    }
}
