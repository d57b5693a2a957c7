/// <summary>
/// Mutable value type holding two public integer coordinates; assignment copies both fields.
/// </summary>
internal struct Point
{
    public int X;
    public int Y;
}
