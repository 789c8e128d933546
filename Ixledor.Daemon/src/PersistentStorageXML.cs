using Ixledor;
using Ixledor.Library;

/// <summary>
/// The settings file and its backup, in the user (Settings) folder and in the install folder.
/// </summary>
internal static class PersistentStorageXML
{
    public static readonly string UserStoragePath = Directories.Settings(BuildVersion.ProductTag) + "IxledorStorage.xml";
    public static readonly string UserStoragePlaintextPath = Directories.Settings(BuildVersion.ProductTag) + "IxledorStorage.backup.xml";
    public static readonly string InstallStoragePath = Directories.Install(BuildVersion.ProductTag) + "IxledorStorage.xml";
    public static readonly string InstallStoragePlaintextPath = Directories.Install(BuildVersion.ProductTag) + "IxledorStorage.backup.xml";
}
