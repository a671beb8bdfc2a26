/* Stand-in for a serial cable's modem-control lines on a pseudo-terminal (socat pty).
 * A pty has no DTR/RTS/CTS/DSR/CD, so TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail there with
 * ENOTTY and Mono's SerialPort.Open gives up. Loaded with LD_PRELOAD, this wraps ioctl: where
 * the real call fails with ENOTTY on a terminal, it keeps DTR/RTS per descriptor as set and
 * reports them with CTS, DSR and CD raised, as a cable to a powered device would.
 * Build: gcc -shared -fPIC -o serialcable.so serialcable.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAXFD 4096
static int lines[MAXFD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r != -1 || errno != ENOTTY || fd < 0 || fd >= MAXFD)
        return r;
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
        return r;
    if (!isatty(fd)) {
        errno = ENOTTY;
        return r;
    }

    int *bits = (int *)arg;
    switch (request) {
    case TIOCMGET: *bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD; break;
    case TIOCMSET: lines[fd] = *bits & (TIOCM_DTR | TIOCM_RTS); break;
    case TIOCMBIS: lines[fd] |= *bits & (TIOCM_DTR | TIOCM_RTS); break;
    case TIOCMBIC: lines[fd] &= ~*bits; break;
    }
    return 0;
}
