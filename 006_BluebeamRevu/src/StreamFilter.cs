using System.IO;

/// <summary>
/// Hidden lookup (see shared/NOTES.md): the filter that the embedded string table passes through is
/// not in this tree, so the stream is handed on as it comes.
/// </summary>
internal static class StreamFilter
{
   public static Stream fy(Stream stream) => stream;
}
