/*
 * System services identified by number: Modem 0, Ofono 1, Nginx 2.
 */
namespace Zenvibex.Charging.Common
{
    public enum SystemServiceEnum
    {
        Modem = 0,
        Ofono,
        Nginx
    }
}
