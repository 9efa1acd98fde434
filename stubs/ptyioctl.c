/*
 * Stand-in for a serial device's modem-control lines, preloaded (LD_PRELOAD) into the process
 * that runs Serial_Client on a pseudo-terminal pair made by socat. A pseudo-terminal has no
 * modem lines and refuses TIOCMBIS, TIOCMBIC, TIOCMGET and TIOCMSET, which Mono's SerialPort
 * sends when it opens a port; here those succeed on a pseudo-terminal (TIOCMGET reads no line
 * set). Every other call goes to the real ioctl as it is.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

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
    if (result == -1 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
