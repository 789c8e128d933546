using System;
using System.IO;
using System.Xml.Serialization;
using log4net;
using Ixledor;
using Ixledor.Daemon;
using Ixledor.Daemon.SaveFile;
using Ixledor.Library;
using Ixledor.Library.Threading;

/// <summary>
/// This class handles the loading and saving of the software settings.
/// </summary>
internal sealed class SettingsPersistence
{
    protected readonly static ILog Logger = LogManager.GetLogger(typeof(SettingsPersistence));

    /// <summary>
    /// This lock is used to ensure thread safety.
    /// </summary>
    static  object thisLock = new object();

    /// <summary>
    /// This will load the software settings from the user and install storage files.
    /// </summary>
    public static void LoadSettings()
    {
        // Both load and save take this lock, so settings are never applied while they are being
        // written out.
        using (SmartLock x = new SmartLock("locker.load", thisLock))
        {
            Logger.Info("Loading settings.");

            bool hasAlreadyLoaded = false;

            // The user file takes precedence over the install file; the install file is read only
            // when no user file exists.
            if (File.Exists(PersistentStorageXML.UserStoragePath))
            {
                try
                {
                    PlaintextLoad(PersistentStorageXML.UserStoragePath);
                    hasAlreadyLoaded = true;
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to load the settings file.", e);
                }
            }
            else if (File.Exists(PersistentStorageXML.InstallStoragePath))
            {
                try
                {
                    PlaintextLoad(PersistentStorageXML.InstallStoragePath);
                    hasAlreadyLoaded = true;
                }
                catch (Exception e)
                {
                    Logger.Error("Failed to load the settings file.", e);
                }
            }
            else
            {
                Logger.Debug("No IxledorStorage.xml in USER or INSTALL directories");
            }

            // The backup copies are tried only when the main files were missing or failed to load.
            if (!hasAlreadyLoaded)
            {
                if (File.Exists(PersistentStorageXML.UserStoragePlaintextPath))
                {
                    try
                    {
                        PlaintextLoad(PersistentStorageXML.UserStoragePlaintextPath);
                        hasAlreadyLoaded = true;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to load the backup settings file.", e);
                    }
                }
                else if (File.Exists(PersistentStorageXML.InstallStoragePlaintextPath))
                {
                    try
                    {
                        PlaintextLoad(PersistentStorageXML.InstallStoragePlaintextPath);
                        hasAlreadyLoaded = true;
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to load the backup settings file.", e);
                    }
                }
                else
                {
                    Logger.Debug("No IxledorStorage.backup.xml in USER or INSTALL directories");
                }
            }

            // With no readable file, a new default settings object is applied so every subsystem
            // still gets a value.
            if (!hasAlreadyLoaded)
            {
                /// If there was no save file found, this is to make the default file, which is default.
                Logger.Debug("No IxledorStorage.xml in USERPROFILE directory: making blank settings");
                /// This is the data that will go into the file.
                IxledorSaveFileXml settings = new IxledorSaveFileXml();
                Assign(settings);
            }

            Logger.Info("exiting Locker.Load()");
        }
    }

    /// <summary>
    /// Tries the current format first, and on an InvalidOperationException falls back to the older
    /// DataStorage layout; either way the result is saved back in the current format.
    /// </summary>
    private static void PlaintextLoad(String path)
    {
        try
        {
            Load_Plaintext(path);
        }
        catch (System.InvalidOperationException ioex)
        {
            Logger.Debug("This was not a plaintext file.", ioex);
            DataStorageLoad(path);
        }
        // Saving here rewrites the user file and its backup, so a file loaded in the older format
        // is read in that format only once.
        SaveSettings();
    }

    private static void Load_Plaintext(String path)
    {
        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(IxledorSaveFileXml));

        IxledorSaveFileXml value;
        // load the file.  it loads it with schema stored in the file.
        using (TextReader reader = new StreamReader(path))
        {
            Logger.Debug("attempting to load plaintext");
            value = (IxledorSaveFileXml)serializer.Deserialize(reader);
        }

        // pass it off to the assignment
        Assign(value);
    }

    /// <summary>
    /// Pushes each section of the save file into the service that owns it; settings.advanced must
    /// not be null.
    /// </summary>
    private static void Assign(IxledorSaveFileXml settings)
    {
        // Hotspot Settings
        IxledorNOWService.GetState().data = settings.settings;
        
        // Advanced Settings
        PowerStateManager.CurrentState = settings.advanced.powerManagement;
        AdapterPowerController.DefaultPowerState = settings.advanced.adapterPowerManagement;
        // NxDomain
        DnsHijackMonitor.SetNxDomainState(settings.advanced.nxDomain);
        DnsHijackMonitor.SetResolvedIp(settings.advanced.nxDomainIP);
        // UPnP
        Ixledor.NAT.UPnPControl.SetUPnPServer(settings.advanced.useUPnPServer );
        Ixledor.NAT.UPnPControl.SetUPnPForwarding(settings.advanced.useUPnPForwarding );
        // Client List
        ClientServices.SetClientList( settings.clientInformation );
        // Client Policy
        PausePolicyManager.GetInstance().SetPausePolicy(settings.advanced.usePausePolicy);
        // IP Addresses
        IpAddressPicker.Load(settings.ipInformation);
        // Client Default Access Rights
        IxledorNOWService.DefaultClientAccessRights = settings.advanced.defaultAccessRights;
        // Startup Resume
        IxledorNOWService.StartupResume = settings.advanced.startupResume;
        // Stealth Mode
        Ixledor.NAT.StealthMode.SetStealthSettings(settings.advanced.stealthSettings);
        // RouteTable Mode
        Ixledor.NAT.NatControl.SetRoutingMode(settings.advanced.routingMode);
    }


    private static void DataStorageLoad(String path)
    {
        System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(DataStorage));

        DataStorage value;
        // load the file.  it loads it with schema stored in the file.
        using (TextReader reader = new StreamReader(path))
        {
            Logger.Debug("attempting to load plaintext");
            value = (DataStorage)serializer.Deserialize(reader);
        }

        // pass it off to the assignment
        Assign(value);
    }


    /// <summary>
    /// Brings an older-format file into the current layout: values the old format stored are
    /// copied, and everything else comes from a new default save file.
    /// </summary>
    private static void Assign(DataStorage value)
    {
        HotspotSettings data = IxledorNOWService.GetSettings();

        // If it is null, make a new one,
        if (data == null)
        {
            data = new HotspotSettings();
            // Set the service to hold the value.
            IxledorNOWService.GetState().data = data;
        }
        data.currentAPGuid = value.currentAPGuid;
        data.currentAPMode = value.currentAPMode;

        // No old format stored these settings, so just initialize defaults
        IxledorSaveFileXml content = new IxledorSaveFileXml();
        data.internet = content.settings.internet;
        data.internetGuid = content.settings.internetGuid;
        data.maxClients = value.maxClients;
        data.password = value.password;
        // Set false so a migrated configuration does not start the hotspot on its own.
        data.ConfiguredToRun = false;
        data.ssid = value.ssid;

        DnsHijackMonitor.SetNxDomainState(value.nxDomain);
        Ixledor.NAT.UPnPControl.SetUPnPServer(value.useUPnPServer);
        Ixledor.NAT.UPnPControl.SetUPnPForwarding(value.useUPnPForwarding);
        ClientServices.SetClientList( value.clientList );

        // reset to defaults
        PausePolicyManager.GetInstance().SetPausePolicy(content.advanced.usePausePolicy);
        IpAddressPicker.Load(content.ipInformation);
        IxledorNOWService.DefaultClientAccessRights = content.advanced.defaultAccessRights;
        IxledorNOWService.StartupResume = content.advanced.startupResume;
        Ixledor.NAT.StealthMode.SetStealthSettings(content.advanced.stealthSettings);
        Ixledor.NAT.NatControl.SetRoutingMode(content.advanced.routingMode);
    }
    
    /// <summary>
    /// This will store the software settings into the user storage file.
    /// </summary>
    public static void SaveSettings()
    {
        // Skip storing while the service is shutting down
        if (ServiceHost.ShuttingDown)
        {
            return;
        }

        // Guard against critical exceptions thrown for writing data storage file
        try
        {
            using (SmartLock x = new SmartLock("locker.save", thisLock))
            {

                /// This is the data that will go into the file.
                IxledorSaveFileXml settings = new IxledorSaveFileXml();
        
                // Hotspot Settings
                settings.settings = IxledorNOWService.GetSettings();
                // Client List
                settings.clientInformation = ClientServices.GetClientList();
                // IP Addresses
                settings.ipInformation = IpAddressPicker.GetInformation();
                // NxDomain
                settings.advanced.nxDomain = DnsHijackMonitor.GetNxDomainState();
                settings.advanced.nxDomainIP = DnsHijackMonitor.GetResolvedIp();
                // Client Policy
                settings.advanced.usePausePolicy = PausePolicyManager.GetInstance().GetPausePolicy();
                // power management
                settings.advanced.powerManagement = PowerStateManager.CurrentState;
                settings.advanced.adapterPowerManagement = AdapterPowerController.DefaultPowerState;
                // UPnP
                settings.advanced.useUPnPServer = Ixledor.NAT.UPnPControl.GetUPnPServer();
                settings.advanced.useUPnPForwarding = Ixledor.NAT.UPnPControl.GetUPnPForwarding();
                // Client Default Access Rights
                settings.advanced.defaultAccessRights.Internet = IxledorNOWService.DefaultClientAccessRights.Internet;
                settings.advanced.defaultAccessRights.Local = IxledorNOWService.DefaultClientAccessRights.Local;
                // Startup Resume
                settings.advanced.startupResume = IxledorNOWService.StartupResume;
                // Stealth Mode
                settings.advanced.stealthSettings = Ixledor.NAT.StealthMode.GetStealthSettings();
                // RouteTable Mode
                settings.advanced.routingMode = Ixledor.NAT.NatControl.GetRoutingMode();

                System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(IxledorSaveFileXml));

                // verify the directory exists
                if (!Directory.Exists(Directories.Settings(BuildVersion.ProductTag)))
                {
                    Directory.CreateDirectory(Directories.Settings(BuildVersion.ProductTag));
                }
                // make the new file & store
                TextWriter writer = new StreamWriter(PersistentStorageXML.UserStoragePath);
                try
                {
                    serializer.Serialize(writer, settings);
                }
                finally
                {
                    writer.Close();
                }

                // backup the file
                if (File.Exists(PersistentStorageXML.UserStoragePlaintextPath))
                {
                    File.Delete(PersistentStorageXML.UserStoragePlaintextPath);
                }
                File.Copy(PersistentStorageXML.UserStoragePath, PersistentStorageXML.UserStoragePlaintextPath);

            }
        }
        catch (Exception Ex)
        {
            Logger.Error(ClientServicesStrings.ERR_SAVING_USER_SETTINGS, Ex);
        }
    }
}
