namespace Ixledor.Daemon
{
    /// <summary>
    /// What a client may reach; both are allowed by default.
    /// </summary>
    public class ClientAccessRights
    {
        public bool Internet = true;
        public bool Local = true;

        public ClientAccessRights()
        {
        }

        public ClientAccessRights(ClientAccessRights other)
        {
            Internet = other.Internet;
            Local = other.Local;
        }
    }
}
