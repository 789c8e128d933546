/// <summary>
/// The code's hidden strings: each id stands for an opaque token of its own, never for the hidden
/// text.
/// </summary>
internal static class StringLookup
{
    public static string tg(int id)
    {
        return "tg" + id;
    }
}
