/*
 * Stand-in for the modem-control lines of a serial device on this machine: Mono's SerialPort
 * sets DTR/RTS with modem-control ioctls, which a pty (as made by socat) refuses. Preloaded
 * (LD_PRELOAD), this library answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC on a pty with success
 * (TIOCMGET reports no line set) and hands every other ioctl on to the C library.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	const char *name;
	va_list args;
	void *arg;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	if (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) {
		name = ttyname(fd);
		if (name && strncmp(name, "/dev/pts/", 9) == 0) {
			if (request == TIOCMGET && arg)
				*(int *)arg = 0;
			return 0;
		}
	}
	return real_ioctl(fd, request, arg);
}
