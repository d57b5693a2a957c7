namespace Plugins.CustomTitle;

public static class CustomTitleSettings
{
    /// <summary>
    /// The application setting (true or false) that turns on the lookup of a title's file in the
    /// application's recent-files jump list.
    /// </summary>
    public const string EnableRecentApplication = "CustomTitle.EnableRecentApplication";
}
