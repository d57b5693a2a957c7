using System;

namespace Plugins.CustomTitle;

internal static class Resource
{
    /// <summary>
    /// The default rules file: no rules, only comments that explain the tab-separated columns.
    /// </summary>
    public static readonly string DefaultConfig = string.Join(Environment.NewLine,
        "# Custom title rules: one rule a line, its columns separated by tabs. Lines starting with # are skipped.",
        "# Columns: 1 process name, 2 group pattern, 5 name pattern, 7 name replacement, 8 group replacement; 3, 4 and 6 are not read.",
        "# The first rule whose process matches and whose group pattern yields a group names the document.",
        "");
}
