/*
 * Stand-in, off Windows only, for kernel32's WaitNamedPipe, reached through the dllmap in
 * CyvaVio.EikonBus.dll.config. Mono's named pipes on Linux are sockets at $TMPDIR (else /tmp) +
 * "/CoreFxPipe_" + the pipe's name. Waits up to the timeout in milliseconds (0: looks once) for
 * that socket to exist, and answers 1 (true) or 0 (false).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

int WaitNamedPipe(const char *namedPipeName, unsigned int timeOut)
{
    const char *prefix = "\\\\.\\pipe\\";
    const char *tmp = getenv("TMPDIR");
    char path[4096];
    struct stat st;
    unsigned long long waited = 0;

    if (strncmp(namedPipeName, prefix, strlen(prefix)) == 0)
        namedPipeName += strlen(prefix);
    snprintf(path, sizeof path, "%s/CoreFxPipe_%s", tmp && *tmp ? tmp : "/tmp", namedPipeName);

    for (;;) {
        if (stat(path, &st) == 0 && S_ISSOCK(st.st_mode))
            return 1;
        if (waited >= timeOut)
            return 0;
        usleep(10000);
        waited += 10;
    }
}
