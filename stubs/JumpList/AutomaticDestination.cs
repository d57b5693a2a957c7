// Replacement of the jump-list reading library (not served here): reads the entries of an
// automatic-destinations jump list. The file is a compound file, read by OpenMcdf; its DestList
// stream holds a 32-byte header and then one entry a file, each with its last access time and path.
using System.IO;
using System.Text;
using OpenMcdf;

namespace JumpList.Automatic
{
    public class DestListEntry
    {
        public string Path { get; init; }
        public DateTime LastModified { get; init; }
    }

    public class AutomaticDestination
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 0x60;

        public AutomaticDestination(string sourceFile)
        {
            using var root = RootStorage.OpenRead(sourceFile);
            using var reader = new BinaryReader(root.OpenStream("DestList"), Encoding.Unicode);
            var version = reader.ReadInt32();
            var count = reader.ReadInt32();
            reader.ReadBytes(HeaderSize - 8);
            // Version 1 entries have their path length at 0x6C; later versions at 0x80, and four more bytes after the path.
            var pathLengthOffset = version >= 3 ? 0x80 : 0x6C;
            for (var i = 0; i < count; i++)
            {
                var fixedPart = reader.ReadBytes(pathLengthOffset);
                var pathLength = reader.ReadUInt16();
                DestListEntries.Add(new DestListEntry
                {
                    LastModified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(fixedPart, LastModifiedOffset)),
                    Path = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2))
                });
                if (version >= 3)
                    reader.ReadBytes(4);
            }
        }

        public List<DestListEntry> DestListEntries { get; } = [];
    }
}
