/* Plain stand-in for AudioCapture (the native WASAPI capture/render plugin): one stand-in input device and one
   stand-in output device. Capture yields audio at the device rate as time passes: the microphone silence (or what the
   host says, AudioMic_StandInSay, from then on), the process loopback what the speakers play (silence, or the WAV the host plays, from the moment it is played).
   Render accepts the samples pushed and plays them to nowhere at the stream's rate: the queue drains, and the
   played-frames counter counts the frames drained since the stream opened or was cleared (the managed side banks it
   before both). The aux render stream is the same. The host can unplug and plug the output device
   (AudioCapture_StandInSetOutputPlugged): each change moves the device epoch; unplugged, the endpoint list is
   empty, a render stream on it is lost (stops, WasDeviceLost until a stream opens again) and opening one fails. */

#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

#define INPUT_ID "stand-in-input"
#define INPUT_NAME "Stand-in Microphone"
#define OUTPUT_ID "stand-in-output"
#define OUTPUT_NAME "Stand-in Speakers"
#define MIC_RATE 48000
#define LOOPBACK_RATE 48000
/* A capture stream keeps at most one second of unread audio, as a device buffer would. */
#define CAPTURE_BUFFER_SECONDS 1

#define S_OK 0
#define E_INVALIDARG ((int)0x80070057)
#define E_NOTFOUND ((int)0x80070490)        /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char lastError[256] = "";

static double now_sec(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1.0e9;
}

static void set_error(const char *msg)
{
    snprintf(lastError, sizeof lastError, "%s", msg);
}

/* Copies s into buf (bufBytes with the NUL); returns the length copied, -1 when it does not fit. */
static int copy_out(const char *s, char *buf, int bufBytes)
{
    int n = (int)strlen(s);
    if (!buf || bufBytes <= n) return -1;
    memcpy(buf, s, (size_t)n + 1);
    return n;
}

static int is_endpoint(const char *requested, const char *id)
{
    return !requested || !requested[0] || strcmp(requested, id) == 0;
}

/* ---- capture: silence that accumulates with time ---- */

typedef struct {
    int running;
    int rate;
    double startedAt;
    int64_t delivered;
} CaptureStream;

/* What the speakers play for the loopback: the host's WAV at LOOPBACK_RATE, from playedAt on. */
static float *playing;
static int64_t playingLength;
static double playedAt;

static int capture_read(CaptureStream *s, float *buf, int maxSamples)
{
    if (!s->running || !buf || maxSamples <= 0) return 0;
    int64_t produced = (int64_t)((now_sec() - s->startedAt) * s->rate);
    int64_t available = produced - s->delivered;
    int64_t limit = (int64_t)s->rate * CAPTURE_BUFFER_SECONDS;
    if (available > limit) { /* overrun: the oldest audio is gone */
        s->delivered += available - limit;
        available = limit;
    }
    int n = available < maxSamples ? (int)available : maxSamples;
    if (n > 0) memset(buf, 0, (size_t)n * sizeof(float));
    s->delivered += n;
    return n;
}

static void capture_start(CaptureStream *s, int rate)
{
    s->running = 1;
    s->rate = rate;
    s->startedAt = now_sec();
    s->delivered = 0;
}

/* ---- render: a queue drained at the stream's rate ---- */

typedef struct {
    int running;
    int rate, channels;
    int64_t queuedFrames;   /* whole frames waiting */
    int64_t playedFrames;   /* frames drained since the stream opened */
    int pendingSamples;     /* samples of a frame not yet complete */
    double lastTick;
    float gain;
} RenderStream;

static void render_tick(RenderStream *s)
{
    if (!s->running) return;
    double now = now_sec();
    int64_t due = (int64_t)((now - s->lastTick) * s->rate);
    if (due <= 0) return;
    s->lastTick += (double)due / s->rate;
    int64_t played = due < s->queuedFrames ? due : s->queuedFrames;
    s->queuedFrames -= played;
    s->playedFrames += played;
}

static int outputPlugged = 1, deviceEpoch, renderLost;

static int render_start(RenderStream *s, const char *endpointId, int sampleRate, int channels)
{
    if (!outputPlugged || !is_endpoint(endpointId, OUTPUT_ID)) {
        set_error("render endpoint not found");
        return E_NOTFOUND;
    }
    if (sampleRate <= 0 || channels <= 0) {
        set_error("invalid render format");
        return E_INVALIDARG;
    }
    float gain = s->gain;
    memset(s, 0, sizeof *s);
    s->gain = gain;
    s->running = 1;
    s->rate = sampleRate;
    s->channels = channels;
    s->lastTick = now_sec();
    return S_OK;
}

static int render_push(RenderStream *s, const float *samples, int count)
{
    if (!s->running || !samples || count <= 0) return 0;
    render_tick(s);
    int total = s->pendingSamples + count;
    s->queuedFrames += total / s->channels;
    s->pendingSamples = total % s->channels;
    return count;
}

static int render_queued_samples(RenderStream *s)
{
    if (!s->running) return 0;
    render_tick(s);
    return (int)(s->queuedFrames * s->channels + s->pendingSamples);
}

static void render_clear(RenderStream *s)
{
    s->queuedFrames = 0;
    s->pendingSamples = 0;
    s->playedFrames = 0;
    s->lastTick = now_sec();
}

static CaptureStream mic, loopback;
static RenderStream render = { .gain = 1.0f }, aux = { .gain = 1.0f };
static float sessionVolume = 1.0f;

/* ==================================================================== process loopback */

EXPORT int AudioCapture_StartProcessLoopback(uint32_t pid)
{
    (void)pid;
    pthread_mutex_lock(&lock);
    capture_start(&loopback, LOOPBACK_RATE);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

EXPORT int AudioCapture_Read(float *buf, int maxSamples)
{
    pthread_mutex_lock(&lock);
    int n = capture_read(&loopback, buf, maxSamples);
    /* the speakers' sample k of the stream plays at startedAt + k / rate */
    int64_t first = loopback.delivered - n + (int64_t)((loopback.startedAt - playedAt) * LOOPBACK_RATE);
    for (int i = 0; i < n; i++)
        if (first + i >= 0 && first + i < playingLength) buf[i] = playing[first + i];
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioCapture_Stop(void)
{
    pthread_mutex_lock(&lock);
    loopback.running = 0;
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioCapture_IsCapturing(void) { return loopback.running; }

EXPORT int AudioCapture_GetSampleRate(void) { return LOOPBACK_RATE; }

EXPORT const char *AudioCapture_GetLastError(void) { return lastError; }

/* ==================================================================== microphone */

EXPORT int AudioMic_GetEndpointCount(void) { return 1; }

EXPORT int AudioMic_GetEndpointId(int index, char *buf, int bufBytes)
{
    return index == 0 ? copy_out(INPUT_ID, buf, bufBytes) : -1;
}

EXPORT int AudioMic_GetEndpointName(int index, char *buf, int bufBytes)
{
    return index == 0 ? copy_out(INPUT_NAME, buf, bufBytes) : -1;
}

EXPORT int AudioMic_GetDefaultEndpointId(char *buf, int bufBytes) { return copy_out(INPUT_ID, buf, bufBytes); }

EXPORT int AudioMic_Start(const char *endpointId)
{
    if (!is_endpoint(endpointId, INPUT_ID)) {
        set_error("capture endpoint not found");
        return E_NOTFOUND;
    }
    pthread_mutex_lock(&lock);
    capture_start(&mic, MIC_RATE);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

EXPORT void AudioMic_Stop(void)
{
    pthread_mutex_lock(&lock);
    mic.running = 0;
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioMic_IsCapturing(void) { return mic.running; }

EXPORT int AudioMic_GetSampleRate(void) { return MIC_RATE; }

/* What the user says (StandIn.MicrophoneInput.Say): samples at their rate, from mic sample speechStart on. */
static float *speech;
static int64_t speechLength, speechStart;
static int speechRate;

/* Not in the plugin: the host's stand-in for the user speaking into the microphone now (NULL: silence again). */
EXPORT void AudioMic_StandInSay(const float *samples, int count, int rate)
{
    pthread_mutex_lock(&lock);
    free(speech);
    speech = samples && count > 0 && rate > 0 ? memcpy(malloc((size_t)count * sizeof(float)), samples, (size_t)count * sizeof(float)) : NULL;
    speechLength = count;
    speechRate = rate;
    speechStart = mic.running ? (int64_t)((now_sec() - mic.startedAt) * mic.rate) : 0;
    pthread_mutex_unlock(&lock);
}

/* Not in the plugin: whether said samples are still to be heard. */
EXPORT int AudioMic_StandInSpeaking(void) { return speech != NULL; }

EXPORT int AudioMic_Read(float *buf, int maxSamples)
{
    pthread_mutex_lock(&lock);
    int n = capture_read(&mic, buf, maxSamples);
    for (int i = 0; i < n && speech; i++) { /* nearest sample of what is said, from the moment it was said */
        int64_t source = (mic.delivered - n + i - speechStart) * speechRate / mic.rate;
        if (source >= speechLength) {
            free(speech);
            speech = NULL;
        } else if (source >= 0) {
            buf[i] = speech[source];
        }
    }
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT int AudioMic_WasDeviceLost(void) { return 0; }

EXPORT int AudioMic_GetActiveEndpointId(char *buf, int bufBytes)
{
    if (!mic.running) {
        if (buf && bufBytes > 0) buf[0] = 0;
        return 0;
    }
    return copy_out(INPUT_ID, buf, bufBytes);
}

/* ==================================================================== render */

EXPORT int AudioRender_GetEndpointCount(void) { return outputPlugged; }

EXPORT int AudioRender_GetEndpointId(int index, char *buf, int bufBytes)
{
    return index < outputPlugged ? copy_out(OUTPUT_ID, buf, bufBytes) : -1;
}

EXPORT int AudioRender_GetEndpointName(int index, char *buf, int bufBytes)
{
    return index < outputPlugged ? copy_out(OUTPUT_NAME, buf, bufBytes) : -1;
}

EXPORT int AudioRender_GetDefaultEndpointId(char *buf, int bufBytes)
{
    return outputPlugged ? copy_out(OUTPUT_ID, buf, bufBytes) : -1;
}

EXPORT int AudioRender_Start(const char *endpointId, int sampleRate, int channels)
{
    pthread_mutex_lock(&lock);
    int rc = render_start(&render, endpointId, sampleRate, channels);
    if (rc == S_OK) renderLost = 0;
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int AudioRender_Push(const float *samples, int count)
{
    pthread_mutex_lock(&lock);
    int n = render_push(&render, samples, count);
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioRender_Stop(void)
{
    pthread_mutex_lock(&lock);
    render_clear(&render);
    render.running = 0;
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioRender_IsRendering(void) { return render.running; }

EXPORT int AudioRender_WasDeviceLost(void) { return renderLost; }

EXPORT int AudioRender_GetDeviceEpoch(void) { return deviceEpoch; }

EXPORT int AudioRender_GetQueuedSamples(void)
{
    pthread_mutex_lock(&lock);
    int n = render_queued_samples(&render);
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioRender_Clear(void)
{
    pthread_mutex_lock(&lock);
    render_clear(&render);
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioRender_GetPlayedFrames(void)
{
    pthread_mutex_lock(&lock);
    render_tick(&render);
    int n = (int)render.playedFrames;
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT int AudioRender_SetSessionVolume(float volume)
{
    if (volume < 0 || volume > 1) return E_INVALIDARG;
    sessionVolume = volume;
    return S_OK;
}

EXPORT int AudioRender_GetSessionVolume(float *volume)
{
    if (!volume) return E_INVALIDARG;
    *volume = sessionVolume;
    return S_OK;
}

EXPORT int AudioRender_GetActiveEndpointName(char *buf, int bufBytes)
{
    if (!render.running) {
        if (buf && bufBytes > 0) buf[0] = 0;
        return 0;
    }
    return copy_out(OUTPUT_NAME, buf, bufBytes);
}

/* ==================================================================== aux render */

EXPORT int AudioRenderAux_Start(const char *endpointId, int sampleRate, int channels)
{
    pthread_mutex_lock(&lock);
    int rc = render_start(&aux, endpointId, sampleRate, channels);
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT int AudioRenderAux_Push(const float *samples, int count)
{
    pthread_mutex_lock(&lock);
    int n = render_push(&aux, samples, count);
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioRenderAux_Stop(void)
{
    pthread_mutex_lock(&lock);
    render_clear(&aux);
    aux.running = 0;
    pthread_mutex_unlock(&lock);
}

EXPORT int AudioRenderAux_IsRendering(void) { return aux.running; }

EXPORT int AudioRenderAux_GetQueuedSamples(void)
{
    pthread_mutex_lock(&lock);
    int n = render_queued_samples(&aux);
    pthread_mutex_unlock(&lock);
    return n;
}

EXPORT void AudioRenderAux_Clear(void)
{
    pthread_mutex_lock(&lock);
    render_clear(&aux);
    pthread_mutex_unlock(&lock);
}

EXPORT void AudioRenderAux_SetGain(float gain)
{
    pthread_mutex_lock(&lock);
    aux.gain = gain;
    pthread_mutex_unlock(&lock);
}

/* ==================================================================== the host's part */

/* Unplugs (0) or plugs (1) the output device. */
EXPORT void AudioCapture_StandInSetOutputPlugged(int plugged)
{
    pthread_mutex_lock(&lock);
    if ((plugged != 0) != outputPlugged) {
        outputPlugged = plugged != 0;
        deviceEpoch++;
        if (!outputPlugged && render.running) { /* the stream fails; what it played stays counted */
            render_tick(&render);
            render.running = 0;
            render.queuedFrames = 0;
            render.pendingSamples = 0;
            renderLost = 1;
        }
        if (!outputPlugged) {
            render_clear(&aux);
            aux.running = 0;
        }
    }
    pthread_mutex_unlock(&lock);
}

/* The speakers play `count` mono samples at `rate` from now on (what the loopback capture hears). */
EXPORT void AudioCapture_StandInPlay(const float *samples, int count, int rate)
{
    if (!samples || count <= 0 || rate <= 0) return;
    int64_t n = (int64_t)count * LOOPBACK_RATE / rate;
    float *resampled = malloc((size_t)(n > 0 ? n : 1) * sizeof(float));
    for (int64_t i = 0; i < n; i++) {
        double t = (double)i * rate / LOOPBACK_RATE;
        int64_t j = (int64_t)t;
        float b = j + 1 < count ? samples[j + 1] : samples[j];
        resampled[i] = (float)(samples[j] + (b - samples[j]) * (t - j));
    }
    pthread_mutex_lock(&lock);
    free(playing);
    playing = resampled;
    playingLength = n;
    playedAt = now_sec();
    pthread_mutex_unlock(&lock);
}
