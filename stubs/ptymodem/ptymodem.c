/*
 * Stand-in for the modem-control lines (DTR, RTS, CTS, DSR, CD, RI) of a serial port, for a Linux
 * pseudo-terminal that serves in place of one (e.g. a socat pty pair), under Mono.
 *
 * Mono's SerialPort.Open always sets the DTR line (and RTS unless an RTS handshake is chosen)
 * through ioctl TIOCMGET/TIOCMSET. A pseudo-terminal has no modem lines: the kernel answers ENOTTY,
 * which Mono 6.8 takes as a failure ("Inappropriate ioctl for device"), so no pty can be opened.
 * Loaded with LD_PRELOAD, this library answers the modem-line requests (TIOCMGET, TIOCMSET,
 * TIOCMBIS, TIOCMBIC) for a terminal that has no such lines, keeping the line state of each
 * descriptor. Every other request, and every request on a real serial port, goes to libc unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libptymodem.so ptymodem.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptymodem.so mono Program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAX_FD 4096

/* Modem-line state of each descriptor (TIOCM_* bits). */
static int lines[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    void *arg;
    int result;
    int *value;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    }

    result = real_ioctl(fd, request, arg);

    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= MAX_FD || arg == NULL)
    {
        return result;
    }
    if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
    {
        return result;
    }
    /* Only a terminal without modem lines; ENOTTY on anything else stays an error. */
    if (!isatty(fd))
    {
        errno = ENOTTY;
        return result;
    }

    value = (int *)arg;
    switch (request)
    {
        case TIOCMGET:
            *value = lines[fd];
            break;
        case TIOCMSET:
            lines[fd] = *value;
            break;
        case TIOCMBIS:
            lines[fd] |= *value;
            break;
        case TIOCMBIC:
            lines[fd] &= ~*value;
            break;
    }
    return 0;
}
