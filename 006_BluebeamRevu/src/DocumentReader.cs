/*
 * Parses a binary list of document records. ReadAll skips a fixed header, reads a record count,
 * and then, for each record, skips a per-record prefix and passes the reader to
 * ReadBbxDocRecordFields, which reads the fields in a fixed order into a DocumentEntry.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader {
   public static DocumentEntry[] ReadAll(this BinaryReader binaryReader) {
      binaryReader.ReadUInt32();
      binaryReader.ReadInt64();
      var recordsCount = binaryReader.ReadUInt32();

      return Enumerable.Range(1, (int)recordsCount)
         .Select(_ => {
            binaryReader.ReadInt64();
            binaryReader.ReadBoolean();
            return binaryReader.ReadBbxDocRecordFields();
         })
         .ToArray();
   }

   private static DocumentEntry ReadBbxDocRecordFields(this BinaryReader binaryReader) {
      var directory = binaryReader.ReadString();
      var name = binaryReader.ReadString();
      // The ticks come straight from the stream, so a value outside DateTime's range throws here
      // and the whole read fails.
      var time = new DateTime(binaryReader.ReadInt64());
      var num = binaryReader.ReadInt32();
      var fileInformation = binaryReader.ReadString();
      var xmpdata = binaryReader.ReadString().Trim();

      return new DocumentEntry(directory, name, time, num, fileInformation, xmpdata);
   }
}
