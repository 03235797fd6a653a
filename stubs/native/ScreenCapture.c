/* Plain stand-in for ScreenCapture (the native screen/webcam capture plugin): the screen is the one monitor of the
   Win32 stand-ins (1920x1080) and shows nothing, so each screen frame is a valid blank (black) JPEG of that size.
   While started, a capture thread sends one every delay (in the screen modes); CaptureImmediate sends one at once.
   There is no webcam, so no webcam frames and no faces ever come. Settings are kept. */

#include "win32/win32.h"
#include "blank_jpeg.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*FrameCallback)(int source, const uint8_t *jpeg, int length);
typedef void (*FaceCallback)(const void *result);

enum { SOURCE_SCREEN = 0, MODE_SCREEN_ONLY = 0, MODE_WEBCAM_ONLY = 1, MODE_BOTH = 2 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static FrameCallback onFrame;
static FaceCallback onFaces;
static int initialized, running, mode, delayMs = 1000, webcamDelayMs = 33, faceTracking;
static char webcamDevice[256];
static pthread_t thread;
static uint8_t *frame;
static size_t frameLength;

static void send_screen_frame(void)
{
    pthread_mutex_lock(&lock);
    if (!frame) frame = blank_jpeg(MONITOR_WIDTH, MONITOR_HEIGHT, &frameLength);
    FrameCallback cb = onFrame;
    int screen = mode != MODE_WEBCAM_ONLY;
    pthread_mutex_unlock(&lock);
    if (cb && screen && frame) cb(SOURCE_SCREEN, frame, (int)frameLength);
}

static void *capture_loop(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&lock);
    while (running) {
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        int ms = delayMs > 0 ? delayMs : 1;
        until.tv_sec += ms / 1000;
        until.tv_nsec += (long)(ms % 1000) * 1000000L;
        if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
        pthread_cond_timedwait(&wake, &lock, &until);
        if (!running) break;
        pthread_mutex_unlock(&lock);
        send_screen_frame();
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

EXPORT int ScreenCapture_Initialize(FrameCallback frameCallback, FaceCallback faceCallback)
{
    pthread_mutex_lock(&lock);
    onFrame = frameCallback;
    onFaces = faceCallback;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int ScreenCapture_Start(void)
{
    pthread_mutex_lock(&lock);
    int rc = !initialized ? -1 : 0;
    if (initialized && !running) {
        running = 1;
        if (pthread_create(&thread, NULL, capture_loop, NULL) != 0) running = 0, rc = -2;
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

EXPORT void ScreenCapture_Stop(void)
{
    pthread_mutex_lock(&lock);
    int was = running;
    running = 0;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&lock);
    if (was) pthread_join(thread, NULL);
}

EXPORT void ScreenCapture_Shutdown(void)
{
    ScreenCapture_Stop();
    pthread_mutex_lock(&lock);
    initialized = 0;
    onFrame = NULL;
    onFaces = NULL;
    pthread_mutex_unlock(&lock);
}

/* One screen frame now, whatever the mode; 0 = ok. */
EXPORT int ScreenCapture_CaptureImmediate(void)
{
    pthread_mutex_lock(&lock);
    if (!initialized) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    if (!frame) frame = blank_jpeg(MONITOR_WIDTH, MONITOR_HEIGHT, &frameLength);
    FrameCallback cb = onFrame;
    pthread_mutex_unlock(&lock);
    if (cb && frame) cb(SOURCE_SCREEN, frame, (int)frameLength);
    return 0;
}

EXPORT void ScreenCapture_SetMode(int value)
{
    pthread_mutex_lock(&lock);
    if (value >= MODE_SCREEN_ONLY && value <= MODE_BOTH) mode = value;
    pthread_mutex_unlock(&lock);
}

EXPORT void ScreenCapture_SetDelay(int ms) { if (ms > 0) delayMs = ms; }
EXPORT void ScreenCapture_SetWebcamDelay(int ms) { if (ms > 0) webcamDelayMs = ms; }
EXPORT void ScreenCapture_SetFaceTracking(int enabled) { faceTracking = enabled != 0; }

EXPORT void ScreenCapture_SetWebcamDevice(const char *name)
{
    pthread_mutex_lock(&lock);
    snprintf(webcamDevice, sizeof webcamDevice, "%s", name ? name : "");
    pthread_mutex_unlock(&lock);
}
