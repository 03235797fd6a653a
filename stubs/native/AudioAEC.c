/* Plain stand-in for AudioAEC (the native echo canceller): no model runs, the microphone passes through. Mic
   chunks are resampled (linearly) to 16 kHz mono and read back as they went in; reference audio is accepted and
   only measured. Stats report the levels of what passed through; DumpRecent writes the recent output as a WAV. */

#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

#define OK 0
#define E_STATE (-3)
#define RATE 16000
#define FRAME_SAMPLES 160            /* 10 ms at 16 kHz */
#define QUEUE_SECONDS 10             /* unread output kept; older audio is dropped */
#define HISTORY_SECONDS 60           /* output kept for DumpRecent */

typedef struct {
    int running;
    int delayMs;
    int delayLocked;
    float erleDb;
    float micLevelDb;
    float outLevelDb;
    float refLevelDb;
    int64_t framesProcessed;
    int64_t framesDropped;
    float msPerFrame;
    int refDriftMs;
    int gatePercent;
    int micDroppedMs;
} Stats;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char lastError[4200] = "";
static int running, micRate, refRate;
static double micPos, refPos;        /* resampler phase, input samples */
static float micPrev;
static int micHavePrev;
static float queue[RATE * QUEUE_SECONDS];
static int qHead, qLen;
static float history[RATE * HISTORY_SECONDS];
static int hPos, hLen;
static int64_t outSamples, droppedSamples;
static float micLevel = -120, refLevel = -120;

static float level_db(const float *s, int n)
{
    if (n <= 0) return -120;
    double sum = 0;
    for (int i = 0; i < n; i++) sum += (double)s[i] * s[i];
    double rms = sqrt(sum / n);
    return rms > 1e-6 ? (float)(20 * log10(rms)) : -120.0f;
}

static void clear_state(void)
{
    micPos = refPos = 0;
    micPrev = 0;
    micHavePrev = 0;
    qHead = qLen = 0;
    hPos = hLen = 0;
    outSamples = droppedSamples = 0;
    micLevel = refLevel = -120;
}

static void emit(float v)
{
    const int qCap = RATE * QUEUE_SECONDS, hCap = RATE * HISTORY_SECONDS;
    if (qLen == qCap) { /* nobody reads: the oldest unread sample is dropped */
        qHead = (qHead + 1) % qCap;
        qLen--;
        droppedSamples++;
    }
    queue[(qHead + qLen) % qCap] = v;
    qLen++;
    history[hPos] = v;
    hPos = (hPos + 1) % hCap;
    if (hLen < hCap) hLen++;
    outSamples++;
}

static int start(const char *modelPath, int mic, int ref)
{
    (void)modelPath; /* no model is loaded: the engine passes the microphone through */
    if (mic <= 0) {
        snprintf(lastError, sizeof lastError, "invalid mic rate %d", mic);
        return E_STATE;
    }
    pthread_mutex_lock(&lock);
    clear_state();
    micRate = mic;
    refRate = ref;
    running = 1;
    lastError[0] = 0;
    pthread_mutex_unlock(&lock);
    return OK;
}

EXPORT int AudioAEC_Start(const char *modelPath, int rate) { return start(modelPath, rate, 0); }

EXPORT int AudioAEC_StartWithExternalReference(const char *modelPath, int rate, int referenceRate)
{
    return start(modelPath, rate, referenceRate);
}

EXPORT int AudioAEC_PushReference(const float *samples, int count)
{
    if (!running || refRate <= 0) return E_STATE;
    if (samples && count > 0) {
        pthread_mutex_lock(&lock);
        refLevel = level_db(samples, count);
        pthread_mutex_unlock(&lock);
    }
    return OK;
}

EXPORT void AudioAEC_Stop(void)
{
    pthread_mutex_lock(&lock);
    running = 0;
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioAEC_IsRunning(void) { return running; }

/* Resamples the chunk to 16 kHz (linear) and queues it as the cleaned output. */
EXPORT int AudioAEC_PushMic(const float *samples, int count)
{
    if (!running) return E_STATE;
    if (!samples || count <= 0) return OK;
    pthread_mutex_lock(&lock);
    micLevel = level_db(samples, count);
    double step = (double)micRate / RATE;
    while (micPos < count) {
        int i = (int)floor(micPos);
        double frac = micPos - i;
        float a = i < 0 ? (micHavePrev ? micPrev : samples[0]) : samples[i];
        float b = i < 0 ? samples[0] : (i + 1 < count ? samples[i + 1] : samples[i]);
        emit((float)(a + (b - a) * frac));
        micPos += step;
    }
    micPos -= count;
    micPrev = samples[count - 1];
    micHavePrev = 1;
    pthread_mutex_unlock(&lock);
    return OK;
}

EXPORT int AudioAEC_Read(float *outBuf, int maxSamples)
{
    if (!outBuf || maxSamples <= 0) return 0;
    pthread_mutex_lock(&lock);
    const int qCap = RATE * QUEUE_SECONDS;
    int n = qLen < maxSamples ? qLen : maxSamples;
    for (int i = 0; i < n; i++) outBuf[i] = queue[(qHead + i) % qCap];
    qHead = (qHead + n) % qCap;
    qLen -= n;
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioAEC_Reset(void)
{
    pthread_mutex_lock(&lock);
    clear_state();
    pthread_mutex_unlock(&lock);
}

EXPORT void AudioAEC_GetStats(Stats *stats)
{
    if (!stats) return;
    pthread_mutex_lock(&lock);
    memset(stats, 0, sizeof *stats);
    stats->running = running;
    stats->micLevelDb = micLevel;
    stats->outLevelDb = micLevel; /* passthrough: what goes out is what came in */
    stats->refLevelDb = refLevel;
    stats->framesProcessed = outSamples / FRAME_SAMPLES;
    stats->framesDropped = droppedSamples / FRAME_SAMPLES;
    stats->micDroppedMs = (int)(droppedSamples * 1000 / RATE);
    pthread_mutex_unlock(&lock);
}

EXPORT const char *AudioAEC_GetLastError(void) { return lastError; }

static void put_u32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }
static void put_u16(FILE *f, uint16_t v) { fwrite(&v, 2, 1, f); }

/* Writes the last `seconds` of output to <dirPath>/aec-recent-<unix time>.wav (16 kHz mono, 16-bit). */
EXPORT int AudioAEC_DumpRecent(const char *dirPath, float seconds)
{
    if (!running) {
        snprintf(lastError, sizeof lastError, "engine not running");
        return E_STATE;
    }
    char path[4096];
    snprintf(path, sizeof path, "%s/aec-recent-%ld.wav", dirPath ? dirPath : ".", (long)time(NULL));
    FILE *f = fopen(path, "wb");
    if (!f) {
        snprintf(lastError, sizeof lastError, "cannot write %s", path);
        return E_STATE;
    }
    pthread_mutex_lock(&lock);
    const int hCap = RATE * HISTORY_SECONDS;
    int n = seconds > 0 ? (int)(seconds * RATE) : 0;
    if (n > hLen) n = hLen;
    fwrite("RIFF", 1, 4, f); put_u32(f, 36 + n * 2); fwrite("WAVE", 1, 4, f);
    fwrite("fmt ", 1, 4, f); put_u32(f, 16); put_u16(f, 1); put_u16(f, 1);
    put_u32(f, RATE); put_u32(f, RATE * 2); put_u16(f, 2); put_u16(f, 16);
    fwrite("data", 1, 4, f); put_u32(f, n * 2);
    for (int i = 0; i < n; i++) {
        float v = history[(hPos - n + i + hCap) % hCap];
        if (v > 1) v = 1;
        if (v < -1) v = -1;
        put_u16(f, (uint16_t)(int16_t)lrintf(v * 32767));
    }
    pthread_mutex_unlock(&lock);
    fclose(f);
    return OK;
}
