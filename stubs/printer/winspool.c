/*
 * Stand-in for the receipt/page printer device: a tiny winspool.Drv for Mono.
 *
 * Exports the seven functions that src/Helpers/RawPrinterHelper.cs P/Invokes
 * (OpenPrinterA, StartDocPrinterA, StartPagePrinter, WritePrinter,
 * EndPagePrinter, EndDocPrinter, ClosePrinter). A document's bytes are kept in
 * memory and handed to CUPS at EndDocPrinter with `lp -d <printer> -o raw`.
 * OpenPrinterA fails, as on Windows, when CUPS has no such queue.
 * The app's .config maps it: <dllmap dll="winspool.Drv" target="libwinspool.so"/>.
 *
 * Build: gcc -shared -fPIC -O2 -o libwinspool.so winspool.c
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;  /* Win32 BOOL: what Mono marshals a bool return as */

typedef struct {   /* DOCINFOA, level 1 (CharSet.Ansi: UTF-8 strings under Mono) */
    const char *pDocName;
    const char *pOutputFile;
    const char *pDataType;
} DOCINFOA;

typedef struct {
    intptr_t id;               /* handle value given to the caller; 0 = free slot */
    char printer[256];
    char title[256];
    int in_doc;
    unsigned char *buf;
    size_t len, cap;
} Job;

#define SLOTS 32
static Job slots[SLOTS];
static intptr_t next_id = 1;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Job *find(void *h)
{
    for (int i = 0; i < SLOTS; i++)
        if (slots[i].id != 0 && slots[i].id == (intptr_t)h) return &slots[i];
    errno = EBADF;
    return NULL;
}

/* Runs argv with `data` on its stdin, stdout (and stderr if quiet) to /dev/null; returns the exit status or -1. */
static int run(char *const argv[], const unsigned char *data, size_t len, int quiet)
{
    int fd[2];
    if (pipe(fd) != 0) return -1;
    pid_t pid = fork();
    if (pid < 0) { close(fd[0]); close(fd[1]); return -1; }
    if (pid == 0) {
        dup2(fd[0], 0);
        close(fd[0]); close(fd[1]);
        int dn = open("/dev/null", O_WRONLY);
        if (dn >= 0) { dup2(dn, 1); if (quiet) dup2(dn, 2); }
        execvp(argv[0], argv);
        _exit(127);
    }
    close(fd[0]);
    while (len > 0) {
        ssize_t n = write(fd[1], data, len);
        if (n < 0) { if (errno == EINTR) continue; break; }
        data += n; len -= (size_t)n;
    }
    close(fd[1]);
    int status;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR) return -1;
    return WIFEXITED(status) ? WEXITSTATUS(status) : -1;
}

BOOL OpenPrinterA(const char *name, void **phPrinter, void *pDefault)
{
    (void)pDefault;
    if (phPrinter) *phPrinter = NULL;
    if (!name || !*name || !phPrinter || strlen(name) >= sizeof slots[0].printer) { errno = EINVAL; return 0; }

    char *check[] = { "lpstat", "-p", (char *)name, NULL };
    if (run(check, NULL, 0, 1) != 0) { errno = ENOENT; return 0; }  /* no such CUPS queue */

    pthread_mutex_lock(&lock);
    Job *j = NULL;
    for (int i = 0; i < SLOTS && !j; i++)
        if (slots[i].id == 0) j = &slots[i];
    if (j) {
        memset(j, 0, sizeof *j);
        j->id = next_id++;
        strcpy(j->printer, name);
        *phPrinter = (void *)j->id;
    }
    pthread_mutex_unlock(&lock);
    if (!j) { errno = EMFILE; return 0; }
    return 1;
}

BOOL ClosePrinter(void *h)
{
    pthread_mutex_lock(&lock);
    Job *j = find(h);
    if (j) { free(j->buf); memset(j, 0, sizeof *j); }
    pthread_mutex_unlock(&lock);
    return j != NULL;
}

intptr_t StartDocPrinterA(void *h, int level, const DOCINFOA *di)
{
    pthread_mutex_lock(&lock);
    Job *j = find(h);
    intptr_t r = 0;
    if (j && !j->in_doc) {
        j->in_doc = 1;
        j->len = 0;
        const char *t = (level == 1 && di && di->pDocName) ? di->pDocName : "RAW job";
        strncpy(j->title, t, sizeof j->title - 1);
        j->title[sizeof j->title - 1] = 0;
        r = j->id;              /* "job id": any non-zero value */
    }
    pthread_mutex_unlock(&lock);
    return r;
}

BOOL StartPagePrinter(void *h)
{
    pthread_mutex_lock(&lock);
    Job *j = find(h);
    BOOL ok = j && j->in_doc;
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL EndPagePrinter(void *h) { return StartPagePrinter(h); }

BOOL WritePrinter(void *h, const void *pBuf, int count, int *written)
{
    if (written) *written = 0;
    if (count < 0 || (count > 0 && !pBuf)) { errno = EINVAL; return 0; }
    pthread_mutex_lock(&lock);
    Job *j = find(h);
    BOOL ok = 0;
    if (j && j->in_doc) {
        size_t need = j->len + (size_t)count;
        if (need > j->cap) {
            size_t cap = j->cap ? j->cap : 4096;
            while (cap < need) cap *= 2;
            unsigned char *nb = realloc(j->buf, cap);
            if (nb) { j->buf = nb; j->cap = cap; }
        }
        if (need <= j->cap) {
            if (count) memcpy(j->buf + j->len, pBuf, (size_t)count);
            j->len = need;
            if (written) *written = count;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

BOOL EndDocPrinter(void *h)
{
    /* Take the document out of the slot, then run lp without holding the lock. */
    pthread_mutex_lock(&lock);
    Job *j = find(h);
    if (!j || !j->in_doc) { pthread_mutex_unlock(&lock); return 0; }
    char printer[256], title[256];
    strcpy(printer, j->printer);
    strcpy(title, j->title);
    unsigned char *buf = j->buf;
    size_t len = j->len;
    j->buf = NULL; j->len = j->cap = 0; j->in_doc = 0;
    pthread_mutex_unlock(&lock);

    char *lp[] = { "lp", "-d", printer, "-o", "raw", "-t", title, NULL };
    int rc = len ? run(lp, buf, len, 0) : 0;   /* an empty document prints nothing */
    free(buf);
    return rc == 0;
}
