using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("StartupDialog")]
[assembly: InternalsVisibleTo("Ixledor.Tests")]
