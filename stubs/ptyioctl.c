/* Stand-in for a USB serial port's modem lines (DTR/RTS), preloaded into mono with LD_PRELOAD:
   a pty answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC with ENOTTY, which makes Mono's SerialPort.Open fail.
   Where the kernel says ENOTTY to one of these four, this answers success (TIOCMGET: no lines set). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, request, arg);
    if (r < 0 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
