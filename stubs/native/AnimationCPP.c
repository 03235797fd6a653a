/* Plain stand-in for AnimationCPP (the native body/face animation generator): models "load" at once, runs no model.
   Contexts and encoded audio batches are malloc'd handles; a batch's encoding is the loudness of each of its frames.
   Generation computes from it, like the generation server stand-in, for as many frames as the audio covers: the
   body is the last start keyframe it was seeded with, its root pitched by the loudness; the face is neutral (all-zero
   blendshapes) with jawOpen following the loudness, so silence stays neutral. An inbetween moves linearly from the
   start keyframe to the target keyframe.
   Results reach the callbacks the managed side registers when it calls ACC_PollCallbacks; the audio batcher calls
   its batch callback inside ABP_ProcessAudioDelta / ABP_Finish, as AudioBatchProcessorCPP expects.
   ASR_* is a real (linear) resampler. */

#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))
#define EXPORT_ALIAS(fn, name) extern __typeof(fn) name __attribute__((alias(#fn), visibility("default")));

/* The generator's keyframe: 61 joints, positions first (61 x 3), then rotations (61 x 4, w x y z). */
#define JOINTS 61
#define POSITION_FLOATS (JOINTS * 3)
#define KEYFRAME_FLOATS (JOINTS * 7)
#define BLENDSHAPES 52
/* jawOpen in the blendshape order (BlendShapeType, the Live Link Face CSV order). */
#define JAW_OPEN 17
/* The root joint pitches by up to this much with the loudness. */
#define NOD_DEGREES 4.0f
#define FPS 30
/* One batch / rollout: 12 frames of animation. */
#define BATCH_FRAMES 12
/* ANI_EncodeAudio works on 16 kHz audio, one token per 320 samples (50 per second) and stream. */
#define ENCODER_RATE 16000
#define ROLLOUT_SAMPLES (ENCODER_RATE * BATCH_FRAMES / FPS)
#define TOKENS_PER_ROLLOUT (50 * BATCH_FRAMES / FPS)

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1.0e6;
}

static char *dup_str(const char *s)
{
    return strdup(s ? s : "");
}

/* ---- poses ---- */

static void neutral_keyframe(float *kf)
{
    memset(kf, 0, KEYFRAME_FLOATS * sizeof(float));
    for (int j = 0; j < JOINTS; j++)
        kf[POSITION_FLOATS + j * 4] = 1.0f; /* identity rotation, w first */
}

/* The last whole keyframe of `count` floats, or the neutral keyframe when there is none. */
static void last_keyframe(const float *frames, int floatCount, float *kf)
{
    int whole = (frames && floatCount > 0) ? floatCount / KEYFRAME_FLOATS : 0;
    if (whole <= 0)
        neutral_keyframe(kf);
    else
        memcpy(kf, frames + (size_t)(whole - 1) * KEYFRAME_FLOATS, KEYFRAME_FLOATS * sizeof(float));
}

static void first_keyframe(const float *frames, int floatCount, float *kf)
{
    if (!frames || floatCount < KEYFRAME_FLOATS)
        neutral_keyframe(kf);
    else
        memcpy(kf, frames, KEYFRAME_FLOATS * sizeof(float));
}

static void hold_pose(const float *kf, int frameCount, float *out)
{
    for (int f = 0; f < frameCount; f++)
        memcpy(out + (size_t)f * KEYFRAME_FLOATS, kf, KEYFRAME_FLOATS * sizeof(float));
}

/* Positions lerp, rotations nlerp along the shorter arc. */
static void blend_keyframes(const float *a, const float *b, float t, float *out)
{
    for (int i = 0; i < POSITION_FLOATS; i++)
        out[i] = a[i] + (b[i] - a[i]) * t;
    for (int j = 0; j < JOINTS; j++) {
        const float *qa = a + POSITION_FLOATS + j * 4, *qb = b + POSITION_FLOATS + j * 4;
        float *q = out + POSITION_FLOATS + j * 4;
        float dot = qa[0] * qb[0] + qa[1] * qb[1] + qa[2] * qb[2] + qa[3] * qb[3];
        float s = dot < 0 ? -1.0f : 1.0f, len = 0;
        for (int k = 0; k < 4; k++) {
            q[k] = qa[k] + (s * qb[k] - qa[k]) * t;
            len += q[k] * q[k];
        }
        len = sqrtf(len);
        if (len > 1e-8f)
            for (int k = 0; k < 4; k++) q[k] /= len;
        else
            memcpy(q, qa, 4 * sizeof(float));
    }
}

/* The root joint's rotation (w x y z) times a pitch about x by the loudness. */
static void nod(float *kf, float loudness)
{
    float half = loudness * NOD_DEGREES * (float)M_PI / 180.0f / 2.0f, mw = cosf(half), mx = sinf(half);
    float *q = kf + POSITION_FLOATS, w = q[0], x = q[1], y = q[2], z = q[3];
    q[0] = w * mw - x * mx;
    q[1] = w * mx + x * mw;
    q[2] = y * mw + z * mx;
    q[3] = z * mw - y * mx;
}

static void inbetween(const float *from, const float *to, int frameCount, float *out)
{
    for (int f = 0; f < frameCount; f++) {
        float t = frameCount > 1 ? (float)f / (float)(frameCount - 1) : 1.0f;
        blend_keyframes(from, to, t, out + (size_t)f * KEYFRAME_FLOATS);
    }
}

/* ---- handles ---- */

typedef struct { float pose[KEYFRAME_FLOATS]; } BodyContext;
typedef struct { float face[BLENDSHAPES]; } FaceContext;
typedef struct { int frameCount; int sampleCount; int sampleRate; float loudness[]; } EncodedBatch;

/* ==================================================================== ANI_* (synchronous generator) */

/* What both generators (ANI_ and ACC_) start with: their model functions are the same. */
typedef struct {
    int loaded;
    char *acceleration;
} Models;

typedef struct {
    Models models;
    int aborted;
} Ani;

EXPORT void *ANI_Create(void) { return calloc(1, sizeof(Ani)); }

EXPORT void ANI_Destroy(void *handle)
{
    Ani *a = handle;
    if (!a) return;
    free(a->models.acceleration);
    free(a);
}

EXPORT int ANI_LoadModels(void *handle)
{
    Models *m = handle;
    if (!m) return 0;
    m->loaded = 1;
    return 1;
}

EXPORT void ANI_LoadModelsAsync(void *handle) { ANI_LoadModels(handle); }

EXPORT int ANI_IsLoaded(void *handle) { return handle && ((Models *)handle)->loaded; }

EXPORT void ANI_SetAcceleration(void *handle, const char *acceleration)
{
    Models *m = handle;
    if (!m) return;
    free(m->acceleration);
    m->acceleration = dup_str(acceleration);
}

EXPORT void ANI_SetNoiseData(void *handle, const float *bodyNoise, int bodyLen, const float *faceNoise, int faceLen,
                             const float *denoiseNoise, int denoiseLen)
{
    (void)handle; (void)bodyNoise; (void)bodyLen; (void)faceNoise; (void)faceLen; (void)denoiseNoise; (void)denoiseLen;
}

EXPORT int ANI_GenerateInbetween(void *handle, const float *startKeyframes, int startFrameCount,
                                 const float *targetKeyframes, int targetFrameCount, int frameCount,
                                 int normalizeStartFrames, int normalizeTargetFrames, int smoothingWindowFrames,
                                 float blendStartFraction, uint64_t smoothJointMask, float *outKeyframes,
                                 int outKeyframesCapacity, int *outKeyframeFloatCount)
{
    (void)normalizeStartFrames; (void)normalizeTargetFrames; (void)smoothingWindowFrames;
    (void)blendStartFraction; (void)smoothJointMask;
    *outKeyframeFloatCount = 0;
    if (!handle || frameCount <= 0) return 0;
    int n = frameCount * KEYFRAME_FLOATS;
    if (!outKeyframes || n > outKeyframesCapacity) return 0;
    float from[KEYFRAME_FLOATS], to[KEYFRAME_FLOATS];
    last_keyframe(startKeyframes, startFrameCount * KEYFRAME_FLOATS, from);
    first_keyframe(targetKeyframes, targetFrameCount * KEYFRAME_FLOATS, to);
    inbetween(from, to, frameCount, outKeyframes);
    *outKeyframeFloatCount = n;
    return 1;
}

/* Normalisation is the identity here: the keyframes come back as they went in. */
EXPORT int ANI_NormalizeFullAnimation(void *handle, const float *keyframes, int frameCount, float *outKeyframes,
                                      int outKeyframesCapacity, int *outKeyframeFloatCount)
{
    *outKeyframeFloatCount = 0;
    if (!handle || !keyframes || frameCount <= 0) return 0;
    int n = frameCount * KEYFRAME_FLOATS;
    if (!outKeyframes || n > outKeyframesCapacity) return 0;
    memcpy(outKeyframes, keyframes, (size_t)n * sizeof(float));
    *outKeyframeFloatCount = n;
    return 1;
}

EXPORT int ANI_GetEncodedAudioRolloutCount(void *handle, int audioSampleCount)
{
    (void)handle;
    if (audioSampleCount <= 0) return 0;
    return (audioSampleCount + ROLLOUT_SAMPLES - 1) / ROLLOUT_SAMPLES;
}

EXPORT int ANI_EncodeAudio(void *handle, const float *audio, int audioSampleCount, int64_t *outIdxHubert,
                           int64_t *outIdxBeats, int idxCapacityPerStream, int *outRolloutCount)
{
    (void)audio;
    *outRolloutCount = 0;
    if (!handle) return 0;
    int rollouts = ANI_GetEncodedAudioRolloutCount(handle, audioSampleCount);
    int tokens = rollouts * TOKENS_PER_ROLLOUT;
    if (tokens > idxCapacityPerStream || (tokens > 0 && (!outIdxHubert || !outIdxBeats))) return 0;
    for (int i = 0; i < tokens; i++) outIdxHubert[i] = outIdxBeats[i] = 0;
    *outRolloutCount = rollouts;
    return 1;
}

EXPORT int ANI_GenerateBodyFromEncodedAudio(void *handle, const int64_t *idxHubert, const int64_t *idxBeats,
                                            int rolloutCount, const float *startKeyframes,
                                            int startKeyframeFloatCount, const float *targetPos, float targetYaw,
                                            int denoiseSteps, int style, int seed, int normalizeStartFrames,
                                            float *outKeyframes, int outKeyframesCapacity, int *outKeyframeFloatCount)
{
    (void)idxHubert; (void)idxBeats; (void)targetPos; (void)targetYaw; (void)denoiseSteps; (void)style; (void)seed;
    (void)normalizeStartFrames;
    *outKeyframeFloatCount = 0;
    if (!handle || rolloutCount < 0) return 0;
    int frames = rolloutCount * BATCH_FRAMES, n = frames * KEYFRAME_FLOATS;
    if (n > outKeyframesCapacity || (n > 0 && !outKeyframes)) return 0;
    float pose[KEYFRAME_FLOATS];
    last_keyframe(startKeyframes, startKeyframeFloatCount, pose);
    hold_pose(pose, frames, outKeyframes);
    *outKeyframeFloatCount = n;
    return 1;
}

EXPORT int ANI_GenerateFaceFromEncodedAudio(void *handle, const int64_t *idxHubert, const int64_t *idxBeats,
                                            int rolloutCount, const float *startFaceBlendshapes,
                                            int startFaceFloatCount, int denoiseSteps, int style, int seed,
                                            float *outBlendshapes, int outBlendshapesCapacity,
                                            int *outBlendshapeFloatCount)
{
    (void)idxHubert; (void)idxBeats; (void)startFaceBlendshapes; (void)startFaceFloatCount; (void)denoiseSteps;
    (void)style; (void)seed;
    *outBlendshapeFloatCount = 0;
    if (!handle || rolloutCount < 0) return 0;
    int n = rolloutCount * BATCH_FRAMES * BLENDSHAPES;
    if (n > outBlendshapesCapacity || (n > 0 && !outBlendshapes)) return 0;
    if (n > 0) memset(outBlendshapes, 0, (size_t)n * sizeof(float));
    *outBlendshapeFloatCount = n;
    return 1;
}

EXPORT void ANI_Abort(void *handle)
{
    if (handle) ((Ani *)handle)->aborted = 1;
}

EXPORT void ANI_Reset(void *handle)
{
    if (handle) ((Ani *)handle)->aborted = 0;
}

/* ==================================================================== ASR_* (linear resampler) */

typedef struct {
    int origFreq, newFreq;
    double step;     /* input samples per output sample */
    double pos;      /* time of the next output sample, in input samples relative to the next chunk's first */
    float prev;      /* last sample of the previous chunk (time -1) */
    int havePrev;
} Resampler;

EXPORT void *ASR_Create(int origFreq, int newFreq, int lowpassWidth, double rolloff, int windowType,
                        double kaiserBeta)
{
    (void)lowpassWidth; (void)rolloff; (void)windowType; (void)kaiserBeta;
    if (origFreq <= 0 || newFreq <= 0) return NULL;
    Resampler *r = calloc(1, sizeof(Resampler));
    r->origFreq = origFreq;
    r->newFreq = newFreq;
    r->step = (double)origFreq / (double)newFreq;
    return r;
}

EXPORT void ASR_Destroy(void *handle) { free(handle); }

EXPORT void ASR_Reset(void *handle)
{
    Resampler *r = handle;
    if (!r) return;
    r->pos = 0;
    r->prev = 0;
    r->havePrev = 0;
}

EXPORT int ASR_GetMaxOutputLength(void *handle, int inputLength)
{
    Resampler *r = handle;
    if (!r || inputLength <= 0) return 0;
    return (int)ceil((inputLength + 1.0) / r->step) + 1;
}

/* Output sample k of the stream lies at input time k * step. Times between two samples are interpolated; a time
   past the last sample received so far holds that sample. */
EXPORT int ASR_Process(void *handle, const float *input, int inputLength, float *output, int outputCapacity)
{
    Resampler *r = handle;
    if (!r || !input || inputLength <= 0) return 0;
    int written = 0;
    while (written < outputCapacity && r->pos < inputLength) {
        double t = r->pos;
        int i = (int)floor(t);
        double frac = t - i;
        float a, b;
        if (i < 0) {
            a = r->havePrev ? r->prev : input[0];
            b = input[0];
        } else {
            a = input[i];
            b = i + 1 < inputLength ? input[i + 1] : input[i];
        }
        output[written++] = (float)(a + (b - a) * frac);
        r->pos += r->step;
    }
    r->pos -= inputLength;
    r->prev = input[inputLength - 1];
    r->havePrev = 1;
    return written;
}

/* ==================================================================== ACC_* (asynchronous generator) */

enum { R_INBETWEEN, R_FACE_BATCH, R_BODY_BATCH, R_FACE_CONTEXT, R_BODY_CONTEXT };

typedef struct Result {
    int kind;
    char *speechID;
    uint64_t requestID;
    int success;
    void *ctx;
    float *frames;
    int framesLength, frameCount;
    float *audio;
    int audioLength, sampleRate;
    int isFirst, isLast;
    float avgRolloutMs;
    struct Result *next;
} Result;

typedef void (*InBetweenResultCallback)(const char *speechID, const float *bodyFrames, int bodyFramesLength,
                                        int frameCount, int success, float avgRolloutMs);
typedef void (*BodyBatchResultCallback)(const char *speechID, const float *bodyFrames, int bodyFramesLength,
                                        int frameCount, int success, int isFirstGeneration, int isLastGeneration,
                                        float avgRolloutMs);
typedef void (*FaceBatchResultCallback)(const char *speechID, const float *faceFrames, int faceFramesLength,
                                        const float *originalAudio, int originalAudioLength, int originalSampleRate,
                                        int frameCount, int success, int isFirstGeneration, int isLastGeneration,
                                        float avgRolloutMs);
typedef void (*ContextResultCallback)(const char *speechID, uint64_t requestID, int success, void *ctxOut);

typedef struct {
    Models models;
    pthread_mutex_t lock;
    InBetweenResultCallback onInBetween;
    BodyBatchResultCallback onBodyBatch;
    FaceBatchResultCallback onFaceBatch;
    ContextResultCallback onFaceContext, onBodyContext;
    Result *head, *tail;
} Acc;

static void free_result(Result *r, int destroyContext)
{
    if (destroyContext) free(r->ctx);
    free(r->speechID);
    free(r->frames);
    free(r->audio);
    free(r);
}

static Result *new_result(int kind, const char *speechID, int success)
{
    Result *r = calloc(1, sizeof(Result));
    r->kind = kind;
    r->speechID = dup_str(speechID);
    r->success = success;
    r->avgRolloutMs = -1.0f;
    return r;
}

static void enqueue(Acc *a, Result *r)
{
    pthread_mutex_lock(&a->lock);
    if (a->tail) a->tail->next = r; else a->head = r;
    a->tail = r;
    pthread_mutex_unlock(&a->lock);
}

static void drop_all(Acc *a)
{
    pthread_mutex_lock(&a->lock);
    Result *r = a->head;
    a->head = a->tail = NULL;
    pthread_mutex_unlock(&a->lock);
    while (r) {
        Result *next = r->next;
        free_result(r, 1);
        r = next;
    }
}

EXPORT void *ACC_Create(void)
{
    Acc *a = calloc(1, sizeof(Acc));
    pthread_mutex_init(&a->lock, NULL);
    return a;
}

EXPORT void ACC_Destroy(void *h)
{
    Acc *a = h;
    if (!a) return;
    drop_all(a);
    pthread_mutex_destroy(&a->lock);
    free(a->models.acceleration);
    free(a);
}

/* Both handles start with Models, so the model functions are the ANI_ ones. */
EXPORT_ALIAS(ANI_LoadModels, ACC_LoadModels)
EXPORT_ALIAS(ANI_LoadModelsAsync, ACC_LoadModelsAsync)
EXPORT_ALIAS(ANI_IsLoaded, ACC_IsLoaded)
EXPORT_ALIAS(ANI_SetAcceleration, ACC_SetAcceleration)
EXPORT_ALIAS(ANI_SetNoiseData, ACC_SetNoiseData)

EXPORT void ACC_SetInBetweenResultCallback(void *h, InBetweenResultCallback cb) { if (h) ((Acc *)h)->onInBetween = cb; }
EXPORT void ACC_SetFaceBatchResultCallback(void *h, FaceBatchResultCallback cb) { if (h) ((Acc *)h)->onFaceBatch = cb; }
EXPORT void ACC_SetBodyBatchResultCallback(void *h, BodyBatchResultCallback cb) { if (h) ((Acc *)h)->onBodyBatch = cb; }
EXPORT void ACC_SetFaceContextResultCallback(void *h, ContextResultCallback cb) { if (h) ((Acc *)h)->onFaceContext = cb; }
EXPORT void ACC_SetBodyContextResultCallback(void *h, ContextResultCallback cb) { if (h) ((Acc *)h)->onBodyContext = cb; }

/* Hands every finished result to its callback, oldest first, on the calling thread. */
EXPORT void ACC_PollCallbacks(void *h)
{
    Acc *a = h;
    if (!a) return;
    pthread_mutex_lock(&a->lock);
    Result *r = a->head;
    a->head = a->tail = NULL;
    pthread_mutex_unlock(&a->lock);
    while (r) {
        Result *next = r->next;
        int delivered = 0;
        switch (r->kind) {
        case R_INBETWEEN:
            if (a->onInBetween)
                a->onInBetween(r->speechID, r->frames, r->framesLength, r->frameCount, r->success, r->avgRolloutMs);
            break;
        case R_FACE_BATCH:
            if (a->onFaceBatch)
                a->onFaceBatch(r->speechID, r->frames, r->framesLength, r->audio, r->audioLength, r->sampleRate,
                               r->frameCount, r->success, r->isFirst, r->isLast, r->avgRolloutMs);
            break;
        case R_BODY_BATCH:
            if (a->onBodyBatch)
                a->onBodyBatch(r->speechID, r->frames, r->framesLength, r->frameCount, r->success, r->isFirst,
                               r->isLast, r->avgRolloutMs);
            break;
        case R_FACE_CONTEXT:
            if (a->onFaceContext) {
                a->onFaceContext(r->speechID, r->requestID, r->success, r->ctx);
                delivered = 1; /* the context now belongs to the managed side */
            }
            break;
        case R_BODY_CONTEXT:
            if (a->onBodyContext) {
                a->onBodyContext(r->speechID, r->requestID, r->success, r->ctx);
                delivered = 1;
            }
            break;
        }
        free_result(r, !delivered);
        r = next;
    }
}

EXPORT void ACC_RequestBodyGenerationContext(void *h, const char *speechID, uint64_t requestID,
                                             const float *startBodyFrames, int startBodyFloatCount,
                                             int normalizeStartFrames)
{
    (void)normalizeStartFrames;
    Acc *a = h;
    if (!a) return;
    BodyContext *ctx = malloc(sizeof(BodyContext));
    last_keyframe(startBodyFrames, startBodyFloatCount, ctx->pose);
    Result *r = new_result(R_BODY_CONTEXT, speechID, 1);
    r->requestID = requestID;
    r->ctx = ctx;
    enqueue(a, r);
}

EXPORT void ACC_RequestFaceGenerationContext(void *h, const char *speechID, uint64_t requestID,
                                             const float *startFaceFrames, int startFaceFloatCount)
{
    (void)startFaceFrames; (void)startFaceFloatCount;
    Acc *a = h;
    if (!a) return;
    FaceContext *ctx = calloc(1, sizeof(FaceContext));
    Result *r = new_result(R_FACE_CONTEXT, speechID, 1);
    r->requestID = requestID;
    r->ctx = ctx;
    enqueue(a, r);
}

EXPORT void ACC_DestroyEncodedBatch(void *enc) { free(enc); }
EXPORT void ACC_DestroyBodyGenerationContext(void *ctx) { free(ctx); }
EXPORT void ACC_DestroyFaceGenerationContext(void *ctx) { free(ctx); }

static void *generate_face(Acc *a, const char *speechID, void *ctxIn, void *encodedBatch, const float *originalAudio,
                           int originalAudioCount, int originalSampleRate, int isFirst, int isLast, int collectTiming)
{
    if (!a) return NULL;
    double t0 = now_ms();
    EncodedBatch *enc = encodedBatch;
    if (!ctxIn || !enc) {
        Result *r = new_result(R_FACE_BATCH, speechID, 0);
        r->isFirst = isFirst;
        r->isLast = isLast;
        enqueue(a, r);
        return NULL;
    }
    FaceContext *next = malloc(sizeof(FaceContext));
    memcpy(next, ctxIn, sizeof(FaceContext));

    Result *r = new_result(R_FACE_BATCH, speechID, 1);
    r->frameCount = enc->frameCount;
    r->framesLength = enc->frameCount * BLENDSHAPES;
    r->frames = calloc(r->framesLength > 0 ? r->framesLength : 1, sizeof(float));
    for (int f = 0; f < enc->frameCount; f++) {
        memcpy(r->frames + (size_t)f * BLENDSHAPES, next->face, sizeof(next->face));
        r->frames[(size_t)f * BLENDSHAPES + JAW_OPEN] = enc->loudness[f];
    }
    r->audioLength = originalAudio && originalAudioCount > 0 ? originalAudioCount : 0;
    r->audio = malloc((r->audioLength > 0 ? r->audioLength : 1) * sizeof(float));
    if (r->audioLength > 0) memcpy(r->audio, originalAudio, (size_t)r->audioLength * sizeof(float));
    r->sampleRate = originalSampleRate;
    r->isFirst = isFirst;
    r->isLast = isLast;
    if (collectTiming) r->avgRolloutMs = (float)(now_ms() - t0);
    enqueue(a, r);
    return next;
}

static void *generate_body(Acc *a, const char *speechID, void *ctxIn, void *encodedBatch, int isFirst, int isLast,
                           int collectTiming)
{
    if (!a) return NULL;
    double t0 = now_ms();
    EncodedBatch *enc = encodedBatch;
    if (!ctxIn || !enc) {
        Result *r = new_result(R_BODY_BATCH, speechID, 0);
        r->isFirst = isFirst;
        r->isLast = isLast;
        enqueue(a, r);
        return NULL;
    }
    BodyContext *next = malloc(sizeof(BodyContext));
    memcpy(next, ctxIn, sizeof(BodyContext));

    Result *r = new_result(R_BODY_BATCH, speechID, 1);
    r->frameCount = enc->frameCount;
    r->framesLength = enc->frameCount * KEYFRAME_FLOATS;
    r->frames = malloc((r->framesLength > 0 ? r->framesLength : 1) * sizeof(float));
    hold_pose(next->pose, enc->frameCount, r->frames);
    for (int f = 0; f < enc->frameCount; f++)
        nod(r->frames + (size_t)f * KEYFRAME_FLOATS, enc->loudness[f]);
    r->isFirst = isFirst;
    r->isLast = isLast;
    if (collectTiming) r->avgRolloutMs = (float)(now_ms() - t0);
    enqueue(a, r);
    return next;
}

EXPORT void *ACC_GenerateFaceFromBatch(void *h, const char *speechID, void *ctxIn, void *encodedBatch,
                                       const float *originalAudio, int originalAudioCount, int originalSampleRate,
                                       int isFirstGeneration, int isLastGeneration, int faceDenoiseSteps,
                                       int faceStyle, int seed, int collectTiming)
{
    (void)faceDenoiseSteps; (void)faceStyle; (void)seed;
    return generate_face(h, speechID, ctxIn, encodedBatch, originalAudio, originalAudioCount, originalSampleRate,
                         isFirstGeneration, isLastGeneration, collectTiming);
}

EXPORT void *ACC_GenerateFaceFromBatchMix(void *h, const char *speechID, void *ctxIn, void *encodedBatch,
                                          const float *originalAudio, int originalAudioCount, int originalSampleRate,
                                          int isFirstGeneration, int isLastGeneration, int faceDenoiseSteps,
                                          int faceStyle, const int *faceStyleIds, const float *faceStyleWeights,
                                          int faceStyleCount, int seed, int collectTiming)
{
    (void)faceDenoiseSteps; (void)faceStyle; (void)faceStyleIds; (void)faceStyleWeights; (void)faceStyleCount;
    (void)seed;
    return generate_face(h, speechID, ctxIn, encodedBatch, originalAudio, originalAudioCount, originalSampleRate,
                         isFirstGeneration, isLastGeneration, collectTiming);
}

EXPORT void *ACC_GenerateBodyFromBatch(void *h, const char *speechID, void *ctxIn, void *encodedBatch,
                                       int isFirstGeneration, int isLastGeneration, const float *targetPos,
                                       float targetYaw, int bodyDenoiseSteps, int bodyStyle, int seed,
                                       int collectTiming)
{
    (void)targetPos; (void)targetYaw; (void)bodyDenoiseSteps; (void)bodyStyle; (void)seed;
    return generate_body(h, speechID, ctxIn, encodedBatch, isFirstGeneration, isLastGeneration, collectTiming);
}

EXPORT void *ACC_GenerateBodyFromBatchMix(void *h, const char *speechID, void *ctxIn, void *encodedBatch,
                                          int isFirstGeneration, int isLastGeneration, const float *targetPos,
                                          float targetYaw, int bodyDenoiseSteps, int bodyStyle,
                                          const int *bodyStyleIds, const float *bodyStyleWeights, int bodyStyleCount,
                                          int seed, int collectTiming)
{
    (void)targetPos; (void)targetYaw; (void)bodyDenoiseSteps; (void)bodyStyle; (void)bodyStyleIds;
    (void)bodyStyleWeights; (void)bodyStyleCount; (void)seed;
    return generate_body(h, speechID, ctxIn, encodedBatch, isFirstGeneration, isLastGeneration, collectTiming);
}

EXPORT void ACC_StartInBetweenGeneration(void *h, const char *speechID, const float *startBodyFrames,
                                         int startBodyFrameCount, const float *targetBodyFrames,
                                         int targetBodyFrameCount, int frameCount, int normalizeStartFrames,
                                         int normalizeTargetFrames, int smoothingWindowFrames,
                                         float blendStartFraction, uint64_t smoothJointMask, int collectTiming)
{
    (void)normalizeStartFrames; (void)normalizeTargetFrames; (void)smoothingWindowFrames; (void)blendStartFraction;
    (void)smoothJointMask;
    Acc *a = h;
    if (!a) return;
    double t0 = now_ms();
    if (frameCount <= 0) {
        enqueue(a, new_result(R_INBETWEEN, speechID, 0));
        return;
    }
    /* The managed side passes the lengths of its keyframe arrays (floats). */
    float from[KEYFRAME_FLOATS], to[KEYFRAME_FLOATS];
    last_keyframe(startBodyFrames, startBodyFrameCount, from);
    first_keyframe(targetBodyFrames, targetBodyFrameCount, to);
    Result *r = new_result(R_INBETWEEN, speechID, 1);
    r->frameCount = frameCount;
    r->framesLength = frameCount * KEYFRAME_FLOATS;
    r->frames = malloc((size_t)r->framesLength * sizeof(float));
    inbetween(from, to, frameCount, r->frames);
    if (collectTiming) r->avgRolloutMs = (float)(now_ms() - t0);
    enqueue(a, r);
}

/* Results of the chain that have not been polled yet are dropped. */
EXPORT void ACC_CancelCurrentGenerationChain(void *h)
{
    if (h) drop_all(h);
}

/* ==================================================================== ABP_* (audio batcher) */

/* The batcher is driven from one thread. Its callback may call back into it (a reset from the handler, say), so
   every batch leaves the buffer before the callback runs. */

typedef void (*BatchCallback)(const char *speechID, void *encodedBatch, const float *originalAudio,
                              int originalAudioLength, int originalSampleRate, int isFirstGeneration,
                              int isLastGeneration);

typedef struct {
    int inputSampleRate;
    void *acc;
    BatchCallback cb;
    char *speechID;   /* speech being batched, NULL when none */
    int rate;         /* rate of the buffered audio */
    float *buf;
    int len, cap;
    int batchesSent;
    unsigned epoch;   /* changes whenever the speech state is cleared */
} Abp;

EXPORT void *ABP_Create(int inputSampleRate, void *acc)
{
    if (inputSampleRate <= 0) return NULL;
    Abp *b = calloc(1, sizeof(Abp));
    b->inputSampleRate = inputSampleRate;
    b->acc = acc;
    return b;
}

static void abp_clear(Abp *b)
{
    free(b->speechID);
    b->speechID = NULL;
    b->len = 0;
    b->batchesSent = 0;
    b->epoch++;
}

EXPORT void ABP_Destroy(void *h)
{
    Abp *b = h;
    if (!b) return;
    abp_clear(b);
    free(b->buf);
    free(b);
}

EXPORT void ABP_SetBatchCallback(void *h, BatchCallback cb)
{
    if (h) ((Abp *)h)->cb = cb;
}

EXPORT void ABP_Reset(void *h)
{
    if (h) abp_clear(h);
}

static void abp_append(Abp *b, const float *samples, int count)
{
    if (b->len + count > b->cap) {
        b->cap = (b->len + count) * 2;
        b->buf = realloc(b->buf, (size_t)b->cap * sizeof(float));
    }
    memcpy(b->buf + b->len, samples, (size_t)count * sizeof(float));
    b->len += count;
}

/* Takes the first `count` buffered samples out as one batch and hands it to the callback. With isLast the speech
   ends before the callback runs. */
static void abp_emit(Abp *b, int count, int isLast)
{
    char *speechID = dup_str(b->speechID);
    int rate = b->rate, isFirst = b->batchesSent == 0;
    float *audio = malloc((count > 0 ? count : 1) * sizeof(float));
    if (count > 0) memcpy(audio, b->buf, (size_t)count * sizeof(float));
    b->len -= count;
    if (b->len > 0) memmove(b->buf, b->buf + count, (size_t)b->len * sizeof(float));
    b->batchesSent++;
    if (isLast) abp_clear(b);

    int frames = (int)(((int64_t)count * FPS + rate - 1) / rate);
    EncodedBatch *enc = malloc(sizeof(EncodedBatch) + (size_t)frames * sizeof(float));
    enc->sampleCount = count;
    enc->sampleRate = rate;
    enc->frameCount = frames;
    for (int f = 0; f < frames; f++) {
        int from = (int)((int64_t)f * rate / FPS), to = (int)((int64_t)(f + 1) * rate / FPS);
        if (to > count) to = count;
        double sum = 0;
        for (int i = from; i < to; i++) sum += (double)audio[i] * audio[i];
        enc->loudness[f] = to > from ? fminf(1.0f, (float)sqrt(sum / (to - from)) * 5.0f) : 0.0f;
    }
    if (b->cb)
        b->cb(speechID, enc, count > 0 ? audio : NULL, count, rate, isFirst, isLast);
    else
        free(enc);
    free(audio);
    free(speechID);
}

static void abp_begin(Abp *b, const char *speechID, int rate)
{
    if (b->speechID && strcmp(b->speechID, speechID ? speechID : "") == 0) return;
    abp_clear(b);
    b->speechID = dup_str(speechID);
    b->rate = rate;
}

EXPORT void ABP_ProcessAudioDelta(void *h, const char *speechID, const float *samples, int count, int sampleRate)
{
    Abp *b = h;
    if (!b || !samples || count <= 0) return;
    int rate = sampleRate > 0 ? sampleRate : b->inputSampleRate;
    abp_begin(b, speechID, rate);
    if (rate == b->rate) {
        abp_append(b, samples, count);
    } else {
        /* a delta at another rate joins the speech resampled to the speech's rate */
        Resampler *r = ASR_Create(rate, b->rate, 0, 0, 0, 0);
        int max = ASR_GetMaxOutputLength(r, count);
        float *tmp = malloc((size_t)max * sizeof(float));
        int n = ASR_Process(r, samples, count, tmp, max);
        abp_append(b, tmp, n);
        free(tmp);
        ASR_Destroy(r);
    }
    /* Whole batches go out while more audio follows them; the rest waits for more audio or ABP_Finish. */
    unsigned epoch = b->epoch;
    int batch = b->rate * BATCH_FRAMES / FPS;
    while (b->epoch == epoch && b->len > batch)
        abp_emit(b, batch, 0);
}

/* The rest of the speech goes out as its last batch (an empty one when no audio is left). */
EXPORT void ABP_Finish(void *h, const char *speechID)
{
    Abp *b = h;
    if (!b) return;
    abp_begin(b, speechID, b->speechID ? b->rate : b->inputSampleRate);
    abp_emit(b, b->len, 1);
}
