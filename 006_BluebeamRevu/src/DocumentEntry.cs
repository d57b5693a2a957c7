/*
 * Immutable holder for one record read from the binary document list: six constructor arguments
 * are stored in readonly fields and exposed unchanged through read-only properties.
 */
using System;

internal class DocumentEntry {
   private readonly string lastSeenDirectory;

   private readonly string bbxField3Filename;

   private readonly DateTime lastAccessTime;

   private readonly int userAccessCount;

   private readonly string bbxField8XMPInfo;

   private readonly string bbxField14HistoryInfo;

   public DocumentEntry(string lastSeenDirectory, string bbxField3Filename, DateTime lastAccessTime, int userAccessCount, string bbxField8XMPInfo, string bbxField14HistoryInfo) {
      this.lastSeenDirectory = lastSeenDirectory;
      this.bbxField3Filename = bbxField3Filename;
      this.lastAccessTime = lastAccessTime;
      this.userAccessCount = userAccessCount;
      this.bbxField8XMPInfo = bbxField8XMPInfo;
      this.bbxField14HistoryInfo = bbxField14HistoryInfo;
   }

   public string Directory => lastSeenDirectory;
   public string FileName => bbxField3Filename;
   /// <summary>
   /// Returns the third constructor argument unchanged; the reader builds it from raw ticks, so its
   /// Kind is Unspecified rather than Utc.
   /// </summary>
   public DateTime LastWriteUtc => lastAccessTime;
   public int Revision => userAccessCount;
   public string Author => bbxField8XMPInfo;
   public string Title => bbxField14HistoryInfo;
}
