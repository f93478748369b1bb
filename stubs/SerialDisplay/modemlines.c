/* Stand-in for a serial QR display's modem lines: Mono's SerialPort sets and reads them on open,
   which a pseudo-terminal refuses. Loaded with LD_PRELOAD, this answers those ioctls with success
   and hands every other ioctl on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
  va_list args;
  va_start(args, request);
  void *arg = va_arg(args, void *);
  va_end(args);
  if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
    return 0;
  static int (*real_ioctl)(int, unsigned long, void *);
  if (!real_ioctl)
    real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
  return real_ioctl(fd, request, arg);
}
