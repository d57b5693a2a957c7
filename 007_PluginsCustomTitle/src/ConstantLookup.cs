/// <summary>
/// Hidden lookup (see shared/NOTES.md): its numbers are not in this tree, so every id answers 0.
/// </summary>
internal static class ConstantLookup
{
    public static int fy(int id) => 0;
}
