/// <summary>
/// The code and text of the last error any step of the service reported.
/// </summary>
internal static class LastError
{
    private static uint errorCode;
    private static string errorText = string.Empty;

    public static void SetErrorCode(uint code)
    {
        errorCode = code;
    }

    public static void SetErrorText(string text)
    {
        errorText = text;
    }

    public static uint GetErrorCode()
    {
        return errorCode;
    }

    public static string GetErrorText()
    {
        return errorText;
    }
}
