/* Stand-in for the Windows shell's URL handling (a browser, and Content Manager for acmanager://
 * links). Under Debian's Mono, Process.Start(url) never runs a URL handler: loaded with LD_PRELOAD,
 * this library lets paths that hold "://" pass access()/stat() and turns execve() of such a path
 * into a run of $PITLANE_OPEN_URL (stubs/open-url) with the URL, from its scheme on. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* The URL inside a path such as "/work/dir/https://host/x", or NULL. */
static const char *url_in(const char *path)
{
    const char *sep = path ? strstr(path, "://") : NULL;
    if (!sep) return NULL;
    while (sep > path && ((sep[-1] >= 'a' && sep[-1] <= 'z') || (sep[-1] >= 'A' && sep[-1] <= 'Z'))) sep--;
    return sep;
}

static int fake_stat(struct stat *st)
{
    memset(st, 0, sizeof *st);
    st->st_mode = S_IFREG | 0755;
    return 0;
}

int access(const char *path, int mode)
{
    static int (*real)(const char *, int);
    if (url_in(path)) return 0;
    if (!real) real = dlsym(RTLD_NEXT, "access");
    return real(path, mode);
}

int stat(const char *path, struct stat *st)
{
    static int (*real)(const char *, struct stat *);
    if (url_in(path)) return fake_stat(st);
    if (!real) real = dlsym(RTLD_NEXT, "stat");
    return real(path, st);
}

int __xstat(int ver, const char *path, struct stat *st)
{
    static int (*real)(int, const char *, struct stat *);
    if (url_in(path)) return fake_stat(st);
    if (!real) real = dlsym(RTLD_NEXT, "__xstat");
    return real(ver, path, st);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*real)(const char *, char *const[], char *const[]);
    const char *url = url_in(path);
    if (!real) real = dlsym(RTLD_NEXT, "execve");
    if (url) {
        char *handler = getenv("PITLANE_OPEN_URL");
        char *args[] = { handler, (char *)url, NULL };
        if (!handler) { errno = ENOENT; return -1; }
        return real(handler, args, envp);
    }
    return real(path, argv, envp);
}
