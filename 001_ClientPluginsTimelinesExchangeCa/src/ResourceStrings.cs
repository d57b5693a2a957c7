/// <summary>
/// Hidden lookup (see shared/NOTES.md): the string table is not in this tree, so every id answers a
/// token made of the id, such as "#11754". It serves every part that uses it.
/// </summary>
internal static class ResourceStrings
{
    public static string GetString(int id) => "#" + id;

    public static string Lookup(int id) => "#" + id;
}
