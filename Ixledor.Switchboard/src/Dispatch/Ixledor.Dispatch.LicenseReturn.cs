/*
 * Result of a license check, made of a success flag, a message, a follow-up action and optional
 * extra text for that action.
 */
using System;
using System.Reflection;
using System.Xml.Serialization;
using Ixledor.NAT;
using Ixledor.Plugin;
using Ixledor.Plugin.Comms;

namespace Ixledor.Dispatch
{
    /// <summary>
    /// Information about a license
    /// </summary>
    [Obfuscation(Feature = "xml serializable", Exclude = false)]
    public class LicenseReturn
    {
        public Boolean good;
        public string message;
        public LicenseAction action;
        public string actionExtra;

        /// <summary>
        /// The defaults describe a failed check: good is false, the message is "No License
        /// Entered", the action is NONE and there is no extra text.
        /// </summary>
        public LicenseReturn ()
        {
            good = false;
            message = "No License Entered";
            action = LicenseAction.NONE;
            actionExtra = null;
        }
    }

}
