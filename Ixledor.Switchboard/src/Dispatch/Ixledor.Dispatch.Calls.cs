namespace Ixledor.Dispatch
{
    /// <summary>
    /// The calls of the dispatch service's comms section.
    /// </summary>
    public interface IDispatchCallsProxy
    {
        bool IsDispatchingClient();
        bool IsDispatchingLocal();
        bool StartupResume();
        void SetStartupResume(bool resume);
    }

    public enum LicenseAction
    {
        NONE = 0
    }

    public enum DispatchConfigState
    {
        DispatchConfigStateDefault = 0
    }
}

namespace Ixledor.Plugin.PluginUtils
{
}
