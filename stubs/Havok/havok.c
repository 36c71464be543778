// Stand-in for the Havok animation library wrapper: keeps a copy of each skeleton and animation
// it is given under an id; without the Havok runtime it parses no havok data, so skeletons come
// back empty and poses are identity transforms for the skeleton's bones. Errors go to the callback.
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef void (*Callback)(const char *text);
typedef struct { const char *Name; short ParentIndex; } SkeletonBoneData;
typedef struct { int Id, BoneCount; SkeletonBoneData *Bones; } SkeletonData;
typedef struct { float Translation[3], RotationQ[4], Scale[3]; } HavokTransform;
typedef struct { HavokTransform *BoneTransforms; } PoseData;

typedef struct Handle {
    int id, skeletonId, boneCount;
    float time;
    unsigned char *bytes;
    struct Handle *next;
} Handle;

static Callback errorFn;
static Handle *handles;
static int nextId;

static void report(const char *format, ...)
{
    char message[4200];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    if (errorFn) errorFn(message);
}

static Handle *find(int id, int animation)
{
    for (Handle *h = handles; h; h = h->next)
        if (h->id == id && (h->skeletonId != 0) == animation) return h;
    report(animation ? "Havok: unknown animated skeleton %d" : "Havok: unknown skeleton %d", id);
    return NULL;
}

static void drop(int id, int animation)
{
    Handle *h = find(id, animation);
    if (!h) return;
    for (Handle **p = &handles; *p; p = &(*p)->next)
        if (*p == h) { *p = h->next; break; }
    free(h->bytes);
    free(h);
}

static Handle *add(int skeletonId, int boneCount, const void *bytes, int length)
{
    Handle *h = calloc(1, sizeof *h);
    h->id = ++nextId;
    h->skeletonId = skeletonId;
    h->boneCount = boneCount;
    h->bytes = malloc(length > 0 ? length : 1);
    if (length > 0) memcpy(h->bytes, bytes, length);
    h->next = handles;
    handles = h;
    return h;
}

static unsigned char *readFile(const char *path, int *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) { report("Havok: cannot read %s", path); return NULL; }
    fseek(f, 0, SEEK_END);
    *length = (int)ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *bytes = malloc(*length > 0 ? *length : 1);
    *length = (int)fread(bytes, 1, *length, f);
    fclose(f);
    return bytes;
}

void InitHavok(Callback fn) { errorFn = fn; }

void ShutdownHavok(void)
{
    while (handles) { Handle *h = handles; handles = h->next; free(h->bytes); free(h); }
    nextId = 0;
}

void LoadSkeletonFromBytes(const void *bytes, int length, SkeletonData *skeleton)
{
    skeleton->Id = add(0, 0, bytes, length)->id;
    skeleton->BoneCount = 0;
    skeleton->Bones = NULL;
}

void LoadSkeletonFile(const char *path, SkeletonData *skeleton)
{
    int length;
    unsigned char *bytes = readFile(path, &length);
    if (!bytes) { skeleton->Id = -1; skeleton->BoneCount = 0; skeleton->Bones = NULL; return; }
    LoadSkeletonFromBytes(bytes, length, skeleton);
    free(bytes);
}

void UnloadSkeletonFile(int skeletonId) { drop(skeletonId, 0); }

int AnimateSkeletonFromBytes(int skeletonId, const void *bytes, int length)
{
    Handle *skeleton = find(skeletonId, 0);
    return skeleton ? add(skeletonId, skeleton->boneCount, bytes, length)->id : -1;
}

int AnimateSkeleton(int skeletonId, const char *path)
{
    int length;
    unsigned char *bytes = readFile(path, &length);
    if (!bytes) return -1;
    int id = AnimateSkeletonFromBytes(skeletonId, bytes, length);
    free(bytes);
    return id;
}

void UnloadAnimatedSkeleton(int animatedSkeletonId) { drop(animatedSkeletonId, 1); }

void StepAnimatedSkeleton(int animatedSkeletonId, float deltaTime)
{
    Handle *h = find(animatedSkeletonId, 1);
    if (h) h->time += deltaTime;
}

void SampleAnimatedSkeleton(int skeletonId, int animatedSkeletonId, PoseData *pose)
{
    Handle *skeleton = find(skeletonId, 0);
    if (!skeleton || !find(animatedSkeletonId, 1)) return;
    static const HavokTransform identity = { { 0, 0, 0 }, { 0, 0, 0, 1 }, { 1, 1, 1 } };
    for (int i = 0; i < skeleton->boneCount; i++) pose->BoneTransforms[i] = identity;
}

void LoadCollisionDataFile(const char *path)
{
    int length;
    free(readFile(path, &length));
}
