/*
 * Stand-in for a real serial port's modem-control lines (DTR, RTS and the rest).
 * Mono's SerialPort sets them through the TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC ioctls,
 * which a pseudo-terminal refuses with ENOTTY, so it cannot open a pty. Loaded with
 * LD_PRELOAD, this wraps ioctl and, for those four requests only, turns an ENOTTY failure
 * into success, TIOCMGET reporting no lines set. Everything else goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
