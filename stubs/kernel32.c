/* Stand-in for kernel32.dll's CreateFile on Linux, bound by the Mono dllmap in
 * stubs/ElreNix.exe.config. It opens the name (LPTn: and COMn: are links in the working folder)
 * for writing without blocking, and reports failures as the Win32 error codes that PortTester
 * reads: 2 not found, 5 busy or denied. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>

intptr_t CreateFile(const char *name, unsigned access, unsigned share, void *security,
                    unsigned disposition, unsigned flags, void *template_file)
{
    int fd = open(name, O_WRONLY | O_NONBLOCK | O_NOCTTY);
    if (fd >= 0)
        return fd;
    if (errno == ENOENT || errno == ENXIO || errno == ENODEV)
        errno = 2;
    else if (errno == EACCES || errno == EPERM || errno == EBUSY)
        errno = 5;
    return -1;
}
