/*
 * Loads plug-ins by reflection: LoadPluginsOfType scans one folder's DLLs, creates an instance of
 * each matching exported type, and returns them with their file paths in an AvailablePlugins list.
 */
using System;
using System.IO;
using System.Reflection;
using Ixledor.Library;
using log4net;

namespace Ixledor.Plugin
{
    public static class PluginLoader
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PluginLoader));

        /// <summary>
        /// Creates every public class that implements pluginInterface in each *.dll of the folder
        /// under the install folder. With a host, each plug-in gets it and is initialised.
        /// </summary>
        public static AvailablePlugins LoadPluginsOfType(object host, string folder, Type pluginInterface)
        {
            AvailablePlugins plugins = new AvailablePlugins();
            string path = Path.Combine(Directories.Install(BuildVersion.ProductTag), folder);
            // A missing folder is not an error; it gives an empty list.
            if (!Directory.Exists(path))
            {
                return plugins;
            }
            foreach (string file in Directory.GetFiles(path, "*.dll"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        // Skips interfaces, abstract classes, structs and types not assignable to
                        // pluginInterface.
                        if (!type.IsClass || type.IsAbstract || !pluginInterface.IsAssignableFrom(type))
                        {
                            continue;
                        }
                        // Needs a public parameterless constructor, and pluginInterface must
                        // derive from IPlugin for this cast to succeed; a failure here jumps to
                        // the catch and skips the rest of that file.
                        IPlugin instance = (IPlugin)Activator.CreateInstance(type);
                        if (host != null)
                        {
                            IServerPlugin serverPlugin = instance as IServerPlugin;
                            if (serverPlugin != null)
                            {
                                // A host that is not an IServerPluginHost leaves Host null here.
                                serverPlugin.Host = host as IServerPluginHost;
                            }
                            instance.Initialize();
                        }
                        // Plug-ins added before a later failure in the same file stay in the list.
                        plugins.Add(new AvailablePlugin { Instance = instance, AssemblyPath = file });
                    }
                }
                catch (Exception ex)
                {
                    log.Error("could not load plug-ins from " + file, ex);
                }
            }
            return plugins;
        }
    }
}
