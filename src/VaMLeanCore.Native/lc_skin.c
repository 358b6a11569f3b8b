/* VaMLeanCore.Native: VaM LeanCore's native skin accelerator. It computes what VaM's managed
   DAZSkinV2.SkinMeshPart computes (TriAx skinning with bulges, general weights, fully weighted vertices), for
   src/NativeSkinRuntime.cs, which calls these five cdecl functions in place of it. Plain C99: no SIMD, no threads.
   Unity's Vector3 is 3 floats; its Matrix4x4 is 16 floats, column-major: element (row r, column c) is m[c * 4 + r].
   Build it with -ffp-contract=off: the managed code rounds every product and sum, so fused multiply-adds differ. */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define LC_EXPORT __declspec(dllexport)
#else
#define LC_EXPORT __attribute__((visibility("default")))
#endif

/* The C# structs of src/NativeSkinStructs.cs, field for field. */
typedef struct
{
    int vertex;
    float weight[3];     /* XWeight, YWeight, ZWeight */
    float bulge[3][2];   /* XLeftBulge, XRightBulge, YLeftBulge, YRightBulge, ZLeftBulge, ZRightBulge */
} NativeWeight;

typedef struct
{
    int vertex;
    float weight;
} NativeGeneralWeight;

typedef struct
{
    float factor[3][4];  /* per axis X, Y, Z: PosLeft, NegLeft, PosRight, NegRight */
} NativeBulge;

typedef char lc_weight_is_40_bytes[sizeof(NativeWeight) == 40 ? 1 : -1];
typedef char lc_general_weight_is_8_bytes[sizeof(NativeGeneralWeight) == 8 ? 1 : -1];
typedef char lc_bulge_is_48_bytes[sizeof(NativeBulge) == 48 ? 1 : -1];

typedef struct
{
    int rotationOrder;
    NativeWeight *weights;
    int weightCount;
    NativeGeneralWeight *generalWeights;
    int generalCount;
    int *fullVertices;
    int fullCount;
    NativeBulge bulge;
} Node;

typedef struct
{
    int nodeCount;
    Node nodes[];
} Skin;

/* The axes in the order they are applied, for each Quaternion2Angles.RotationOrder (XYZ=0 ... ZYX=5): the
   reverse of the order's name. 0 is X, 1 is Y, 2 is Z. */
static const int AxisOrder[6][3] = { { 2, 1, 0 }, { 1, 2, 0 }, { 2, 0, 1 }, { 0, 2, 1 }, { 1, 0, 2 }, { 0, 1, 2 } };

/* The two coordinates (i, j) an axis turns: i' = i cos - j sin, j' = i sin + j cos. X: (y, z); Y: (z, x); Z: (x, y). */
static const int AxisPlane[3][2] = { { 1, 2 }, { 2, 0 }, { 0, 1 } };

/* out = M * v, the affine 3x4 product; out may be v. */
static void Transform(const float *m, const float *v, float *out)
{
    float x = v[0], y = v[1], z = v[2];
    out[0] = m[0] * x + m[4] * y + m[8] * z + m[12];
    out[1] = m[1] * x + m[5] * y + m[9] * z + m[13];
    out[2] = m[2] * x + m[6] * y + m[10] * z + m[14];
}

static void FreeNode(Node *node)
{
    free(node->weights);
    free(node->generalWeights);
    free(node->fullVertices);
    memset(node, 0, sizeof(Node));
}

/* A copy of count items of size bytes; *ok becomes 0 when the input is bad or memory runs out. */
static void *Copy(const void *source, int count, size_t size, int *ok)
{
    void *copy;
    if (count < 0 || (count > 0 && source == NULL)) *ok = 0;
    if (count <= 0 || !*ok) return NULL;
    copy = malloc((size_t)count * size);
    if (copy == NULL) *ok = 0;
    else memcpy(copy, source, (size_t)count * size);
    return copy;
}

LC_EXPORT int lc_skin_abi_version(void)
{
    return 1;
}

LC_EXPORT void *lc_skin_create(int nodeCount)
{
    Skin *skin;
    if (nodeCount < 0) return NULL;
    skin = calloc(1, sizeof(Skin) + (size_t)nodeCount * sizeof(Node));
    if (skin != NULL) skin->nodeCount = nodeCount;
    return skin;
}

LC_EXPORT void lc_skin_destroy(void *handle)
{
    Skin *skin = handle;
    int i;
    if (skin == NULL) return;
    for (i = 0; i < skin->nodeCount; ++i) FreeNode(&skin->nodes[i]);
    free(skin);
}

LC_EXPORT int lc_skin_set_node(void *handle, int node, int rotationOrder, const NativeWeight *weights, int weightCount,
    const NativeGeneralWeight *generalWeights, int generalCount, const int *fullVertices, int fullCount,
    const NativeBulge *bulge)
{
    Skin *skin = handle;
    Node *target;
    int ok = 1;
    if (skin == NULL || node < 0 || node >= skin->nodeCount || rotationOrder < 0 || rotationOrder > 5) return 0;
    target = &skin->nodes[node];
    FreeNode(target);
    target->rotationOrder = rotationOrder;
    target->weights = Copy(weights, weightCount, sizeof(NativeWeight), &ok);
    target->weightCount = weightCount;
    target->generalWeights = Copy(generalWeights, generalCount, sizeof(NativeGeneralWeight), &ok);
    target->generalCount = generalCount;
    target->fullVertices = Copy(fullVertices, fullCount, sizeof(int), &ok);
    target->fullCount = fullCount;
    if (bulge != NULL) target->bulge = *bulge;
    if (!ok) FreeNode(target);
    return ok;
}

/* One weighted vertex that is not fully weighted: into the bone's space, the three axis turns each followed by
   that axis's bulges, and back. amount[axis][k] is the bulge amount posLeft, posRight, negLeft, negRight
   (k = 0..3), in force when active[axis][k]. */
static void SkinVertex(const Node *node, const NativeWeight *w, const float *angle, float amount[3][4],
    int active[3][4], const float *worldToLocal, const float *localToWorld, float *vertex)
{
    float p[3];
    int step, k;
    Transform(worldToLocal, vertex, p);
    for (step = 0; step < 3; ++step)
    {
        int axis = AxisOrder[node->rotationOrder][step];
        int i = AxisPlane[axis][0], j = AxisPlane[axis][1];
        if (w->weight[axis] > 0.0f)
        {
            float t = angle[axis] * w->weight[axis];
            float s = (float)sin((double)t), c = (float)cos((double)t);
            float pi = p[i], pj = p[j];
            p[i] = pi * c - pj * s;
            p[j] = pi * s + pj * c;
        }
        for (k = 0; k < 4; ++k)
        {
            float side = w->bulge[axis][k & 1];
            if (active[axis][k] && side > 0.0f)
            {
                float scale = amount[axis][k] * side;
                p[i] += p[i] * scale;
                p[j] += p[j] * scale;
            }
        }
    }
    Transform(localToWorld, p, vertex);
}

LC_EXPORT int lc_skin_mesh_part(void *handle, int startIndex, int stopIndex, const unsigned char *onlyVerts,
    const unsigned char *onlyBones, const float *startVerts, float *workingVerts, const float *changeMatrices,
    const float *worldToLocal, const float *localToWorld, const float *rotationAngles, float bulgeScale,
    int useGeneralWeights)
{
    const Skin *skin = handle;
    int bone, n, axis;
    if (skin == NULL || startVerts == NULL || workingVerts == NULL || changeMatrices == NULL
        || worldToLocal == NULL || localToWorld == NULL || rotationAngles == NULL)
        return 0;
    for (bone = 0; bone < skin->nodeCount; ++bone)
    {
        const Node *node = &skin->nodes[bone];
        const float *change = changeMatrices + bone * 16;
        const float *angle = rotationAngles + bone * 3;
        float amount[3][4];
        int active[3][4];
        if (onlyBones != NULL && !onlyBones[bone]) continue;
        if (useGeneralWeights)
        {
            for (n = 0; n < node->generalCount; ++n)
            {
                int v = node->generalWeights[n].vertex;
                float weight = node->generalWeights[n].weight, moved[3];
                if (v < startIndex || v > stopIndex) continue;
                Transform(change, startVerts + v * 3, moved);
                workingVerts[v * 3] += moved[0] * weight;
                workingVerts[v * 3 + 1] += moved[1] * weight;
                workingVerts[v * 3 + 2] += moved[2] * weight;
            }
            continue;
        }
        for (axis = 0; axis < 3; ++axis)
        {
            const float *f = node->bulge.factor[axis];
            float a = angle[axis];
            int positive = a > 0.01f, negative = a < -0.01f;
            active[axis][0] = positive && f[0] != 0.0f;
            amount[axis][0] = f[0] * a * bulgeScale;
            active[axis][1] = positive && f[2] != 0.0f;
            amount[axis][1] = f[2] * a * bulgeScale;
            active[axis][2] = negative && f[1] != 0.0f;
            amount[axis][2] = f[1] * a * bulgeScale;
            active[axis][3] = negative && f[3] != 0.0f;
            amount[axis][3] = f[3] * a * bulgeScale;
        }
        for (n = 0; n < node->weightCount; ++n)
        {
            const NativeWeight *w = &node->weights[n];
            int v = w->vertex;
            if (v < startIndex || v > stopIndex || (onlyVerts != NULL && !onlyVerts[v])) continue;
            if (w->weight[0] > 0.99999f && w->weight[1] > 0.99999f && w->weight[2] > 0.99999f)
                Transform(change, workingVerts + v * 3, workingVerts + v * 3);
            else
                SkinVertex(node, w, angle, amount, active, worldToLocal + bone * 16, localToWorld + bone * 16,
                    workingVerts + v * 3);
        }
        for (n = 0; n < node->fullCount; ++n)
        {
            int v = node->fullVertices[n];
            if (v < startIndex || v > stopIndex || (onlyVerts != NULL && !onlyVerts[v])) continue;
            Transform(change, workingVerts + v * 3, workingVerts + v * 3);
        }
    }
    return 1;
}
