/*
 * Resolves the document shown in a matching application window. CheckForProcess filters by process
 * name, and GetDocumentInfo pulls a file name from the window title. It then refreshes a
 * per-major-version cache of entries parsed from a records file under roaming application data and
 * looks the name up there. A cache is rebuilt only when the file's last write time changes, and it
 * keeps the newest entry for each extensionless name. Failures are logged and yield null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.BluebeamRevu;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.OneDocumentForAllWindows)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
   /// <summary>
   /// The records file's write time at the last build for each major version, compared in
   /// EnsureCacheIsUpToDate to decide whether to reread.
   /// </summary>
   private readonly Dictionary<int, DateTime> cacheTimestamps = new();
   /// <summary>
   /// Per major version, entries keyed by file name without extension; an empty dictionary marks a
   /// version whose file was missing.
   /// </summary>
   private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentEntry>> cacheByRevision = new();

   #region DocumentRetreiverBase Members

   protected override bool CheckForProcess(ApplicationInfo application) {
      var processName = application.ProcessName;

      if (processName == null)
         return false;

      return processName.IsAnyOfIgnoringCase(new[] { StringResources.GetString(12728), StringResources.GetString(12727) });
   }

   protected override DocumentInfo GetDocumentInfo(ApplicationInfo application) {
      // The major version selects which records file is read, so without it no lookup is possible.
      if (application.ProductMajorPart == null)
         return null;

      try {
         var fileNameWithoutExtension = GetFileNameWithoutExtension(application.WindowTitle);

         if (fileNameWithoutExtension == null)
            return null;

         EnsureCacheIsUpToDate((int)application.ProductMajorPart);

         var docs = cacheByRevision.GetValueOrDefault((int)application.ProductMajorPart);
         // A trailing asterisk in the title name is stripped, so "plan*" and "plan" find the same
         // entry.
         var bbxDocRecord = docs?.GetValueOrDefault(fileNameWithoutExtension.TrimEnd('*'));

         if (bbxDocRecord == null) {
            ApplicationLog.WriteInfo(StringResources.GetString(12620) + fileNameWithoutExtension + StringResources.GetString(12651), Array.Empty<object>());
            return null;
         }

         return BuildDocumentInfo(bbxDocRecord);
      } catch (Exception e) {
         ApplicationLog.WriteError(e);
         return null;
      }
   }

   #endregion

   private string GetFileNameWithoutExtension(string windowTitle) {
      if (string.IsNullOrEmpty(windowTitle))
         return null;

      var match = GetFirstGroup(StringResources.GetString(12657));

      if (match == null)
         match = GetFirstGroup(StringResources.GetString(12570));

      return match;

      string GetFirstGroup(string pattern) {
         Match regexMatch;
         try {
            regexMatch = Regex.Match(windowTitle, pattern);
         } catch (Exception e) {
            ApplicationLog.WriteError(e);
            return null;
         }

         if (!regexMatch.Success && regexMatch.Groups.Count < 2)
            return null;

         // Group 0 is the whole match, so it is skipped and the first captured group is returned
         // trimmed.
         return regexMatch.Groups
            .Cast<Group>()
            .Skip(1)
            .Select(group => group.ToString().Trim())
            .FirstOrDefault();
      }
   }

   private void EnsureCacheIsUpToDate(int majorVersion) {
      var cacheFile = new FileInfo(GetBbxDocRecordsFile(majorVersion));
      if (!cacheFile.Exists) {
         // The empty placeholder makes the missing-file error log once per version; once the file
         // appears, the default stored timestamp differs from its write time and a rebuild
         // follows.
         if (!cacheByRevision.ContainsKey(majorVersion)) {
            ApplicationLog.WriteError(StringResources.GetString(12579) + cacheFile.FullName + StringResources.GetString(12481), Array.Empty<object>());
            cacheByRevision.Add(majorVersion, ReadOnlyDictionary<string, DocumentEntry>.Empty);
         }

         return;
      }

      if (cacheByRevision.GetValueOrDefault(majorVersion) is not null &&
          cacheFile.LastWriteTimeUtc == cacheTimestamps.GetValueOrDefault(majorVersion)) {
         return;
      }

      // Entries sharing an extensionless name collapse to the latest LastWriteUtc; for example,
      // plan.pdf at 09:00 and plan.dwg at 10:00 both key as "plan", and the 10:00 entry is kept.
      cacheByRevision[majorVersion] =
         ReadRecentFieldsFormat(cacheFile)
         .Select(bbx => new KeyValuePair<string, DocumentEntry>(Path.GetFileNameWithoutExtension(bbx.FileName), bbx))
         .GroupBy(a => a.Key)
         .Select(g => g.OrderByDescending(x => x.Value.LastWriteUtc).First())
         .ToDictionary(a => a.Key, a => a.Value);

      // This is set even when the read failed and returned an empty list, so the file is not
      // reread until its write time changes.
      cacheTimestamps[majorVersion] = cacheFile.LastWriteTimeUtc;
   }

   private DocumentEntry[] ReadRecentFieldsFormat(FileInfo fileInfo) {
      try {
         using var fileStream = fileInfo.OpenRead();
         using var binaryReader = new BinaryReader(fileStream, Encoding.UTF8);

         return binaryReader.ReadAll();
      } catch (Exception ex) {
         ApplicationLog.WriteError(StringResources.GetString(12499) + fileInfo.FullName + StringResources.GetString(12424), ex);
         return Array.Empty<DocumentEntry>();
      }
   }

   private DocumentInfo BuildDocumentInfo(DocumentEntry bbxDocRecord) {
      // The group name is the bare file name, and the document name is the full path joined from
      // the stored directory.
      return new DocumentInfo {
         DocumentGroupName = bbxDocRecord.FileName,
         DocumentName = Path.Combine(bbxDocRecord.Directory, bbxDocRecord.FileName),
         DocumentType = StringResources.GetString(12421)
      };
   }

   private string GetBbxDocRecordsFile(int majorVersion) {
      var appDataRoaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
      // The folder name is a resource string with the major version appended.
      var bluebeamRevuPath = Path.Combine(appDataRoaming, $"{StringResources.GetString(12437)}{majorVersion}");
      return Path.Combine(bluebeamRevuPath, StringResources.GetString(12477));
   }
}
