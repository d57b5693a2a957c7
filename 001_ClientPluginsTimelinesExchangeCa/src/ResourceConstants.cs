/// <summary>
/// Hidden lookup (see shared/NOTES.md): its numbers are not in this tree, so every index answers 0.
/// </summary>
internal static class ResourceConstants
{
    public static int GetInt(int index) => 0;

    public static double GetDouble(int index) => 0;
}
