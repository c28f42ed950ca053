/* Stand-in for wininet.dll's InternetGetConnectedState, which the plugin's WebSocketService calls
 * (Linux has no wininet). Built as libwininet.so beside the plugin, where Mono's library probing
 * finds it. Reports a connection when a network interface other than loopback is up. */
#include <stddef.h>
#include <ifaddrs.h>
#include <net/if.h>

int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *interfaces, *item;
    int connected = 0;
    (void)reserved;
    if (getifaddrs(&interfaces) != 0)
        return 0;
    for (item = interfaces; item != NULL; item = item->ifa_next)
        if ((item->ifa_flags & IFF_UP) && !(item->ifa_flags & IFF_LOOPBACK))
            connected = 1;
    freeifaddrs(interfaces);
    if (description != NULL)
        *description = 0;
    return connected;
}
