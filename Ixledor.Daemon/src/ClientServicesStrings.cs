/// <summary>
/// Holds the error text for when the user settings cannot be saved.
/// </summary>
internal static class ClientServicesStrings
{
    public const string ERR_SAVING_USER_SETTINGS = "Could not save the user settings";
}
