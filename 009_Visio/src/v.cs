using System.IO;

/// <summary>
/// Hidden lookup (see shared/NOTES.md): the wrapping that the embedded number tables pass through is
/// not in this tree, so the stream is handed on as it comes.
/// </summary>
internal static class v
{
    public static Stream ep(Stream stream) => stream;
}
