/*
 * Keeps the custom-title rules file and recent-application tracking in step with app settings. The
 * constructor applies the current settings snapshot, moves any rules file found in the user data
 * folder to the local rules path, writes the default config there if no file exists afterwards,
 * and only then subscribes to later settings changes. Dispose ends that subscription and disposes
 * the title retriever.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver customTitleRetreiver;
    private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
    private readonly IDisposable usageSubscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        this.customTitleRetreiver = customTitleRetreiver;

        // Read once at startup so the jump-list retriever is already enabled or disabled before
        // the subscription below reports any change.
        var settingsSnapshot = appSettings.GetSnapshot(null, false);
        OnSettingsChanged(settingsSnapshot);

        var userDataFolder = Path.Combine(settingsSnapshot.DataDir(), AppConstants.UserDataFolder);
        // The source is the file with the same name in the user data folder. Migration runs first,
        // so InitDefaultFile writes the default only when neither location supplied a file.
        UpgradeConfigFile(Path.Combine(userDataFolder, Path.GetFileName(this.customTitleRetreiver.GetLocalRulesFilePath())),
            this.customTitleRetreiver.GetLocalRulesFilePath());

        InitDefaultFile(this.customTitleRetreiver.GetLocalRulesFilePath());

        usageSubscription = ((IObservable<IGlobalAppSettingsSnapshot>)appSettings).SafeSubscribe(OnSettingsChanged);
    }

    private void OnSettingsChanged(IGlobalAppSettingsSnapshot settingsSnapshot)
    {
        var recentApps = settingsSnapshot.Get<bool?>(CustomTitleSettings.EnableRecentApplication);
        // A missing (null) setting counts as disabled.
        jumpListRecentFileRetriever.SetIsEnabled(recentApps.GetValueOrDefault());
    }

    private void UpgradeConfigFile(string sourceFile, string localRuleFile)
    {
        try
        {
            if (!File.Exists(sourceFile)) return;

            // A source file that matches the default config holds no user edits, so it is deleted
            // rather than moved.
            if (File.ReadAllText(sourceFile) == Resource.DefaultConfig)
            {
                File.Delete(sourceFile);
                return;
            }

            if (File.Exists(localRuleFile))
            {
                // A customised local file wins and the source is left in place. A local file still
                // at defaults is deleted so the source can be moved over it.
                if (File.ReadAllText(localRuleFile) != Resource.DefaultConfig) return;
                File.Delete(localRuleFile);
            }
            else
            {
                CreateFileFolderIfNecessary(localRuleFile);
            }

            File.Move(sourceFile, localRuleFile);
        }
        catch (Exception e)
        {
            // File errors are logged, not thrown, so plugin construction carries on.
            ApplicationLog.WriteError(e);
        }
    }

    private void InitDefaultFile(string destinationFile)
    {
        try
        {
            if (File.Exists(destinationFile)) return;

            CreateFileFolderIfNecessary(destinationFile);
            File.WriteAllText(destinationFile, Resource.DefaultConfig);
            ApplicationLog.WriteInfo("Created default file '{0}'", destinationFile);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void CreateFileFolderIfNecessary(string path)
    {
        var folderPath = Path.GetDirectoryName(path);
        // A null folder, as for a root path, means there is nothing to create.
        if (folderPath != null && !Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
    }

    public void Dispose()
    {
        // Only the subscription and the title retriever are released here, not the jump-list
        // retriever.
        usageSubscription.Dispose();
        customTitleRetreiver.Dispose();
    }
}
