/// <summary>
/// Where the plug-in host registers the factory other parts of the service reach it through.
/// </summary>
internal static class ServiceRegistry
{
    internal delegate PluginHost InstanceProvider();

    internal static InstanceProvider PluginHostProvider;

    internal static void Register(InstanceProvider provider)
    {
        PluginHostProvider = provider;
    }
}
