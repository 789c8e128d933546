/*
 * Gathers IP information, hotspot settings, advanced options and client data into one root object.
 */
using Ixledor.Daemon.IpChooser;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Ixledor.Daemon.SaveFile
{
    public class IxledorSaveFileXml
    {
        public IpInformation ipInformation;
        public HotspotSettings settings;
        public AdvancedOptions advanced;
        public List<IxledorNOWClientData> clientInformation;

        /// <summary>
        /// Every member is created up front, so a new instance holds full defaults. Building one
        /// also calls the theme provider through HotspotSettings.
        /// </summary>
        public IxledorSaveFileXml()
        {
            ipInformation = new IpInformation();
            settings = new HotspotSettings();
            advanced = new AdvancedOptions();
            clientInformation = new List<IxledorNOWClientData>();
        }
    }
}
