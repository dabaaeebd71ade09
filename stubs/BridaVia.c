/* Stand-in for GaldeVio Studio (BridaVia.exe), which is not part of this repository.
 * It does nothing but stay open until it is ended, as the program does, so that the setup can
 * see it running from its folder. It is native on purpose: under Mono a managed process reports
 * mono itself as its main module, while a native one reports its own path. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
