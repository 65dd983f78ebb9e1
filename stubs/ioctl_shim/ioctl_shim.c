/*
 * Test-only LD_PRELOAD shim for serial lines made of socat pseudo-terminals.
 * Mono's SerialPort.Open sets the DTR/RTS modem lines, which a pty refuses with ENOTTY
 * ("Inappropriate ioctl for device"). Where the real ioctl fails that way for the modem-line
 * requests, this answers success (and no signals for TIOCMGET); every other call is passed on.
 * Build: gcc -shared -fPIC -o ioctl_shim.so ioctl_shim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return ret;
}
