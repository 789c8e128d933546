/// <summary>
/// ServerConfig: starts the service state and publishes the service object (placeholder; being written).
/// </summary>
internal static class l
{
    public static void ff()
    {
    }
}
