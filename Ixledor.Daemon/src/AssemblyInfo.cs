using System.Runtime.CompilerServices;

[assembly: log4net.Config.XmlConfigurator(Watch = false)]
[assembly: InternalsVisibleTo("Ixledor.Tests")]
