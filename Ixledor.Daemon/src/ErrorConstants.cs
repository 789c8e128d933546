/// <summary>
/// Holds a message prefix for a failed hosted network status query; the detail follows it.
/// </summary>
internal static class ErrorConstants
{
    public const string ERR_HOSTEDNETWORKQUERYSTATUS = "Querying the hosted network status failed with ";
}
