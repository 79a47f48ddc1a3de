// Stand-in for the Windows multimedia (MCI) sound device in winmm.dll, for running Kiosk Bridge on Linux:
// "playing" a file appends its path to $STUB_RECORD_DIR/winmm.log.
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

enum { OK = 0, UNRECOGNIZED_KEYWORD = 259, UNRECOGNIZED_COMMAND = 261, INVALID_DEVICE_NAME = 263,
       MISSING_COMMAND_STRING = 267, HARDWARE = 262, FILE_NOT_FOUND = 275, DUPLICATE_ALIAS = 289, MAX_TOKENS = 16 };
typedef struct Dev { char *alias, *path; struct Dev *next; } Dev;
static Dev *devs;
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;

// Splits s in place into words; a "double-quoted" word may hold spaces.
static int split(char *s, char **tok) {
    int n = 0;
    while (n < MAX_TOKENS) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        char end = ' ';
        if (*s == '"') { end = '"'; s++; }
        tok[n++] = s;
        while (*s && *s != end && !(end == ' ' && *s == '\t')) s++;
        if (*s) *s++ = 0;
    }
    return n;
}

static Dev **find(const char *alias) {
    Dev **d = &devs;
    while (*d && strcasecmp((*d)->alias, alias)) d = &(*d)->next;
    return d;
}

static void drop(Dev **d) { Dev *x = *d; *d = x->next; free(x->alias); free(x->path); free(x); }

static int record(const char *path) {
    const char *env = getenv("STUB_RECORD_DIR");
    char dir[4096], file[4200];
    snprintf(dir, sizeof dir, "%s", env && *env ? env : "/tmp/kiosk-stubs");
    for (char *c = dir + 1; ; c++)
        if (*c == '/' || !*c) { char k = *c; *c = 0; mkdir(dir, 0777); if (!(*c = k)) break; }
    snprintf(file, sizeof file, "%s/winmm.log", dir);
    FILE *f = fopen(file, "a");
    if (!f) return HARDWARE;
    fprintf(f, "%s\n", path);
    fclose(f);
    return OK;
}

static int run(int n, char **t) {
    if (n == 0) return MISSING_COMMAND_STRING;
    if (n == MAX_TOKENS) return UNRECOGNIZED_KEYWORD;
    if (!strcasecmp(t[0], "open") && n >= 2) {
        const char *alias = t[1];
        for (int i = 2; i < n; i += 2) {
            if (i + 1 >= n || (strcasecmp(t[i], "type") && strcasecmp(t[i], "alias"))) return UNRECOGNIZED_KEYWORD;
            if (!strcasecmp(t[i], "alias")) alias = t[i + 1];
        }
        if (access(t[1], F_OK)) return FILE_NOT_FOUND;
        if (*find(alias)) return DUPLICATE_ALIAS;
        Dev *d = malloc(sizeof *d);
        d->alias = strdup(alias); d->path = strdup(t[1]); d->next = devs; devs = d;
        return OK;
    }
    if (!strcasecmp(t[0], "play") && n >= 2) {
        if (n > 3 || (n == 3 && strcasecmp(t[2], "wait"))) return UNRECOGNIZED_KEYWORD;
        Dev *d = *find(t[1]);
        return d ? record(d->path) : INVALID_DEVICE_NAME;
    }
    if (!strcasecmp(t[0], "close") && n == 2) {
        Dev **d = find(t[1]);
        if (!*d) return INVALID_DEVICE_NAME;
        drop(d);
        return OK;
    }
    return UNRECOGNIZED_COMMAND;
}

int mciSendStringA(const char *command, char *ret, int retLen, void *hwnd __attribute__((unused))) {
    if (ret && retLen > 0) *ret = 0;
    if (!command) return MISSING_COMMAND_STRING;
    char *buf = strdup(command), *tok[MAX_TOKENS];
    pthread_mutex_lock(&mu);
    int rc = run(split(buf, tok), tok);
    pthread_mutex_unlock(&mu);
    free(buf);
    return rc;
}
