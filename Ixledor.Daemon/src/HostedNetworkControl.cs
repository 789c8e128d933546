/*
 * Wraps the native Wi-Fi hosted network calls and drives the start-up sequence of the hosted
 * network. Most helpers open their own WlanClient, make one call, log any exception and dispose
 * the client in a finally block, so they return a default or error value instead of throwing.
 * StartHostedNetwork runs its steps in a fixed order: enable the network, configure adapters, find
 * the device, stop an idle network, start the driver, and verify. The slow steps run under
 * TimedWorker with a timeout, and the sequence stops at the first failure. A shared StartContext
 * carries the device ID and the Errors result between StartHostedNetwork and the worker methods.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using Ixledor;
using Ixledor.Library.Threading;
using NativeWifi;
using Microsoft.Win32;

internal sealed partial class HostedNetworkControl
{
    protected readonly static ILog Logger = LogManager.GetLogger(typeof(HostedNetworkControl));

    /// <summary>
    /// Value is in seconds and is multiplied by 1000 for TimedWorker.Run, so each driver step gets
    /// 60 × 1000 = 60000 ms.
    /// </summary>
    private static int DriverWaitTimeout = 60;
    /// <summary>
    /// Value is in seconds and is used for the adapter configuration and interface preparation
    /// steps: 180 × 1000 = 180000 ms.
    /// </summary>
    private static int AdapterWaitTimeout = 180;

    /// <summary>
    /// This will return the ID of the device.
    /// </summary>
    internal static string GetHostedNetworkDeviceId()
    {
        // Returned as an empty string when the OS check is false or when the query throws.
        string id = String.Empty;

        /// Lock in the deviceID
        WlanClient client = null;
        Wlan.WlanHostedNetworkStatusHeader hnStatus = new Wlan.WlanHostedNetworkStatusHeader();
        List<Wlan.WlanHostedNetworkPeerState> clients;

        try
        {
            client = new WlanClient();

            // When IsAtLeastWin7 is false, the status query is skipped and the empty id is
            // returned without recording any error.
            if (Ixledor.Library.OS.IsAtLeastWin7())
            {
                int hr = client.WlanHostedNetworkQueryStatus(out hnStatus, out clients);
                if (hr == 0)
                {
                    id = Convert.ToString(hnStatus.IPDeviceID);
                }
                else
                {
                    // A nonzero result becomes an exception, so the catch below logs it and
                    // records it in LastError the same way as any other failure.
                    throw new Exception(ErrorConstants.ERR_HOSTEDNETWORKQUERYSTATUS + hr.ToString());
                }
            }
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_DEVICE_ID_ERROR, OSEx);
            // Stores a fixed code and text in LastError for later callers. The method still
            // returns normally with the empty id.
            LastError.SetErrorCode(3472887808u);
            LastError.SetErrorText(HostedNetworkWifiStandardStrings.ERR_DEVICE_ID_ERROR);
        }
        finally
        {
            // If the WlanClient constructor threw, client is still null here. The inner catch
            // absorbs the exception from Dispose, so cleanup never replaces the value being
            // returned.
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return id;
    }



    /// <summary>
    /// Returns the live status header. On any failure it returns a fresh header marked unavailable,
    /// which StartHostedNetwork then treats the same as "no hosted network device".
    /// </summary>
    internal static Wlan.WlanHostedNetworkStatusHeader QueryHostedNetworkStatus()
    {
        Wlan.WlanHostedNetworkStatusHeader hnStatus = new Wlan.WlanHostedNetworkStatusHeader();
        List<Wlan.WlanHostedNetworkPeerState> clients;

        WlanClient client = null;

        try
        {
            client = new WlanClient();

            int hr = client.WlanHostedNetworkQueryStatus(out hnStatus, out clients);
            if (hr != 0)
            {
                throw new Exception(ErrorConstants.ERR_HOSTEDNETWORKQUERYSTATUS + hr.ToString());
            }
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_STATUS, OSEx);
            hnStatus = new Wlan.WlanHostedNetworkStatusHeader();
            hnStatus.HostedNetworkState = Wlan.WlanHostedNetworkState.wlan_hosted_network_unavailable;
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return hnStatus;
    }

    /// <summary>
    /// Returns false when creating the client or querying it throws. The return inside try still
    /// runs the finally block that disposes the client.
    /// </summary>
    internal static bool IsHostedNetworkEnabled()
    {
        bool enabled = false;
        WlanClient client = null;

        try
        {
            client = new WlanClient();

            client.WlanHostedNetworkGetEnabled(out enabled);
            return enabled;
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_GET_ENABLED, OSEx);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return enabled;
    }



    /// <summary>
    /// Returns the peer list from the status query. On failure it returns an empty list rather than
    /// null.
    /// </summary>
    internal static List<Wlan.WlanHostedNetworkPeerState> GetHostedNetworkPeers()
    {
        Wlan.WlanHostedNetworkStatusHeader hnStatus = new Wlan.WlanHostedNetworkStatusHeader();
        List<Wlan.WlanHostedNetworkPeerState> clients;

        WlanClient client = null;

        try
        {
            client = new WlanClient();

            int hr = client.WlanHostedNetworkQueryStatus(out hnStatus, out clients);
            if (hr != 0)
            {
                throw new Exception(ErrorConstants.ERR_HOSTEDNETWORKQUERYSTATUS + hr.ToString());
            }
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_PEER_LIST, OSEx);
            clients = new List<Wlan.WlanHostedNetworkPeerState>();
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return clients;

    }

    /// <summary>
    /// This will call WlanHostedNetworkSetEnabled.
    /// </summary>
    internal static Wlan.WlanHostedNetworkReason SetHostedNetworkEnabled(bool fEnabled)
    {
        /// Set this to enable access
        Wlan.WlanHostedNetworkReason pFailReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            // pFailReason keeps its unspecified default if an exception happens before or during
            // the call, so the return value alone does not show whether an exception occurred.
            client.WlanHostedNetworkSetEnabled(out pFailReason, fEnabled);
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_SET_ENABLED, OSEx);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return pFailReason;
    }

    /// <summary>
    /// Follows the same pattern as SetHostedNetworkEnabled for the settings initialisation call,
    /// and returns only the fail reason.
    /// </summary>
    internal static Wlan.WlanHostedNetworkReason InitializeHostedNetworkSettings()
    {
        Wlan.WlanHostedNetworkReason pFailReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            client.WlanHostedNetworkInitSettings(out pFailReason);
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_INIT_SETTINGS, OSEx);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return pFailReason;
    }

    /// <summary>
    /// This will call HostedNetworkForceStop.
    /// </summary>
    /// <returns>the integer return value of Hosted Network Force Stop</returns>
    internal static int ForceStopHostedNetwork(out Wlan.WlanHostedNetworkReason failReason)
    {
        // Returns -1 if the client cannot be created or the call throws. Otherwise it returns the
        // call's own result, and a nonzero result is logged together with the fail reason.
        int returnValue = -1;   // error value
        failReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            returnValue = client.WlanHostedNetworkForceStop(out failReason);
            if (returnValue != 0)
            {
                Logger.Error(DriverFileStrings.ERR_FORCE_STOP + returnValue + DriverFileStrings.ERR_REASON + failReason.ToString());                    
            }
        }
        catch (Exception OSEx)
        {
            Logger.Error(DriverFileStrings.OS_FORCE_STOP, OSEx);                
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return returnValue;
    }

    /// <summary>
    /// Mirrors ForceStopHostedNetwork for starting the network, with the same -1 convention and
    /// logging.
    /// </summary>
    internal static int ForceStartHostedNetwork(out Wlan.WlanHostedNetworkReason failReason)
    {
        int returnValue = -1;   // error value
        failReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            returnValue = client.WlanHostedNetworkForceStart(out failReason);
            if (returnValue != 0)
            {
                Logger.Error(DriverFileStrings.ERR_FORCE_START + returnValue + DriverFileStrings.ERR_REASON + failReason.ToString());                    
            }
        }
        catch (Exception OSEx)
        {
            Logger.Error(DriverFileStrings.OS_FORCE_START, OSEx);                
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return returnValue;
    }

    /// <summary>
    /// This will call WlanHostedNetworkSetConnectionProperties.
    /// </summary>
    internal static Wlan.WlanHostedNetworkReason SetHostedNetworkConnectionProperties(string connectionNameString, int iMaxNumberOfPeers)
    {
        Wlan.WlanHostedNetworkReason pFailReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            // The name and peer limit pass straight through, and neither is checked here.
            client.WlanHostedNetworkSetConnectionProperties(out pFailReason, connectionNameString, iMaxNumberOfPeers);
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_SET_CONNECTION_PROPERTIES, OSEx);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return pFailReason;
    }

    /// <summary>
    /// This will call WlanHostedNetworkSetSecondaryKey.
    /// </summary>
    internal static Wlan.WlanHostedNetworkReason SetHostedNetworkSecondaryKey(string value)
    {
        /// This is where the password is stored and used.
        Wlan.WlanHostedNetworkReason pFailReason = Wlan.WlanHostedNetworkReason.wlan_hosted_network_reason_unspecified;
        WlanClient client = null;
        try
        {
            client = new WlanClient();
            // The key value is passed as given, with no check of its length or content at this
            // level.
            client.WlanHostedNetworkSetSecondaryKey(value, true, true, out pFailReason);
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_SET_SECONDARY_KEY, OSEx);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }

        return pFailReason;
    }

    /// <summary>
    /// When the lookup throws, this falls back to the text last stored in LastError, which may
    /// describe an earlier failure.
    /// </summary>
    internal static string GetReasonText(Wlan.WlanHostedNetworkReason value)
    {
        try
        {
            return WlanClient.GetStringForHostedNetworkReasonCode(value);
        }
        catch (Exception OSEx)
        {
            Logger.Error(HostedNetworkWifiStandardStrings.ERR_HOSTED_NETWORK_GET_REASON_STRING, OSEx);
            return LastError.GetErrorText();
        }
    }

    /// <summary>
    /// This will return the Guids of all WirelessVirtualNetworkAdapters found on the system.
    /// </summary>
    private static List<string> GuidsOfVirtualAdapters()
    {
        // Returns whatever was collected before a failure; an error opening the client is logged
        // and gives an empty list.
        List<string> list = new List<string>();
        // Returns whatever GUIDs were collected before any failure. An error opening the client
        // gives an empty list.
        WlanClient client = null;
        try
        {
            client = new WlanClient();

            /// Try to find the Microsoft Hosted Network Virtual adapter,
            /// but catch any driver errors that arrise.
            foreach (WlanClient.WlanInterface wlanIface in client.Interfaces)
            {
                // The per-interface try means a failing interface is logged and skipped while the
                // remaining interfaces are still checked.
                try
                {
                    /// Check that it supports the hosted network
                    if (wlanIface.GetHostedNetworkSupport())
                    {
                        // GUIDs are stored as strings in their default Guid format.
                        list.Add(wlanIface.InterfaceGuid.ToString());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(DriverFileStrings.ERR_OS_REQUEST, ex);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(DriverFileStrings.ERR_OS_REQUEST, ex);
        }
        finally
        {
            try
            {
                client.Dispose();
                client = null;
            }
            catch (Exception)
            {
                client = null;
            }
        }


        return list;
    }

    /// <summary>
    /// Returns the names of adapter class subkeys that contain a connection subkey. On a registry
    /// error it returns the names gathered so far.
    /// </summary>
    private static string[] GuidsOfAdapters()
    {
        List<string> list = new List<string>();
        try
        {

            RegistryKey classSubKey = Registry.LocalMachine.OpenSubKey(DriverFileStrings.REG_NETWORK_ADAPTERS, false);
            // If the class key is missing, the result is an empty array.
            if (classSubKey != null)
            {
                RegistryKey connectionKey;

                String[] subKeys = classSubKey.GetSubKeyNames();
                foreach (String name in subKeys)
                {
                    connectionKey = classSubKey.OpenSubKey(name, false);

                    String[] connectionSubKeys = connectionKey.GetSubKeyNames();
                    foreach (String connectionSubKeyName in connectionSubKeys)
                    {
                        if (connectionSubKeyName.Equals(DriverFileStrings.REG_CONNECTION))
                        {
                            /// The reg entry looks like 
                            ///		HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\{4D36E972-E325-11CE-BFC1-08002bE10318}\0011
                            /// Thus, we should parse at the last \'s
                            String[] split = name.Split('\\');
                            // Keeps only the text after the last backslash; for the path in the
                            // comment above this gives "0011". A name without a backslash is kept
                            // whole.
                            String nameResult = split[split.Length - 1];
                            list.Add(nameResult);
                        }
                    }
                    connectionKey.Close();
                }
                classSubKey.Close();
            }
        }
        catch (Exception ex)
        {
            Logger.Error(DriverFileStrings.ERR_REG_READ, ex);
        }
        return list.ToArray();

    }

    /// <summary>
    /// This will return an error code indicating the status of the driver.
    /// </summary>
    public static Errors StartHostedNetwork()
    {
        // An errorCode of 0 with empty text means success. Each early return below either sets a
        // nonzero code itself or passes on one set by a worker.
        StartContext context = new StartContext();
        context.HostedNetworkDeviceId = null;
        context.Result = new Errors();
        context.Result.errorCode = 0;
        context.Result.errorText = String.Empty;

        ///
        /// ERROR 1:
        /// 
        /// Check for the hosted network driver.
        try
        {
            Logger.Debug("ERROR 1:  Check for the hosted network driver.");
            bool enabled = IsHostedNetworkEnabled();
            Logger.Debug(DriverFileStrings.HOSTED_NETWORK_ENABLED + (enabled == true ? DriverFileStrings.HOSTED_NETWORK_TRUE : DriverFileStrings.HOSTED_NETWORK_FALSE));
            ///
            /// ERROR 1.a
            /// 
            /// If the hosted network is not enabled, this is the first error to find.
            /// We should try to enable it now.
            if (!enabled)
            {
                Logger.Debug(DriverFileStrings.HOSTED_NETWORK_ERR_1a);
                // A false result from TimedWorker.Run is treated as a timeout. A failure inside
                // the worker is reported through context.Result instead, which the next check
                // reads.
                if (!TimedWorker.Run(DriverWaitTimeout * 1000, context.EnableHostedNetwork))
                {
                    Logger.Error("Timed out attempting to enable the hosted network.");
                    context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                    context.Result.errorCode = 3472887819u;
                    return context.Result;
                }

                // The worker records its own failures in the shared context, so a step that
                // returns in time can still carry an error.
                if (context.Result.errorCode != 0)
                {
                    return context.Result;
                }

                Logger.Debug("Confirming that the hosted network is enabled.");
                // Enabling is confirmed separately under its own 60 s limit before the sequence
                // continues.
                if (!TimedWorker.Run(DriverWaitTimeout * 1000, context.ConfirmHostedNetworkEnabled))
                {
                    Logger.Error("Timed out confirming that the hosted network is enabled.");
                    context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                    context.Result.errorCode = 3472887819u;
                    return context.Result;
                }

                if (context.Result.errorCode != 0)
                {
                    return context.Result;
                }
            }
        }
        catch (Exception Ex)
        {
            Logger.Error("Failed to enable the hosted network.", Ex);
            context.Result.errorText = "Failed to enable the hosted network.";
            context.Result.errorCode = 3472887819u;
            return context.Result;
        }

        ///
        /// Configure the network adapters.
        try
        {
            // Adapter keys are read before the timed step and handed to the worker through
            // ConfigureContext.
            ConfigureContext configure = new ConfigureContext();
            configure.Context = context;
            Logger.Debug("Configuring the network adapters.");
            configure.AdapterKeys = GuidsOfAdapters();
            // This step stops the sequence only on a timeout or an exception. The result code is
            // not inspected afterwards.
            if (!TimedWorker.Run(AdapterWaitTimeout * 1000, configure.ConfigureAdapters))
            {
                Logger.Error("Timed out attempting to configure the network adapters.");
                context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                context.Result.errorCode = 3472887820u;
                return context.Result;
            }
        }
        catch (Exception Ex)
        {
            Logger.Error("Failed to configure the network adapters.", Ex);
            context.Result.errorText = "Failed to configure the network adapters.";
            context.Result.errorCode = 3472887820u;
            return context.Result;
        }

        ///
        /// ERROR 2:
        /// 
        /// This is when no hosted network has been found.
        try
        {
            Logger.Debug("ERROR 2:  Seeing if a hosted network has been found.");
            // An unavailable state (also what QueryHostedNetworkStatus returns on failure) or a
            // device GUID equal to NULL_GUID leads into the wait path. Any other status yields the
            // device ID directly.
            Wlan.WlanHostedNetworkStatusHeader hnStatus = QueryHostedNetworkStatus();
            if (hnStatus.HostedNetworkState == Wlan.WlanHostedNetworkState.wlan_hosted_network_unavailable ||
                Ixledor.Library.Comparators.CompareGuidStrings(hnStatus.IPDeviceID.ToString(), DriverFileStrings.NULL_GUID))
            {
                /// There is no hosted network driver installed, or the hosted network driver is null,
                /// likely signalling that the driver could not be found.
                StartWaitState wait = new StartWaitState();
                wait.Context = context;
                Logger.Debug("ERROR 2.a:  No hosted network device was found;");
                // Collects the GUIDs of interfaces that report hosted network support, so
                // PrepareInterfaces can work on them.
                wait.InterfaceGuids = GuidsOfVirtualAdapters();

                if (!TimedWorker.Run(AdapterWaitTimeout * 1000, wait.PrepareInterfaces))
                {
                    Logger.Error("Timed out attempting to enable the hosted network.");
                    context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                    context.Result.errorCode = 3472887821u;
                    return context.Result;
                }

                // Polls up to 120 rounds. Each round allows CheckDeviceFound up to 5 s and then
                // sleeps 1 s, so the worst case is about 120 × (5 + 1) = 720 s.
                int attempts = 120;
                wait.Found = false;
                int i = 0;
                for (; i < attempts; i++)
                {
                    int TIMEOUT_INTERVAL = 5 * 1000;
                    // The Run result is ignored here; only wait.Found decides whether polling
                    // ends.
                    TimedWorker.Run(TIMEOUT_INTERVAL, wait.CheckDeviceFound);
                    if (wait.Found)
                        break;

                    Thread.Sleep(1000);
                }

                if (!wait.Found)
                {
                    Logger.Error("Timed out attempting to load the hosted network.");
                    context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                    context.Result.errorCode = 3472887822u;
                    return context.Result;
                }

                // i counts the rounds finished before the successful check, so it is 2 when the
                // third check finds the device.
                Logger.Debug("found the guid after " + i + " seconds");

            }
            else
            {
                // Only this branch sets HostedNetworkDeviceId in this method. On the wait path,
                // only the shared context can supply it, and the verify step fails if it is still
                // empty.
                context.HostedNetworkDeviceId = hnStatus.IPDeviceID.ToString();
                Logger.Debug(DriverFileStrings.PHYSICAL_MICROSOFT_NDIS_6_2 + context.HostedNetworkDeviceId);
            }

        }
        catch (Exception Ex)
        {
            Logger.Error("Failed to get the hosted network device id.", Ex);
            context.Result.errorText = DriverFileStrings.GET_DEVICE_ID;
            context.Result.errorCode = 3472887822u;
            return context.Result;
        }

        /// 
        /// ERROR 2.b :
        /// We want to test to see if it is in a usable state:
        try
        {
            Logger.Debug("ERROR 2.b:  Now testing to see if the hosted network is usable:");
            Wlan.WlanHostedNetworkStatusHeader hnStatus = QueryHostedNetworkStatus();
            // Only an idle network is stopped first. Any other state goes straight to the start
            // step.
            if (hnStatus.HostedNetworkState == Wlan.WlanHostedNetworkState.wlan_hosted_network_idle)
            {
                Logger.Debug("This hosted network needed to be brought down first.");
                if (!TimedWorker.Run(DriverWaitTimeout * 1000, context.StopDriver))
                {
                    Logger.Error("Timed out attempting to stop the hosted network.");
                    context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                    context.Result.errorCode = 3472887814u;
                    return context.Result;
                }

                if (context.Result.errorCode != 0)
                {
                    return context.Result;
                }
            }
        }
        catch (Exception Ex)
        {
            Logger.Error("Failed to get the hosted network state.", Ex);
            context.Result.errorText = DriverFileStrings.GET_HOSTED_NETWORK_STATE;
            context.Result.errorCode = 3472887814u;
            return context.Result;
        }


        ///
        /// ERROR 2.c
        /// 
        /// This is where the hosted network setup happens.
        ///
        try
        {
            Logger.Debug("ERROR 2.c:  Attempting to set up the driver");
            // StartDriver reports failures through context.Result, which is checked after the log
            // line.
            if (!TimedWorker.Run(DriverWaitTimeout * 1000, context.StartDriver))
            {
                Logger.Error("Timed out attempting to start the hosted network.");
                context.Result.errorText = DriverFileStrings.DRIVER_TIMED_OUT;
                context.Result.errorCode = 3472887814u;
                return context.Result;
            }

            Logger.Debug("Driver setup finished with error code " + context.Result.errorCode);
            if (context.Result.errorCode != 0)
            {
                return context.Result;
            }
        }
        catch (Exception Ex)
        {
            // This catch writes to the console rather than to the log, and so does the catch in
            // the verify step.
            Console.WriteLine("Exception while setting up the driver: {0}", Ex);
            context.Result.errorText = DriverFileStrings.INIT_HOSTED_NETWORK_SETTINGS;
            context.Result.errorCode = 3472887814u;
            return context.Result;
        }



        /// 
        /// ERROR 3:
        /// here to verify the OS considers the driver ok.
        try
        {
            VerifyWaitState verify = new VerifyWaitState();
            verify.Context = context;
            Logger.Debug("ERROR 3:  Attempting to verify the OS driver state");

            // The device ID must be known at this point. An empty ID ends the sequence with a
            // fixed code and the driver-unavailable text.
            if (String.IsNullOrEmpty(context.HostedNetworkDeviceId))
            {
                context.Result.errorText = DriverFileStrings.DRIVER_UNAVAILABLE + context.HostedNetworkDeviceId + DriverFileStrings.PLUGIN_TO_CONTINUE;
                context.Result.errorCode = 3472887814u;
                return context.Result;
            }

            // Completed, not the Run result, decides success. A worker that returns without
            // setting it is handled like a timeout.
            verify.Completed = false;
            TimedWorker.Run(DriverWaitTimeout * 1000, verify.VerifyDriverState);
            if (!verify.Completed)
            {
                Logger.Error("Timed out attempting to verify the OS driver state.");
                context.Result.errorText = DriverFileStrings.DRIVER_ACTIVE_STATE;
                context.Result.errorCode = 3472887814u;
                return context.Result;
            }
        }
        catch (Exception Ex)
        {
            Console.WriteLine("Exception while setting up the driver: {0}", Ex);
            context.Result.errorText = DriverFileStrings.INIT_HOSTED_NETWORK_SETTINGS;
            context.Result.errorCode = 3472887814u;
            return context.Result;
        }

        // Returns the shared result, holding whatever the steps left in it.
        return context.Result;
    }

    private sealed partial class StartWaitState
    {
        public StartContext Context;
        /// <summary>
        /// Filled from GuidsOfVirtualAdapters before PrepareInterfaces runs.
        /// </summary>
        public List<string> InterfaceGuids;
        /// <summary>
        /// Reset to false before polling. The loop stops as soon as it reads true.
        /// </summary>
        public bool Found;
    }

    private sealed partial class VerifyWaitState
    {
        public StartContext Context;
        /// <summary>
        /// Reset to false before VerifyDriverState runs and read afterwards to decide whether
        /// verification succeeded.
        /// </summary>
        public bool Completed;
    }

    private sealed partial class StartContext
    {
        /// <summary>
        /// Null at start. It is set when the status query already reports a device, and it must be
        /// non-empty by the verify step.
        /// </summary>
        public string HostedNetworkDeviceId;
        /// <summary>
        /// Shared by StartHostedNetwork and the worker methods; a nonzero errorCode ends the
        /// sequence at the next check.
        /// </summary>
        public Errors Result;
    }

    private sealed partial class ConfigureContext
    {
        public StartContext Context;
        /// <summary>
        /// Adapter key names taken from GuidsOfAdapters.
        /// </summary>
        public string[] AdapterKeys;
    }
}
