/* Stands in for the modem-control lines of a real serial port: preloaded so that Mono's
   System.IO.Ports can open a pseudo-terminal, which has no DTR/RTS/CTS/DSR/CD lines. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

/* The lines as a connected device would show them; DTR and RTS follow what the program sets. */
static int lines = TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result, error;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);

	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	error = errno;

	/* Only a terminal that refuses the modem-signal requests gets the stand-in lines. */
	if (result == -1 && (error == ENOTTY || error == EINVAL) && isatty(fd))
	{
		int *value = (int *)arg;

		switch (request)
		{
		case TIOCMGET:
			*value = lines;
			return 0;
		case TIOCMSET:
			lines = (lines & ~(TIOCM_DTR | TIOCM_RTS)) | (*value & (TIOCM_DTR | TIOCM_RTS));
			return 0;
		case TIOCMBIS:
			lines |= *value & (TIOCM_DTR | TIOCM_RTS);
			return 0;
		case TIOCMBIC:
			lines &= ~(*value & (TIOCM_DTR | TIOCM_RTS));
			return 0;
		}
	}
	errno = error;
	return result;
}
