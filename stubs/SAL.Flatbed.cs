// Stand-in for the add-in framework's SAL.Flatbed: only the members that the plug-in implements.
namespace SAL.Flatbed
{
    public enum ConnectMode
    {
        Startup,
    }

    public enum DisconnectMode
    {
        HostShutdown,
    }

    public interface IPlugin
    {
        bool OnConnection(ConnectMode mode);

        bool OnDisconnection(DisconnectMode mode);
    }

    public interface IPluginSettings
    {
        object Settings { get; }
    }

    public interface IPluginSettings<T> : IPluginSettings
    {
        new T Settings { get; }
    }
}
