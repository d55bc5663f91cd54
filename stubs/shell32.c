/* Stand-in for Windows' ShellExecute of a URL (shell32), i.e. Process.Start(url) with
 * UseShellExecute = true, which on Windows opens the URL in the default browser.
 *
 * Why: Mono 6.8 cannot shell-execute a URL. It treats the URL as a program name, looks it up as
 * a file under the current directory and every PATH directory ("<dir>/https://host/..."),
 * with access() and stat(), and on success fork()s and execve()s it; it also tries
 * xdg-open, but never gets to run it, so Process.Start throws "Cannot find the specified file".
 *
 * This LD_PRELOAD library answers those lookups for a path in which "http://" or "https://"
 * follows an absolute directory prefix as "an executable file", and turns the exec of such a
 * path into "$BROWSER <url>" (the URL passed intact as one argument). Everything else, including
 * a bare URL with no directory prefix, goes to the real libc function.
 * Built and preloaded (into the program's Mono processes only) by stubs/env.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* The URL inside "<absolute dir>/http(s)://...", or NULL. */
static const char *url_in_path(const char *p)
{
    if (!p || p[0] != '/')
        return NULL;
    const char *sep = strstr(p, "://");
    if (!sep)
        return NULL;
    const char *u;
    if (sep - p >= 5 && strncmp(sep - 5, "https", 5) == 0)
        u = sep - 5;
    else if (sep - p >= 4 && strncmp(sep - 4, "http", 4) == 0)
        u = sep - 4;
    else
        return NULL;
    if (u == p || u[-1] != '/')
        return NULL;
    return u;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name)

static void fake_stat(struct stat *st)
{
    memset(st, 0, sizeof *st);
    st->st_mode = S_IFREG | 0755;
    st->st_nlink = 1;
    st->st_uid = getuid();
    st->st_gid = getgid();
    st->st_blksize = 4096;
}

int access(const char *path, int mode)
{
    REAL(access);
    if (url_in_path(path))
        return 0;
    return real(path, mode);
}

int stat(const char *path, struct stat *st)
{
    REAL(stat);
    if (url_in_path(path)) { fake_stat(st); return 0; }
    return real(path, st);
}

/* exec of "<dir>/https://..." → execve($BROWSER, [$BROWSER, url], envp) */
int execve(const char *path, char *const argv[], char *const envp[])
{
    REAL(execve);
    const char *url = url_in_path(path);
    if (!url)
        return real(path, argv, envp);
    const char *browser = getenv("BROWSER");
    if (!browser || !*browser) {
        fprintf(stderr, "shell32 stand-in: BROWSER is not set, cannot open %s\n", url);
        errno = ENOENT;
        return -1;
    }
    char *browser_argv[] = { (char *)browser, (char *)url, NULL };
    return real(browser, browser_argv, envp);
}
