/*
 * Stand-in for the modem control lines of a real serial port (the glove receiver's USB serial
 * port). A pty made by socat has no DTR/RTS lines and refuses the modem-line ioctls, which
 * .NET's SerialPort uses when DtrEnable/RtsEnable are set. Loaded with LD_PRELOAD into the
 * process that opens the port, this shim makes TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC succeed on
 * a pty slave, keeping the line bits per descriptor; every other call is passed through.
 *
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FD 1024

static int lines[MAX_FD];

/* Unix98 pty slaves (/dev/pts/N) use majors 136-143. */
static int is_pty_slave(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || !is_pty_slave(fd))
        return rc;

    switch (request)
    {
    case TIOCMGET: *(int *)arg = lines[fd]; break;
    case TIOCMSET: lines[fd] = *(int *)arg; break;
    case TIOCMBIS: lines[fd] |= *(int *)arg; break;
    case TIOCMBIC: lines[fd] &= ~*(int *)arg; break;
    default: return rc;
    }
    errno = 0;
    return 0;
}
