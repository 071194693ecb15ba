/* Stands in for the maker's resident assistant program, MouseAssistant.exe, which the release-notes step
 * looks for and uninstalls (see README.md, "Stand-ins"). Run plainly it stays running; run with /Uninstall
 * it ends the running copies started from its own file and exits. */
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], link[64], other[PATH_MAX];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (argc < 2 || strcmp(argv[1], "/Uninstall") != 0) {
        for (;;)
            pause();
    }
    if (n < 0)
        return 1;
    self[n] = 0;

    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && (entry = readdir(proc))) {
        int pid = atoi(entry->d_name);
        snprintf(link, sizeof link, "/proc/%d/exe", pid);
        if (pid <= 0 || pid == getpid() || (n = readlink(link, other, sizeof other - 1)) < 0)
            continue;
        other[n] = 0;
        if (strcmp(other, self) == 0)
            kill(pid, SIGTERM);
    }
    if (proc)
        closedir(proc);
    return 0;
}
