/*
 * Stand-in for a serial port's modem-control lines, loaded with LD_PRELOAD. A pseudo-terminal has
 * no DTR, RTS or CTS, so the kernel refuses TIOCMBIS, TIOCMBIC, TIOCMSET and TIOCMGET on it, and
 * Mono's SerialPort then fails to open it. Where the device refuses one of these, the call
 * succeeds here with no line set; every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result < 0 && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
