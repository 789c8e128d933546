using System.Drawing;

namespace Ixledor.Restoration
{
    /// <summary>
    /// One application's row in the startup-options dialog. The fields are internal too, so the
    /// dialog can read what the derived constructors set.
    /// </summary>
    public abstract class ApplicationStartupOptions
    {
        protected internal Image applicationIcon;
        protected internal string applicationName;
        protected internal string functionalityStartupText;
        protected internal string interfaceStartupText;

        public abstract bool StateInterface { get; set; }

        public abstract bool StateFunctionality { get; set; }

        public abstract void Shutdown();
    }
}
