/*
 * ptyshim.c - stand-in shim (LD_PRELOAD) so that Mono's System.IO.Ports.SerialPort
 * can open a pseudo terminal. The MCV device stand-in is reached over a socat pty
 * (e.g. socat pty,raw,echo=0,link=/dev/ttyUSB90 ...), and Mono's SerialPort.Open()
 * fails there with "Inappropriate ioctl for device" because a pty has no modem lines.
 *
 * This wraps ioctl(): TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC are made to succeed when
 * the real call fails with ENOTTY (TIOCMGET then reports 0, i.e. no lines set).
 * Every other request, and every call that does not fail with ENOTTY, is passed
 * through unchanged to the real ioctl found via dlsym(RTLD_NEXT, "ioctl").
 * It also wraps tcsetattr()/tcgetattr() so that a parity setting survives on a pty
 * (see below), for the stand-in to read with tcgetattr.
 *
 * Build: gcc -shared -fPIC -O2 -o libptyshim.so ptyshim.c -ldl
 * Use:   LD_PRELOAD=/path/to/libptyshim.so mono YourApp.exe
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
    int rc, saved_errno = errno;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if (!real_ioctl) {
        errno = ENOSYS;
        return -1;
    }

    rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET ||
         request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = saved_errno;
        return 0;
    }
    return rc;
}

/*
 * Parity on a pty: the Linux pty driver silently drops PARENB (pty_set_termios clears CSIZE|PARENB, sets CS8),
 * and glibc's tcsetattr then reports EINVAL (or succeeds, when the baud changed too), so Mono's SerialPort.Open with Parity.Even/Odd
 * fails on a pty whenever that leaves the settings otherwise unchanged. Here the EINVAL is
 * absorbed and the parity kept in CMSPAR, which the pty keeps (mark/space parity, never used
 * by the tool), so the other side of the pty (the MCV device stand-in) can read it with
 * tcgetattr; our tcgetattr shows PARENB again instead of the marker.
 */
#include <termios.h>
#include <string.h>

static int (*real_tcgetattr)(int, struct termios *);
static int (*real_tcsetattr)(int, int, const struct termios *);

static void resolve_termios(void)
{
    if (!real_tcgetattr)
        real_tcgetattr = (int (*)(int, struct termios *))dlsym(RTLD_NEXT, "tcgetattr");
    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
}

int tcgetattr(int fd, struct termios *t)
{
    int rc;
    resolve_termios();
    rc = real_tcgetattr(fd, t);
    if (rc == 0 && (t->c_cflag & CMSPAR) && !(t->c_cflag & PARENB)) {
        t->c_cflag |= PARENB;
        t->c_cflag &= ~CMSPAR;
    }
    return rc;
}

int tcsetattr(int fd, int act, const struct termios *t)
{
    int rc, saved_errno = errno;
    struct termios k, m;
    resolve_termios();
    rc = real_tcsetattr(fd, act, t);
    if ((rc != 0 && errno != EINVAL) || !(t->c_cflag & PARENB))
        return rc;
    if (real_tcgetattr(fd, &k) != 0 || (k.c_cflag & PARENB)) {
        if (rc != 0)
            errno = EINVAL;
        return rc;
    }
    /* a pty: everything but PARENB applied; mark the parity with CMSPAR (applied the same way) */
    m = *t;
    m.c_cflag |= CMSPAR;
    real_tcsetattr(fd, act, &m);
    if (real_tcgetattr(fd, &k) == 0 && (k.c_cflag & CMSPAR)) {
        errno = saved_errno;
        return 0;
    }
    errno = EINVAL;
    return -1;
}
