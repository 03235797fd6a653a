/* Plain stand-in for HIDFaceTracker (the native HID face-tracking device plugin): no device is ever connected.
   Initialize/Start/Stop keep their state as the plugin does, the callbacks are kept, and the debug callback hears
   that no device was found; no face or ambient packet ever arrives. */

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

typedef void (*DebugCallback)(const char *message);
typedef void (*FaceTrackerCallback)(const void *result);
typedef void (*AmbientInfoCallback)(const void *info);

/* Start's return codes, as HIDFaceTrackerManager reads them. */
#define OK 0
#define E_NOT_INITIALIZED 1
#define E_ALREADY_RUNNING 2

static int initialized, running;
static DebugCallback debugCallback;
static FaceTrackerCallback faceCallback;
static AmbientInfoCallback ambientCallback;
static uint8_t minConfidence;
static uint32_t reconnectIntervalMs = 1000;

static void debug(const char *message)
{
    if (debugCallback) debugCallback(message);
}

EXPORT int HIDFaceTracker_Initialize(DebugCallback callback)
{
    debugCallback = callback;
    initialized = 1;
    return OK;
}

EXPORT void HIDFaceTracker_Shutdown(void)
{
    running = 0;
    initialized = 0;
    debugCallback = 0;
    faceCallback = 0;
    ambientCallback = 0;
}

EXPORT int HIDFaceTracker_IsDeviceConnected(void) { return 0; }

/* The reader starts and keeps waiting for a device that never appears. */
EXPORT int HIDFaceTracker_Start(void)
{
    if (!initialized) return E_NOT_INITIALIZED;
    if (running) return E_ALREADY_RUNNING;
    running = 1;
    debug("HID face tracker device not found; waiting for it to connect");
    return OK;
}

EXPORT void HIDFaceTracker_Stop(void) { running = 0; }

EXPORT int HIDFaceTracker_IsRunning(void) { return running; }

EXPORT void HIDFaceTracker_SetFaceTrackerCallback(FaceTrackerCallback callback) { faceCallback = callback; }

EXPORT void HIDFaceTracker_SetAmbientInfoCallback(AmbientInfoCallback callback) { ambientCallback = callback; }

EXPORT void HIDFaceTracker_SetMinConfidence(uint8_t confidence) { minConfidence = confidence; }

EXPORT void HIDFaceTracker_SetReconnectInterval(uint32_t intervalMs) { reconnectIntervalMs = intervalMs; }
