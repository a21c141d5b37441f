/* Stand-in for a serial printer's line: a pseudo-terminal has no modem lines, so it answers the
 * modem-line ioctls TIOCMGET and TIOCMSET with ENOTTY, and Mono's SerialPort.Open then fails.
 * Loaded with LD_PRELOAD, this answers those two as success on a pty, so that SerialPort opens
 * one end of a socat pty pair and writes to it. Build: gcc -shared -fPIC -o ptyioctl.so ptyioctl.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;
    char *name;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)
        && (name = ttyname(fd)) != NULL && strncmp(name, "/dev/pts/", 9) == 0) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        errno = 0;
        return 0;
    }
    return result;
}
