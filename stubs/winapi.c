/* Stand-in for the Windows API that Processor.cs calls: built into libkernel32.so, libuser32.so
   and libwininet.so, where Mono looks for kernel32.dll, user32.dll and wininet.dll. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

void *GetConsoleWindow(void) { return NULL; }

int ShowWindow(void *hWnd, int nCmdShow) { return 0; }

/* Connected while a network interface other than loopback is up. */
int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *i;
    int up = 0;
    *flags = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (i = list; i != NULL; i = i->ifa_next)
        if ((i->ifa_flags & IFF_UP) && !(i->ifa_flags & IFF_LOOPBACK))
            up = 1;
    freeifaddrs(list);
    return up;
}
