/*
 * Asks the Avahi daemon over the system D-Bus for the host's fully qualified name, and returns an
 * empty string if the call fails for any reason.
 */
using System.Threading.Tasks;
using Tmds.DBus;

namespace Zenvibex.Charging.Gui.Presenter {
    using IServer2 = Avahi.IServer2;

    public static class NetworkInformation
    {
        public static async Task<string> GetHostname()
        {
            try {
                IServer2 server = Connection.System.CreateProxy<IServer2>("org.freedesktop.Avahi", "/");
                return await server.GetHostNameFqdnAsync();
            }
            catch {
                return "";
            }
        }
    }
}
