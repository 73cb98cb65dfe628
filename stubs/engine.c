/* Stand-in for ZSound's audio engine (ZSoundAPO.dll inside Windows Audio), which is not rebuilt
 * here. It maps the shared file EngineLink uses (making it full size when missing) and, every
 * 50 ms, reads the control block under its seqlock, plays the next block of raw 16-bit 48 kHz
 * stereo PCM from the file named by ZSOUND_PLAY (looping; silence when unset) through the config
 * (a gain of Boost dB, then a limiter at full scale) and publishes the status block under its
 * seqlock, stamped with the monotonic millisecond clock of GetTickCount64.
 * Usage: engine <path of engine.shm> */
#include <fcntl.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { SIZE = 4096, STATUS = 2048, RATE = 48000, CHANNELS = 2, FRAMES = RATE / 20 };

typedef struct { int32_t enabled, smart, room_on, measuring; float boost, bass, clarity, dialogue,
                 ambience, dynamics, noise, eq[10], room[10]; } Config;

static int64_t ticks(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

static float db(double x) { return x > 1e-6 ? (float)(20 * log10(x)) : -120.0f; }

/* Maps the file at path in folder dir, making both when missing and the file full size. */
static char *map(const char *path, const char *dir, struct stat *st) {
    mkdir(dir, 0777);
    int fd = open(path, O_RDWR | O_CREAT, 0666);
    if (fd < 0) return MAP_FAILED;
    char *m = fstat(fd, st) < 0 || (st->st_size < SIZE && ftruncate(fd, SIZE) < 0) ? MAP_FAILED
              : mmap(NULL, SIZE, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    return m;
}

int main(int argc, char **argv) {
    if (argc < 2) { fprintf(stderr, "usage: engine <engine.shm>\n"); return 2; }
    char dir[4096];
    snprintf(dir, sizeof dir, "%s", argv[1]);
    char *slash = strrchr(dir, '/');
    if (slash) *slash = 0; else strcpy(dir, ".");
    struct stat st;
    char *m = map(argv[1], dir, &st);
    if (m == MAP_FAILED) { perror(argv[1]); return 1; }
    const char *play = getenv("ZSOUND_PLAY");
    FILE *in = play && *play ? fopen(play, "rb") : NULL;
    static int16_t pcm[FRAMES * CHANNELS];
    Config cfg = { .enabled = 1 };

    for (;;) {
        /* Windows keeps a mapped file from being deleted; here it can go, so it comes back. */
        struct stat now_at;
        if (stat(argv[1], &now_at) < 0 || now_at.st_ino != st.st_ino) {
            char *again = map(argv[1], dir, &st);
            if (again != MAP_FAILED) { munmap(m, SIZE); m = again; }
        }
        int32_t *cseq = (int32_t *)(m + 8), *sseq = (int32_t *)(m + STATUS);
        int32_t seq = __atomic_load_n(cseq, __ATOMIC_ACQUIRE);
        if (!(seq & 1)) {
            Config c;
            memcpy(&c, m + 16, sizeof c);
            __atomic_thread_fence(__ATOMIC_ACQUIRE);
            if (__atomic_load_n(cseq, __ATOMIC_RELAXED) == seq && seq != 0) cfg = c;
        }

        size_t got = 0;
        while (in && got < FRAMES * CHANNELS) {
            size_t r = fread(pcm + got, 2, FRAMES * CHANNELS - got, in);
            if (r == 0) { if (ftell(in) < 4) break; rewind(in); }
            got += r;
        }
        memset(pcm + got, 0, (FRAMES * CHANNELS - got) * 2);

        double gain = cfg.enabled ? pow(10, cfg.boost / 20) : 1, sin = 0, peak = 0;
        for (int i = 0; i < FRAMES * CHANNELS; i++) {
            double x = pcm[i] / 32768.0;
            sin += x * x;
            if (fabs(x * gain) > peak) peak = fabs(x * gain);
        }
        double limit = cfg.enabled && peak > 1 ? 1 / peak : 1, sout = sin * gain * gain * limit * limit;
        float status[6] = { db(sqrt(sin / (FRAMES * CHANNELS))), db(sqrt(sout / (FRAMES * CHANNELS))), 0,
                            db(peak * limit), 0, -db(limit) };
        int64_t now = ticks();
        int32_t rate = RATE, channels = CHANNELS, active = cfg.enabled;

        int32_t s = __atomic_load_n(sseq, __ATOMIC_RELAXED);
        __atomic_store_n(sseq, s + 1, __ATOMIC_RELEASE);
        __atomic_thread_fence(__ATOMIC_SEQ_CST);
        memcpy(m + STATUS + 8, &now, 8);
        memcpy(m + STATUS + 16, status, 6 * 4);
        memcpy(m + STATUS + 40, &rate, 4);
        memcpy(m + STATUS + 44, &channels, 4);
        memcpy(m + STATUS + 48, &active, 4);
        __atomic_thread_fence(__ATOMIC_SEQ_CST);
        __atomic_store_n(sseq, s + 2, __ATOMIC_RELEASE);
        usleep(50000);
    }
}
