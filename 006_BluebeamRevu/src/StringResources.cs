/*
 * Serves strings by numeric id from a table built once on first use from an embedded resource. The
 * resource name comes from DecodeString, the stream is passed through StreamFilter.fy, and each
 * length-prefixed string is stored under a key derived from its starting byte offset.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringResources
{
   public static string GetString(int id) {
      return ResourceTable.Instance.Lookup(id);
   }

   public static string DecodeString(int key) {
      var chars = "ÃöËï".ToCharArray();
      var index = chars.Length;
      while (--index >= 0) {
         chars[index] = (char)(chars[index] ^ 154 ^ key);
      }
      return new string(chars);
   }

   private sealed class ResourceTable
   {
      private static readonly StringGetter resourceNameGetter;
      public static readonly ResourceTable Instance;
      private Dictionary<int, string> strings;

      static ResourceTable() {
         resourceNameGetter = new StringGetter(DecodeString);
         Instance = new ResourceTable();
      }

      private ResourceTable() {
         var stream = StreamFilter.fy(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceNameGetter(0)));
         var length = stream.Length;
         var reader = new BinaryReader(stream);
         strings = new Dictionary<int, string>();
         while (stream.Position < length) {
            // The key is (offset + 49) XOR 12749, so the first string, at offset 0, is stored
            // under 49 ^ 12749 = 12796.
            strings.Add(((int)stream.Position + 49) ^ 12749, reader.ReadString());
         }
      }

      public string Lookup(int id) {
         // An id missing from the table throws KeyNotFoundException.
         return strings[id];
      }
   }

   private delegate string StringGetter(int key);
}
