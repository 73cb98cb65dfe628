/* Stand-in for the Windows API exports ZSound and Setup import from user32.dll, kernel32.dll and
 * winmm.dll, built as libuser32.so, libkernel32.so and libwinmm.so for Mono. The microphone
 * (waveIn) reads raw 16-bit PCM from the file named by ZSOUND_MIC, looping, at the rate asked
 * for; with ZSOUND_MIC unset there is no microphone and opening fails. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

int SetProcessDPIAware(void) { return 1; }

/* Milliseconds of the monotonic clock; the engine stand-in stamps its status with the same. */
int64_t GetTickCount64(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static void utf8(const uint16_t *w, char *out, size_t n) {
    size_t o = 0;
    for (; *w && o + 4 < n; w++) {
        unsigned c = *w;
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 63); }
        else { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 63); out[o++] = 0x80 | (c & 63); }
    }
    out[o] = 0;
}

/* No restart comes here to finish a delayed move, so it is done at once: a null target deletes. */
int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags) {
    char a[4096], b[4096];
    (void)flags;
    utf8(from, a, sizeof a);
    if (!to) return unlink(a) == 0;
    utf8(to, b, sizeof b);
    return rename(a, b) == 0;
}

typedef struct { int16_t tag, channels; int32_t rate, bytes_per_sec; int16_t align, bits, size; } WAVEFORMATEX;
typedef struct hdr { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops;
                     struct hdr *next; uintptr_t reserved; } WAVEHDR;
enum { DONE = 1, PREPARED = 2, INQUEUE = 16, QUEUE = 64 };

typedef struct {
    FILE *f;
    int bytes_per_sec, running, stop;
    WAVEHDR *queue[QUEUE];
    int head, count;
    pthread_mutex_t lock;
    pthread_t thread;
} Mic;

/* Fills the queued buffers in order, each after as long as its sound lasts. */
static void *record(void *arg) {
    Mic *m = arg;
    for (;;) {
        pthread_mutex_lock(&m->lock);
        WAVEHDR *h = m->stop || !m->count ? NULL : m->queue[m->head];
        int stop = m->stop;
        pthread_mutex_unlock(&m->lock);
        if (stop) return NULL;
        if (!h) { usleep(5000); continue; }
        usleep((useconds_t)((double)h->length / m->bytes_per_sec * 1e6));
        size_t got = 0;
        while (got < h->length) {
            size_t r = fread(h->data + got, 1, h->length - got, m->f);
            if (r == 0) { if (ftell(m->f) == 0) break; rewind(m->f); }
            got += r;
        }
        pthread_mutex_lock(&m->lock);
        if (!m->stop && m->count && m->queue[m->head] == h) {
            h->recorded = got;
            __atomic_store_n(&h->flags, (h->flags & ~INQUEUE) | DONE, __ATOMIC_RELEASE);
            m->head = (m->head + 1) % QUEUE;
            m->count--;
        }
        pthread_mutex_unlock(&m->lock);
    }
}

int waveInOpen(Mic **out, unsigned device, WAVEFORMATEX *fmt, uintptr_t cb, uintptr_t inst, unsigned flags) {
    const char *path = getenv("ZSOUND_MIC");
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    (void)device; (void)cb; (void)inst; (void)flags;
    if (!f) return 2;                               /* MMSYSERR_BADDEVICEID */
    Mic *m = calloc(1, sizeof *m);
    m->f = f;
    m->bytes_per_sec = fmt->bytes_per_sec;
    pthread_mutex_init(&m->lock, NULL);
    *out = m;
    return 0;
}

int waveInPrepareHeader(Mic *m, WAVEHDR *h, unsigned size) { (void)m; (void)size; h->flags = PREPARED; return 0; }
int waveInUnprepareHeader(Mic *m, WAVEHDR *h, unsigned size) { (void)m; (void)size; h->flags &= ~PREPARED; return 0; }

int waveInAddBuffer(Mic *m, WAVEHDR *h, unsigned size) {
    (void)size;
    pthread_mutex_lock(&m->lock);
    int ok = m->count < QUEUE;
    if (ok) {
        h->flags = (h->flags & ~DONE) | INQUEUE;
        h->recorded = 0;
        m->queue[(m->head + m->count++) % QUEUE] = h;
    }
    pthread_mutex_unlock(&m->lock);
    return ok ? 0 : 11;                             /* MMSYSERR_INVALPARAM */
}

int waveInStart(Mic *m) {
    if (!m->running) m->running = pthread_create(&m->thread, NULL, record, m) == 0;
    return 0;
}

/* Stops recording and hands every queued buffer back as done. */
int waveInReset(Mic *m) {
    pthread_mutex_lock(&m->lock);
    m->stop = 1;
    for (; m->count; m->count--, m->head = (m->head + 1) % QUEUE)
        m->queue[m->head]->flags = (m->queue[m->head]->flags & ~INQUEUE) | DONE;
    pthread_mutex_unlock(&m->lock);
    if (m->running) pthread_join(m->thread, NULL);
    m->running = 0;
    m->stop = 0;
    return 0;
}

int waveInClose(Mic *m) {
    waveInReset(m);
    fclose(m->f);
    pthread_mutex_destroy(&m->lock);
    free(m);
    return 0;
}
