// Stand-in for the Windows print spooler (winspool.drv), for running Kiosk Bridge on Linux: jobs go to CUPS queues via lp.
#include <errno.h>
#include <spawn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef struct { char *pDocName, *pOutputFile, *pDataType; } DOCINFOA;
typedef struct { char *name; pid_t lp; int fd; } Printer;
enum { ERROR_INVALID_HANDLE = 6, ERROR_WRITE_FAULT = 29, ERROR_INVALID_LEVEL = 124,
       ERROR_INVALID_PRINTER_NAME = 1801, ERROR_INVALID_PRINTER_STATE = 1906 };
static int jobs;

static int fail(int code) { errno = code; return 0; }

// Runs argv with stdin from in (or /dev/null), stdout (and stderr for a query) to /dev/null; returns the pid or -1.
static pid_t run(char *const argv[], int in) {
    posix_spawn_file_actions_t fa; pid_t pid;
    posix_spawn_file_actions_init(&fa);
    if (in >= 0) posix_spawn_file_actions_adddup2(&fa, in, 0);
    else posix_spawn_file_actions_addopen(&fa, 0, "/dev/null", 0, 0);
    posix_spawn_file_actions_addopen(&fa, 1, "/dev/null", 1, 0);
    if (in < 0) posix_spawn_file_actions_adddup2(&fa, 1, 2);
    int rc = posix_spawnp(&pid, argv[0], &fa, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&fa);
    return rc ? -1 : pid;
}

static int reap(pid_t pid) {
    int st;
    while (waitpid(pid, &st, 0) < 0) if (errno != EINTR) return 0;
    return WIFEXITED(st) && WEXITSTATUS(st) == 0;
}

int OpenPrinterA(const char *name, void **handle, void *defaults __attribute__((unused))) {
    if (handle) *handle = NULL;
    if (!name || !*name || *name == '-' || !handle) return fail(ERROR_INVALID_PRINTER_NAME);
    pid_t pid = run((char *const[]){"lpstat", "-p", (char *)name, NULL}, -1);
    if (pid < 0 || !reap(pid)) return fail(ERROR_INVALID_PRINTER_NAME);
    Printer *p = calloc(1, sizeof *p);
    p->name = strdup(name); p->lp = -1; p->fd = -1;
    *handle = p;
    return 1;
}

int StartDocPrinterA(Printer *p, int level, const DOCINFOA *di) {
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (level != 1 || !di) return fail(ERROR_INVALID_LEVEL);
    if (p->lp >= 0) return fail(ERROR_INVALID_PRINTER_STATE);
    int sv[2];
    if (socketpair(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0, sv)) return fail(ERROR_INVALID_PRINTER_STATE);
    char *title = di->pDocName ? di->pDocName : "";
    p->lp = run((char *const[]){"lp", "-d", p->name, "-o", "raw", "-t", title, NULL}, sv[1]);
    close(sv[1]);
    if (p->lp < 0) { close(sv[0]); return fail(ERROR_INVALID_PRINTER_STATE); }
    shutdown(sv[0], SHUT_RD);
    p->fd = sv[0];
    return __atomic_add_fetch(&jobs, 1, __ATOMIC_RELAXED);
}

int StartPagePrinter(Printer *p) { return p ? (p->lp >= 0 ? 1 : fail(ERROR_INVALID_PRINTER_STATE)) : fail(ERROR_INVALID_HANDLE); }
int EndPagePrinter(Printer *p) { return StartPagePrinter(p); }

int WritePrinter(Printer *p, const char *buf, int count, int *written) {
    if (written) *written = 0;
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->lp < 0) return fail(ERROR_INVALID_PRINTER_STATE);
    int done = 0;
    while (done < count) {
        ssize_t n = send(p->fd, buf + done, count - done, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) { if (written) *written = done; return fail(ERROR_WRITE_FAULT); }
        done += n;
    }
    if (written) *written = done;
    return 1;
}

int EndDocPrinter(Printer *p) {
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->lp < 0) return fail(ERROR_INVALID_PRINTER_STATE);
    close(p->fd);
    int ok = reap(p->lp);
    p->lp = p->fd = -1;
    return ok ? 1 : fail(ERROR_INVALID_PRINTER_STATE);
}

int ClosePrinter(Printer *p) {
    if (!p) return fail(ERROR_INVALID_HANDLE);
    if (p->lp >= 0) EndDocPrinter(p);
    free(p->name); free(p);
    return 1;
}
