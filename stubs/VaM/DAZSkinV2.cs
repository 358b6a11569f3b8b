// Stand-in for VaM's DAZSkinV2 (a character's CPU skinning) and its node types, with Quaternion2Angles.RotationOrder.
// VaM's own skinning is not rebuilt: SkinMesh copies the start vertices and calls SkinMeshPart over all of them, and
// SkinMeshPart leaves them as they are. Every method the plug-in patches is NoInlining and has no overload.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Quaternion2Angles
{
    public enum RotationOrder { XYZ, XZY, YXZ, YZX, ZXY, ZYX }
}

public class DAZSkinV2VertexWeights
{
    public int vertex;
    public float xweight, yweight, zweight;
    public float xleftbulge, xrightbulge, yleftbulge, yrightbulge, zleftbulge, zrightbulge;
}

public class DAZSkinV2GeneralVertexWeights
{
    public int vertex;
    public float weight;
}

public class DAZSkinV2BulgeFactors
{
    public float xposleft, xnegleft, xposright, xnegright;
    public float yposleft, ynegleft, yposright, ynegright;
    public float zposleft, znegleft, zposright, znegright;
}

public class DAZSkinV2Node
{
    public Quaternion2Angles.RotationOrder rotationOrder;
    public DAZSkinV2VertexWeights[] weights;
    public DAZSkinV2GeneralVertexWeights[] generalWeights;
    public int[] fullyWeightedVertices;
    public DAZSkinV2BulgeFactors bulgeFactors;
}

public class DAZSkinV2 : MonoBehaviour
{
    public DAZSkinV2Node[] nodes;
    public float bulgeScale = 0.0015f;
    protected int _numBones;
    protected Vector3[] startVertsCopy, workingVerts;
    protected Matrix4x4[] boneChangeFromOriginalMatrices, boneWorldToLocalMatrices, boneLocalToWorldMatrices;
    protected Vector3[] boneRotationAngles;
    protected bool _useGeneralWeights;

    // The stand-in's own: the owner gives the mesh and the bones' state (one matrix and angle per node), which VaM
    // builds itself, and reads the skinned vertices back.
    public void SetMesh(Vector3[] startVerts, Matrix4x4[] changeFromOriginal, Matrix4x4[] worldToLocal,
        Matrix4x4[] localToWorld, Vector3[] rotationAngles, bool useGeneralWeights)
    {
        startVertsCopy = startVerts;
        workingVerts = new Vector3[startVerts.Length];
        boneChangeFromOriginalMatrices = changeFromOriginal;
        boneWorldToLocalMatrices = worldToLocal;
        boneLocalToWorldMatrices = localToWorld;
        boneRotationAngles = rotationAngles;
        _numBones = changeFromOriginal.Length;
        _useGeneralWeights = useGeneralWeights;
    }

    public Vector3[] SkinnedVerts
    {
        get { return workingVerts; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartThreads()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopThreads()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkinMesh(bool forceSynchronous = false)
    {
        Array.Copy(startVertsCopy, workingVerts, startVertsCopy.Length);
        SkinMeshPart(0, startVertsCopy.Length - 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SkinMeshCPUandGPU(bool forceSynchronous = false)
    {
        SkinMesh(forceSynchronous);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SkinMeshPart(int startIndex, int stopIndex, bool[] onlyVerts = null, bool[] onlyBones = null)
    {
    }
}
