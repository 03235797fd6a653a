/* Plain stand-in for ScreenCapture (the native screen/webcam capture plugin): the screen is the one monitor of the
   Win32 stand-ins (1920x1080) and shows nothing, so each screen frame is a valid blank (black) JPEG of that size.
   While started, a capture thread sends one every delay (in the screen modes); CaptureImmediate sends one at once.
   One webcam (640x480, any device name but another camera's) sends a blank JPEG of its size every webcam delay in
   the webcam modes; with face tracking on, each of its frames gets a face result: the face the host put before it
   (ScreenCapture_StandInSetFace: centre and height normalized to the image, top-left origin), or none. Settings are
   kept. */

#include "win32/win32.h"
#include "blank_jpeg.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef void (*FrameCallback)(int source, const uint8_t *jpeg, int length);
typedef void (*FaceCallback)(const void *result);

enum { SOURCE_SCREEN = 0, SOURCE_WEBCAM = 1, MODE_SCREEN_ONLY = 0, MODE_WEBCAM_ONLY = 1, MODE_BOTH = 2 };

#define WEBCAM_NAME "Stand-in Webcam"
#define WEBCAM_WIDTH 640
#define WEBCAM_HEIGHT 480

/* FaceDetection and FaceTrackerResult as the managed side reads them (Pack = 1). */
typedef struct __attribute__((packed)) { float x, y, w, h; int trackId; } FaceDetection;
typedef struct __attribute__((packed)) { uint64_t frameId; float inferenceMs; uint32_t detectionCount; const FaceDetection *detections; } FaceTrackerResult;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static FrameCallback onFrame;
static FaceCallback onFaces;
static int initialized, running, mode, delayMs = 1000, webcamDelayMs = 33, faceTracking;
static char webcamDevice[256];
static pthread_t thread;
static uint8_t *frame, *webcamFrame;
static size_t frameLength, webcamFrameLength;
static int faceShown;
static FaceDetection face = { .trackId = 1 };
static uint64_t webcamFrames;

static void send_screen_frame(void)
{
    pthread_mutex_lock(&lock);
    if (!frame) frame = blank_jpeg(MONITOR_WIDTH, MONITOR_HEIGHT, &frameLength);
    FrameCallback cb = onFrame;
    int screen = mode != MODE_WEBCAM_ONLY;
    pthread_mutex_unlock(&lock);
    if (cb && screen && frame) cb(SOURCE_SCREEN, frame, (int)frameLength);
}

/* A webcam frame, and the faces on it while face tracking is on (called with the lock held). */
static void send_webcam_frame(void)
{
    if (mode == MODE_SCREEN_ONLY || (webcamDevice[0] && strcmp(webcamDevice, WEBCAM_NAME) != 0)) return;
    if (!webcamFrame) webcamFrame = blank_jpeg(WEBCAM_WIDTH, WEBCAM_HEIGHT, &webcamFrameLength);
    FrameCallback cb = onFrame;
    FaceCallback faces = faceTracking ? onFaces : NULL;
    FaceDetection seen = face;
    FaceTrackerResult result = { ++webcamFrames, 0.0f, (uint32_t)faceShown, faceShown ? &seen : NULL };
    pthread_mutex_unlock(&lock);
    if (cb && webcamFrame) cb(SOURCE_WEBCAM, webcamFrame, (int)webcamFrameLength);
    if (faces) faces(&result);
    pthread_mutex_lock(&lock);
}

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1.0e6;
}

static void *capture_loop(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&lock);
    double nextScreen = now_ms() + delayMs, nextWebcam = now_ms() + webcamDelayMs;
    while (running) {
        double next = nextScreen < nextWebcam ? nextScreen : nextWebcam;
        struct timespec until = { (time_t)(next / 1000), (long)((next - (time_t)(next / 1000) * 1000.0) * 1.0e6) };
        pthread_cond_timedwait(&wake, &lock, &until);
        if (!running) break;
        double now = now_ms();
        if (now >= nextWebcam) {
            nextWebcam = now + webcamDelayMs;
            send_webcam_frame();
        }
        if (now >= nextScreen) {
            nextScreen = now + delayMs;
            pthread_mutex_unlock(&lock);
            send_screen_frame();
            pthread_mutex_lock(&lock);
        }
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

/* The host puts a face before the webcam (shown = 1) or takes it away (shown = 0). */
EXPORT void ScreenCapture_StandInSetFace(int shown, float x, float y, float size)
{
    pthread_mutex_lock(&lock);
    faceShown = shown != 0;
    face.x = x - size / 2;
    face.y = y - size / 2;
    face.w = face.h = size;
    pthread_mutex_unlock(&lock);
}
