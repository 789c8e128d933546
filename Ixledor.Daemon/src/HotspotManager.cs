using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Xml;

using NativeWifi;
using log4net;

using Ixledor.Daemon;
using Ixledor.Library;

//-------------------------------------------------------------------------------------------
/// <summary>
/// Misc functions useful to managed wireless networks.
/// </summary>
internal sealed partial class HotspotManager
{
    /// <summary>
    /// Shared by every static helper in this partial class so that all hotspot messages are written
    /// under one logger name.
    /// </summary>
    protected static readonly ILog Logger = LogManager.GetLogger(typeof(HotspotManager));

	/// <summary>
	/// Interval to wait for a response.
	/// </summary>
    private static int StartTimeoutSeconds = 30;

    public static int DefaultRetryCount = 20;
	
	//-------------------------------------------------------------------------------------------
	/// <summary>
	/// Determines if the current mode is AdHoc or HostedNetwork, and sends back the correct GUID.
	/// If the current mode is AdHoc, the saved WLAN interface is returned.
	/// </summary>
	/// <returns>A specific GUID or Empty string if error</returns>
	public static string GetCurrentApGuid()
	{
		// Stays empty for any mode other than the three handled below, so callers must treat an
		// empty result as "no access point".
		string guid = string.Empty;

		HotspotSettings settings = IxledorNOWService.GetSettings();

		if(settings.currentAPMode.mode==SharingType.ADHOC)
		{
		    guid = settings.currentAPGuid;
		}
		else if(settings.currentAPMode.mode==SharingType.AP)
		{
		   // In hosted network mode the device comes from the hosted network itself rather than
		   // from the saved settings, so the saved GUID is ignored here.
		   guid = HostedNetworkControl.GetHostedNetworkDeviceId();
		}
		else if(settings.currentAPMode.mode==SharingType.ETHER)
		{
		    guid = settings.currentAPGuid;
		}
        return guid;
	}

	//-------------------------------------------------------------------------------------------
	/// <summary>
	/// Stops and starts the Service with the WLAN device
	/// </summary>
	private static void RestartWlanService()
	{
		ServiceController svc = new ServiceController(StringLookup.tg(-1355926249));
        // Stop is called only when the service is running, because ServiceController.Stop throws
        // on a service that is already stopped.
        if(svc.Status != ServiceControllerStatus.Stopped)
        {
		    svc.Stop();
		    svc.WaitForStatus(ServiceControllerStatus.Stopped);
        }
		// Start is issued once the service has reached the Stopped state.
		svc.Start();
	}

	//-------------------------------------------------------------------------------------------		
	/// <summary>
	/// Runs the sharing command for every listed adapter found in the registry.
	/// </summary>
	public static void ToggleAdapterSharing(bool first, bool second, List<string> adapterGuids)
	{
        try
        {
            if(adapterGuids.Count > 0)
            {
                string s = string.Empty;
                // With both flags set the combined command is chosen; with neither set, s stays
                // empty and the command runs with no sharing option.
                if(first && second)
                {
                   s = StringLookup.tg(-1355926246);
                }
                else if(first)
                {
                   s = StringLookup.tg(-1355926258);
                }
                else if(second)
                {
                   s = StringLookup.tg(-1355926224);
                }
    		    
		        Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringLookup.tg(-1355917429));
                // Each subkey describes one adapter, and its instance id is matched against every
                // requested GUID, so several requested GUIDs can match the same subkey.
                string[] subKeyNames = reg.GetSubKeyNames();
                foreach(string subKeyName in subKeyNames)
                {
			        Microsoft.Win32.RegistryKey subKey;
                    var instanceId = string.Empty;
                    string commandArgument;
    		        
                    // A subkey that cannot be read or lacks the values is skipped silently so that
                    // one bad entry does not stop the rest of the loop.
                    try
                    {
                        subKey = reg.OpenSubKey(subKeyName);
                        
                        instanceId = (string)subKey.GetValue(StringLookup.tg(-1355917337));
                        commandArgument = ((string)subKey.GetValue(StringLookup.tg(-1355926237)));
                        foreach(string adapterGuid in adapterGuids)
                        {
                            if(Comparators.CompareGuidStrings(adapterGuid, instanceId))
                            {
                                if(!string.IsNullOrEmpty(commandArgument))
                                {
                                    Logger.Debug(StringLookup.tg(-1355926190) + s + StringLookup.tg(-1355910902) + commandArgument); 
                                    var output = string.Empty;
                                    // Waits up to 180 for the command to finish; a negative result
                                    // is only logged, and the remaining adapters are still
                                    // processed.
                                    int result = Commands.ExecuteCommand(StringLookup.tg(-1355926205) + s + StringLookup.tg(-1355916654) + commandArgument, ref output, 180);
                                    Logger.Debug(output);
                                    
                                    if(result < 0)
                                    {
				                        Logger.Debug(s + StringLookup.tg(-1355926170));
                                    }
                                }
                                else
                                {
                                    Logger.Debug(StringLookup.tg(-1355926376) + adapterGuid + StringLookup.tg(-1355926355));
                                }
                            }
                        }
                        subKey.Close();
                    }
                    catch(Exception)
                    {
                    }
                }
                reg.Close();
            }
        }
        catch(Exception ex)
        {
		    // Reached when the root key cannot be opened or listed, which stops every adapter,
		    // unlike the per-subkey failures above.
		    Logger.Error(StringLookup.tg(-1355926332), ex);
        }
    }
	
	//-------------------------------------------------------------------------------------------
	// Start HostedNetwork
	//	Runs the hosted network start asynchronously and waits for it within a time limit.
	// Start AdHoc
	//	Create a Dot11 Adhoc network that we are calling our own.
    /// <summary>
    /// Starts the network sharing on the interface.
	/// </summary>
	/// <returns>true if sharing started successfully</returns>
	public static bool StartHostedNetwork()
	{
        Logger.Debug(StringLookup.tg(-1355926497));
		
		WlanClient wc = null;
		
		try
		{
		    // Wraps the settings in a holder so that the hosted network start thread receives the
		    // same snapshot that was validated here.
		    var holder = new SettingsHolder();
		    holder.Settings = IxledorNOWService.GetSettings();
		    var settings = holder.Settings;
            if(settings.currentAPMode.mode==SharingType.AP || settings.currentAPMode.mode==SharingType.ADHOC)
		    {
		        // An SSID is required only for the two wireless modes; the password check below
		        // applies to all modes, ETHER included.
		        if(settings.ssid == string.Empty)
		        {
			        LastError.SetErrorCode(3472891905u);
		                LastError.SetErrorText(StringLookup.tg(-1355926527));
		            return false;
		        }
		    }
		    if(settings.password == string.Empty && settings.currentAPMode.enc != EncryptionMethod.NONE)
		    {
			    LastError.SetErrorCode(3472891906u);
		            LastError.SetErrorText(StringLookup.tg(-1355926457));
		        return false;
		    }
		
		    if(settings.currentAPMode.mode==SharingType.ADHOC)
		    {
		        // Get WLAN client
		        wc = new WlanClient();
			
		        // Check that there are WLAN interfaces
		        WlanClient.WlanInterface[] wlanInterfaces = wc.Interfaces;
		        if (wlanInterfaces == null || wlanInterfaces.Length == 0)
		        {
			        Logger.Debug(StringLookup.tg(-1355928687));
			        
                    LastError.SetErrorCode(3472891907u);
		                LastError.SetErrorText(StringLookup.tg(-1355928658));
		            
		            return false;
		        }
			
		        // Only the interface whose GUID matches the saved one is configured, and the
		        // method returns from inside the loop on that first match.
		        foreach (WlanClient.WlanInterface wi in wlanInterfaces)
		        {		    
				    if(Comparators.CompareGuidStrings(wi.InterfaceGuid.ToString(),settings.currentAPGuid))
				    {
					    // Best practice to remove old profiles.
					    removeWlanProfiles(wi);
					    
					    // must create a new default adhoc WLAN profile and
					    // set that as the profile for the interface.
					    // we then connect to the new temporary network.
					    var profileXml = string.Empty;
					    var profileName = IxledorNOWService.internalWifiName;
					    var profilePart1 = StringLookup.tg(-1355928590);
					    var profilePart2 = StringLookup.tg(-1355928828);
					    // The format arguments are SSID, password (both XML-escaped), profile name and
					    // the two fixed fragments, in that order; an encryption value not handled
					    // below leaves the XML empty.
					    if(settings.currentAPMode.enc == EncryptionMethod.WPA2)
					    {
						    profileXml = string.Format(StringLookup.tg(-1355928789),
							    SecurityElement.Escape(settings.ssid), SecurityElement.Escape(settings.password), profileName, profilePart1, profilePart2);
					    }
					    else if (settings.currentAPMode.enc == EncryptionMethod.WEP)
					    {
						    profileXml = string.Format(StringLookup.tg(-1355929127),
							    SecurityElement.Escape(settings.ssid), SecurityElement.Escape(settings.password), profileName, profilePart1, profilePart2);
					    }
					    else if(settings.currentAPMode.enc == EncryptionMethod.NONE)
					    {
						    profileXml = string.Format(
							    StringLookup.tg(-1355929523),
							    SecurityElement.Escape(settings.ssid), SecurityElement.Escape(settings.password), profileName, profilePart1, profilePart2);
					    }
						Logger.Debug(profileXml);
						
					    //Add profile to service if not already added
    					var reasonCode = wi.SetProfile(Wlan.WlanProfileFlags.AllUser, profileXml, true);
    					if(reasonCode != Wlan.WlanReasonCode.Success)
    					{
			                Logger.Debug(StringLookup.tg(-1355927873) + reasonCode.ToString()); // SetProfile error
				            
                            LastError.SetErrorCode(3472896001u);
		                        LastError.SetErrorText(StringLookup.tg(-1355927854) + reasonCode.ToString());
				        
    		                return false;
				        }
    					
					    // call connect to initiate the connection
					    Logger.Debug(StringLookup.tg(-1355927830) + profileName);
					
					    //BSSID byte[0]-byte[2] - encode network properties
					    // byte[3]-byte[5] -  last 3 bytes of the device MAC
					    Wlan.NDIS_OBJECT_HEADER header = new Wlan.NDIS_OBJECT_HEADER();
					    // The header describes the BSSID list structure; its Size must equal the
					    // marshalled size of DOT11_BSSID_LIST, or the native call can reject the
					    // list.
					    header.Type = 128;
					    header.Revision = 1;
					    header.Size = (ushort)Marshal.SizeOf(typeof(Wlan.DOT11_BSSID_LIST));
					    Wlan.DOT11_BSSID_LIST bssidList = new Wlan.DOT11_BSSID_LIST();
					    bssidList.Header = header;
					    bssidList.uNumOfEntries = 1u;
					    bssidList.uTotalNumOfEntries = 1u;
					    Wlan.DOT11_MAC_ADDRESS macAddress = new Wlan.DOT11_MAC_ADDRESS();
					    // Builds the BSSID deterministically from the settings and the adapter
					    // MAC, so IsConnectedToHotspot can rebuild the same value later to
					    // recognise the network.
					    macAddress.Dot11MacAddress = getBssid(settings,wi);
					    bssidList.BSSIDs = new Wlan.DOT11_MAC_ADDRESS[1];
					    bssidList.BSSIDs[0] = macAddress;
					
					    try{
						    wi.Connect(Wlan.WlanConnectionMode.Profile, Wlan.Dot11BssType.Independent, profileName,
							    WlanClient.GetSSIDForString(settings.ssid), bssidList);
					    }
					    catch (Exception connectError){
						    LastError.SetErrorCode(3472896001u);
		                            LastError.SetErrorText(StringLookup.tg(-1355928056));
						    Logger.Error(StringLookup.tg(-1355927981), connectError);
					        return false;
					    }
					    return true;
				    }
			    }
			    
			    // Reached when no interface matches the saved GUID, for example after the adapter
			    // has been removed.
			    Logger.Debug(StringLookup.tg(-1355926497));
			    Logger.Debug(StringLookup.tg(-1355927939));
			    
                LastError.SetErrorCode(3472891908u);
		            LastError.SetErrorText(StringLookup.tg(-1355928168));	    
			    return false;
		    }
		    // start sharing using a HOSTEDNETWORK
            if(settings.currentAPMode.mode==SharingType.AP)
            {		    
			    var attempt = new StartAttempt();
			    attempt.Context = holder;
			    Logger.Debug(StringLookup.tg(-1355928146));
			    
			    attempt.Started = false;
			    var startThread = new Thread(new ThreadStart(attempt.Run));
			    
			    // Start asynchronous sharing setup
			    startThread.Start();
			    
			    // Attempt to join the thread, within set limit
			    try{ 
			        // Join waits StartTimeoutSeconds * 1000 ms, which is 30000 ms at the default
			        // of 30.
			        if(!startThread.Join(1000 * StartTimeoutSeconds))
			        {
				        Logger.Debug(StringLookup.tg(-1355928117));
				        // The abort happens after the timeout, so a start that completes late
				        // still reports failure, and Started is reset for that reason.
				        startThread.Abort(); // join timed out
				        
			            LastError.SetErrorCode(3472887816u);
		                    LastError.SetErrorText(StringLookup.tg(-1355928088));
	                    
				        attempt.Started = false;
				    } 
			    } catch (Exception joinError){
			        LastError.SetErrorCode(3472887808u);
		                LastError.SetErrorText(StringLookup.tg(-1355928428));
			        attempt.Started = false;
			        Logger.Error(StringLookup.tg(-1355926497), joinError);
			    }
			    
			    Logger.Debug(StringLookup.tg(-1355928387) + attempt.Started);
			    return attempt.Started;
            }
            // start sharing using ETHER
		    else if(settings.currentAPMode.mode==SharingType.ETHER)
		    {
		        // Ethernet sharing needs no wireless setup, so this mode succeeds without doing
		        // anything further.
		        return true;
		    }
			
            LastError.SetErrorCode(3472891904u);
	        LastError.SetErrorText(StringLookup.tg(-1355928355));
			return false;
			
		}
		catch (Exception ex)
		{
			Logger.Error(StringLookup.tg(-1355926497), ex);

            LastError.SetErrorCode(3472887808u);
	        LastError.SetErrorText(StringLookup.tg(-1355928428));
			return false;
		}
		finally
		{
		    try
		    {
		        // wc is created only in ad hoc mode; in other modes Dispose throws on null, and
		        // the empty catch absorbs that.
		        wc.Dispose();
		        wc = null;
		    }
		    catch(Exception)
		    {
		        wc = null;
		    }
		}
    }

    //-------------------------------------------------------------------------------------------
    // BSSID format: 0x22, two bytes derived from the network settings, last 3 bytes of the adapter MAC
    private static byte[] getBssid(HotspotSettings settings, WlanClient.WlanInterface wi)
    {
        byte[] info = networkInfo(settings);
        // This fallback MAC is used only when the adapter MAC cannot be read or is not 6 bytes
        // long; only its last three bytes end up in the BSSID.
        byte[] mac = new byte[6] { 0x00, 0x00, 0x00, 0xc7, 0x1f, 0x1e };

        try { 
            var physicalAddress = wi.NetworkInterface.GetPhysicalAddress().GetAddressBytes();
            if (physicalAddress.Length == 6)
            {
                mac = physicalAddress;
            }
        }   catch (Exception) { }

        // The first byte 0x22 has the locally administered bit set and the multicast bit clear.
        // Example: sum 0x1234 with MAC ..:AA:BB:CC gives 22:12:34:AA:BB:CC.
        byte[] bssid = new byte[]
        {
            0x22, info.Length > 0 ? info[0] : (byte)0xC0, info.Length > 1 ? info[1] : (byte)0x5E,
            mac[3], mac[4], mac[5]
        };

                          
        return bssid;
    }

    //-------------------------------------------------------------------------------------------
    //  Return a two byte array based the summation of the chars of the values of:
    //  the SSID, Encryption Method, and password (if any)
    private static byte[] networkInfo(HotspotSettings settings)
    {
        uint sum = 0;

        if (settings != null)
        {
            if (settings.ssid != null)
            foreach (var c in settings.ssid.ToCharArray())
            {
                // A uint sum of char values overflows only on very long strings, and only the low
                // 16 bits are used anyway.
                sum += (uint)c;
            }

            // The enum name is hashed as its text, so renaming an EncryptionMethod member changes
            // the BSSID of every existing network.
            foreach (var c in settings.currentAPMode.enc.ToString().ToCharArray())
            {
                sum += (uint)c;
            }

            if (settings.currentAPMode.enc != EncryptionMethod.NONE)
            foreach (var c in settings.password.ToCharArray())
            {
                sum += (uint)c;
            }
        }
	    
        byte[] result = new byte[2];
        // Takes the high byte of the low 16 bits. Example: sum 700 (0x02BC) gives result[0]=0x02
        // and result[1]=0xBC.
        result[0] = (byte)((sum & 0xFF00) >> 8 & 0xFF);
        result[1] = (byte)(sum & 0xFF);

        return result;
    }

    //-------------------------------------------------------------------------------------------
    /// <summary>
    /// This method is necessary because temporary networks with different encryption modes
    /// ARE REMEMBERED and connection can fail.
    /// </summary>
    /// <param name="wlanIface">THe WLAN interface to remove profiles from.</param>
    private static void removeWlanProfiles(WlanClient.WlanInterface wlanIface)
    {
        // Temporary network names remain in profiles. Must remove them.
	    try
	    {
	        var profiles = wlanIface.GetProfiles();
	        foreach (var profile in profiles)
	        {
			    try
			    {
		            //Get the profile XML information for the given wireless profile
		            var profileXml = wlanIface.GetProfileXml(profile.profileName);
		
		            XmlDocument document = new XmlDocument();
		            document.LoadXml(profileXml);
		            XmlNodeList nodes = document.GetElementsByTagName(StringLookup.tg(-1355913633));
                    bool isTemporary = false;
		
		            foreach (XmlNode node in nodes)
		            {
			            // A profile is deleted only when its tag text equals the marker value, so
			            // profiles the user created remain untouched.
			            if(node.InnerText == StringLookup.tg(-1355928345))
			                isTemporary = true;
		            }
                    
                    if(isTemporary)
                    {
                        wlanIface.DeleteProfile(profile.profileName);
                    }		
			    }
			    catch(Exception profileError)
			    {
			        // Errors are caught per profile, so one unreadable profile does not stop the
			        // remaining profiles from being removed.
			        Logger.Error(StringLookup.tg(-1355928340), profileError);
			    }
	        }
        }
        catch (Exception ex)
        {
            Logger.Error(StringLookup.tg(-1355928340), ex);
        }
    } // removeWlanProfiles

    //-------------------------------------------------------------------------------------------		
    /// <summary>
    /// Stops network sharing on the interface
    /// </summary>
    /// <returns>true if sharing stopped successfully</returns>
    public static bool StopHostedNetwork()
    {
        Logger.Debug(StringLookup.tg(-1355928526));

        WlanClient wc = null;
        try
        {
            // Check the mode
            var settings = IxledorNOWService.GetSettings();
            if(settings.currentAPMode.mode==SharingType.ADHOC)
            {
                wc = new WlanClient();
    		
                WlanClient.WlanInterface[] wlanInterfaces = wc.Interfaces;
                foreach (WlanClient.WlanInterface wi in wlanInterfaces)
                {
				    if(Comparators.CompareGuidStrings(wi.InterfaceGuid.ToString(),settings.currentAPGuid))
				    {
					    // Do not disable the interface, just turn it off
					    try
					    {
						    // Disconnects only when the current connection uses the internal
						    // profile, so a user's own network is not dropped; it throws when
						    // there is no connection, which is ignored.
						    if(wi.CurrentConnection.profileName.Equals(IxledorNOWService.internalWifiName))
							    wi.Disconnect();
					    }
					    catch(Exception)
					    {

					    }
					    // Best practice to remove old profiles.
					    removeWlanProfiles(wi);
					    // Reset the BSS type
					    wi.BssType = Wlan.Dot11BssType.Any;
				    }
                }

                return true;
            }
            else if(settings.currentAPMode.mode==SharingType.AP)
            {
		        // Check if hosted network is still running using WlanHostedNetworkQueryStatus call
		        Wlan.WlanHostedNetworkStatusHeader status = HostedNetworkControl.QueryHostedNetworkStatus();// command status
		        // An inactive hosted network counts as already stopped and is reported as success.
		        if(status.HostedNetworkState == Wlan.WlanHostedNetworkState.wlan_hosted_network_active)
		        {
			        Wlan.WlanHostedNetworkReason reason;
			        HostedNetworkControl.ForceStopHostedNetwork(out reason);

                    Logger.Debug(StringLookup.tg(-1355928543)+reason+StringLookup.tg(-1355916437)+HostedNetworkControl.GetReasonText(reason));
			        if(reason != Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success){
			            LastError.SetErrorCode(3472887815u);
		                    LastError.SetErrorText(HostedNetworkControl.GetReasonText(reason));
			            return false;
		        }
		        }
		
		        return true; 
		    }
		    else if(settings.currentAPMode.mode==SharingType.ETHER)
		    {
		        return true;
		    }
            LastError.SetErrorCode(3472891904u);
	        LastError.SetErrorText(StringLookup.tg(-1355928511));
		
            return false;
        }
        catch (Exception ex)
        {		
			try{
                Logger.Error(StringLookup.tg(-1355928526), ex);
		       // there was an error stopping the network, check the state
			    Wlan.WlanHostedNetworkReason reason;
			    // Forces a hosted network stop even when the failing mode was ad hoc, as a
			    // last-resort cleanup.
			    HostedNetworkControl.ForceStopHostedNetwork(out reason);
			    Logger.Debug(StringLookup.tg(-1355928543)+reason+StringLookup.tg(-1355916437)+HostedNetworkControl.GetReasonText(reason));
			    if(reason != Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_success){
			        LastError.SetErrorCode(3472887815u);
		                LastError.SetErrorText(HostedNetworkControl.GetReasonText(reason));
			        return false;
			    }
			    
			    return true;
			}
			catch(Exception inner)
			{
			Logger.Error(StringLookup.tg(-1355928472), inner);
			}
            return false;
        }
		finally
		{
		    try{
		        wc.Dispose();
		        wc = null;
		    }
		    catch(Exception)
		    {
		        wc = null;
		    }
		}
    }
    //-------------------------------------------------------------------------------------------
    /// <summary>
    /// Checks if the WLAN interface is connected to the hotspot's ad hoc network
    /// </summary>
    /// <param name="wi">The WLAN interface to check</param>
    /// <returns></returns>
    internal static bool IsConnectedToHotspot(WlanClient.WlanInterface wi)
    {
        try{
    	// Two ways of recognising the network: connected using the internal profile, or an ad hoc
    	// network formed with the BSSID built by getBssid.
    	if (wi.InterfaceState == Wlan.WlanInterfaceState.Connected)
    	{
    		try
    		{
    			// connected to an independent network with our profile
			    if(wi.CurrentConnection.wlanAssociationAttributes.dot11BssType == 
                    Wlan.Dot11BssType.Independent)
			    {
			        string profileName = wi.CurrentConnection.profileName;
				    string internalName = IxledorNOWService.internalWifiName;

				    if(internalName.Equals(profileName))
				    {
					    return true;
				    }
			    }
    		}catch(Exception)
    		{
    			 // do nothing as it may not be connected
    		}
    	}
        // Check if the ad hoc network was formed with our BSSID
    	if (wi.InterfaceState == Wlan.WlanInterfaceState.AdHocNetworkFormed)
    	{
			byte[] currentBssid = wi.CurrentConnection.wlanAssociationAttributes.dot11Bssid;
			// The BSSID is rebuilt from the current settings, so a settings change made after
			// starting makes this comparison fail.
			byte[] expectedBssid = getBssid(IxledorNOWService.GetSettings(),wi);
			if (currentBssid != null && expectedBssid != null)
			{
				bool equals = true;
				int i = 0;

				if (currentBssid.Length == expectedBssid.Length)
				{
					for (i = 0; i < currentBssid.Length; i++)
					{
						if (currentBssid[i] != expectedBssid[i])
						{
							equals = false;
							break;
						}
					}
					if(equals)
					{
						return true;
					}
				}
			}
        }
        }catch(Exception){}
    	return false;
    }

    //-------------------------------------------------------------------------------------------
    private sealed class SettingsHolder
    {
        /// <summary>
        /// A reference wrapper lets the start thread and the caller share one settings object.
        /// </summary>
        public HotspotSettings Settings;
    }

    //-------------------------------------------------------------------------------------------
    private sealed partial class StartAttempt
    {
        public SettingsHolder Context;
        public Wlan.WlanHostedNetworkReason Reason;
        /// <summary>
        /// Set by the start thread and read after Join; it stays false on timeout or on any error.
        /// </summary>
        public bool Started;
    }
    
}
