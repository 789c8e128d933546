using System.Collections.Generic;

/// <summary>
/// Lazily built tables shared by the remoting channel.
/// </summary>
internal static class LookupCache
{
    public static Dictionary<string, int> NameToIndex;
}
