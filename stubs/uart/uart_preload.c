/* Stand-in for a UART driver's modem-line support on pseudo-terminals: preloaded into the test
 * process (LD_PRELOAD), it answers the modem-line ioctls (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC)
 * that a pty refuses, keeping each descriptor's line bits itself. Every other call, and these
 * calls on a real serial port, go on to the C library unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
  static int (*real)(int, unsigned long, ...);
  va_list ap;
  va_start(ap, request);
  void *arg = va_arg(ap, void *);
  va_end(ap);
  if (!real)
    real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
  int rc = real(fd, request, arg);
  int modem = request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC;
  if (rc == 0 || !modem || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= 1024 || !isatty(fd))
    return rc;
  int *bits = arg;
  if (request == TIOCMGET)
    *bits = lines[fd];
  else if (request == TIOCMSET)
    lines[fd] = *bits;
  else if (request == TIOCMBIS)
    lines[fd] |= *bits;
  else
    lines[fd] &= ~*bits;
  errno = 0;
  return 0;
}
