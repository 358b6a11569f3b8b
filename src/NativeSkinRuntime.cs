/*
 * Loads a native skinning library beside the plugin, checks its ABI version and the byte sizes of
 * the structs it shares, then uses Harmony to patch DAZSkinV2 so that SkinMeshPart's vertex work
 * runs in native code, with VaM's own skinning left running whenever any step fails. Each
 * DAZSkinV2 instance gets a SkinContext holding a native handle built from its node weight data.
 * Contexts are built under a lock and published through a copy-on-write array that readers scan
 * without locking. Each part call holds its context through an active-call count from prefix to
 * postfix, and a retired context's handle is destroyed only when that count reaches zero.
 * StartThreads, SkinMesh and SkinMeshCPUandGPU prebuild contexts, and StopThreads retires them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VaMMorphOptimizer
{
    internal static class NativeSkinRuntime
    {
        /// <summary>
        /// Owns every patch applied here; it is assigned before the first Patch call, so Dispose
        /// can remove patches that were applied before a later step threw.
        /// </summary>
        private static Harmony _harmony;

        /// <summary>
        /// Returns true only when the library loaded, both checks passed and every patch was
        /// applied; any exception goes through Dispose, which removes partial patches and contexts,
        /// and then returns false.
        /// </summary>
        internal static bool Initialize(ManualLogSource logger, string pluginGuid)
        {
            try { return InitializeRuntime(logger, pluginGuid); }
            catch (Exception exception)
            {
                Dispose();
                logger.LogError("Native skin acceleration startup failed; VaM skinning remains active: " + exception);
                return false;
            }
        }

        private static bool InitializeRuntime(ManualLogSource logger, string pluginGuid)
        {
            // The native DLL is looked up in the folder of this plugin's assembly.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string nativePath = Path.Combine(folder, "VaMLeanCore.Native.dll");
            logger.LogInfo("Loading native skin accelerator from " + nativePath + ".");
            if (!NativeMethods.Initialize(nativePath))
            {
                logger.LogError("Could not load native skin accelerator; VaM skinning remains active: "
                    + nativePath + " error=" + Marshal.GetLastWin32Error());
                return false;
            }
            // Only ABI version 1 is accepted; any other value stops startup before anything is
            // patched.
            if (NativeMethods.lc_skin_abi_version() != 1)
            {
                logger.LogError("Native skin accelerator ABI mismatch; VaM skinning remains active.");
                return false;
            }
            // Managed arrays are handed to native code as raw pointers, so every element size must
            // match what the library expects.
            if (!NativeLayout.IsValid())
            {
                logger.LogError("Native skin accelerator structure layout mismatch; VaM skinning remains active.");
                return false;
            }

            // Replace on, validation off and zero partitions, so Prefix always tries the native
            // path and never captures expected output.
            SkinMeshPartPatch.Initialize(logger, true, false, 0);
            _harmony = new Harmony(pluginGuid + ".native-skin");
            // The SkinMeshPart prefix can skip the original by returning false; the postfix checks
            // validation data and releases the context the prefix acquired.
            MethodInfo replaceMethod = AccessTools.Method(typeof(DAZSkinV2), "SkinMeshPart");
            _harmony.Patch(replaceMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SkinMeshPartPatch), "Prefix")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SkinMeshPartPatch), "Postfix")));
            // PreparePrefix builds the context before part calls start, so SkinMeshPart calls
            // usually find it already published instead of building it under the lock.
            MethodInfo threadsMethod = AccessTools.Method(typeof(DAZSkinV2), "StartThreads");
            _harmony.Patch(threadsMethod,
                prefix: new HarmonyMethod(AccessTools.Method(typeof(SkinMeshPartPatch), "PreparePrefix")));
            HarmonyMethod preparePatch = new HarmonyMethod(AccessTools.Method(
                typeof(SkinMeshPartPatch), "PreparePrefix"));
            MethodInfo skinMeshMethod = AccessTools.Method(typeof(DAZSkinV2), "SkinMesh");
            _harmony.Patch(skinMeshMethod, prefix: preparePatch);
            MethodInfo gpuMethod = AccessTools.Method(typeof(DAZSkinV2), "SkinMeshCPUandGPU");
            _harmony.Patch(gpuMethod, prefix: preparePatch);
            // After StopThreads, every context of that instance is retired.
            MethodInfo stopMethod = AccessTools.Method(typeof(DAZSkinV2), "StopThreads");
            _harmony.Patch(stopMethod,
                postfix: new HarmonyMethod(AccessTools.Method(typeof(SkinMeshPartPatch), "RetirePostfix")));
            logger.LogInfo("Native skin acceleration active.");
            return true;
        }

        internal static void Dispose()
        {
            // Unpatching by this instance's Id leaves other Harmony owners' patches on the same
            // methods in place.
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
            _harmony = null;
            // Contexts still in use are only marked retired here; their last Release destroys the
            // native handle.
            SkinMeshPartPatch.DisposeAll();
        }
    }

    /// <summary>
    /// Native skin state for one DAZSkinV2 instance and one nodes array, both matched by reference.
    /// The int fields serve as 0/1 flags or counters changed through Interlocked, so worker threads
    /// can update them without the registry lock.
    /// </summary>
    internal sealed class SkinContext
    {
        public DAZSkinV2 Instance;
        public DAZSkinV2Node[] Nodes;
        /// <summary>
        /// Native handle from lc_skin_create; set to IntPtr.Zero once Destroy has freed it.
        /// </summary>
        public IntPtr Handle;
        /// <summary>
        /// Number of SkinMeshPart calls between Acquire and Release; a retired context is destroyed
        /// only when this reaches zero.
        /// </summary>
        public int ActiveCalls;
        /// <summary>
        /// Set once the context is removed from the published array; Find then skips it.
        /// </summary>
        public int Retired;
        /// <summary>
        /// Guards Destroy so the native handle is freed once even when Retire and Release both
        /// reach it.
        /// </summary>
        public int Destroyed;
        /// <summary>
        /// Once set, Acquire returns null for this context, so its instance stays on VaM's skinning
        /// until the context is replaced.
        /// </summary>
        public int Disabled;
        public int FailureLogged;
        /// <summary>
        /// Counts validation attempts; only the first _validationPartitions of them run a
        /// validation pass.
        /// </summary>
        public int ValidationClaims;
        public int ValidationPasses;
        public int ValidationFailures;
    }

    /// <summary>
    /// Carries data from Prefix to Postfix through Harmony's __state. Acquired tells Postfix to
    /// Release the context; Expected holds native output written into a copy of workingVerts, for
    /// the inclusive vertex range Start to Stop.
    /// </summary>
    internal sealed class ValidationState
    {
        public SkinContext Context;
        public bool Acquired;
        public Vector3[] Expected;
        public int Start;
        public int Stop;
    }

    /// <summary>
    /// Binds the native exports at run time from an explicit path by way of LoadLibrary and
    /// GetProcAddress, storing each as a Cdecl delegate.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        private static AbiVersionDelegate _abiVersion;
        private static SkinCreateDelegate _skinCreate;
        private static SkinSetNodeDelegate _skinSetNode;
        private static SkinDestroyDelegate _skinDestroy;
        private static SkinMeshPartDelegate _skinMeshPart;

        /// <summary>
        /// Returns false only when LoadLibrary fails; a missing export makes Bind throw, and
        /// Initialize's catch reports that.
        /// </summary>
        internal static bool Initialize(string path)
        {
            IntPtr module = LoadLibrary(path);
            if (module == IntPtr.Zero) return false;
            _abiVersion = (AbiVersionDelegate)Bind(module, "lc_skin_abi_version",
                typeof(AbiVersionDelegate));
            _skinCreate = (SkinCreateDelegate)Bind(module, "lc_skin_create",
                typeof(SkinCreateDelegate));
            _skinSetNode = (SkinSetNodeDelegate)Bind(module, "lc_skin_set_node",
                typeof(SkinSetNodeDelegate));
            _skinDestroy = (SkinDestroyDelegate)Bind(module, "lc_skin_destroy",
                typeof(SkinDestroyDelegate));
            _skinMeshPart = (SkinMeshPartDelegate)Bind(module, "lc_skin_mesh_part",
                typeof(SkinMeshPartDelegate));
            return true;
        }

        private static Delegate Bind(IntPtr module, string name, Type delegateType)
        {
            IntPtr address = GetProcAddress(module, name);
            if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
            // The delegate type's UnmanagedFunctionPointer attribute sets the Cdecl calling
            // convention used for the call.
            return Marshal.GetDelegateForFunctionPointer(address, delegateType);
        }

        internal static int lc_skin_abi_version() { return _abiVersion(); }
        internal static IntPtr lc_skin_create(int nodeCount) { return _skinCreate(nodeCount); }

        /// <summary>
        /// Build treats a zero result as failure; each array pointer may be IntPtr.Zero when its
        /// count is zero.
        /// </summary>
        internal static int lc_skin_set_node(IntPtr handle, int nodeIndex, int rotationOrder,
            IntPtr weights, int weightCount, IntPtr generalWeights, int generalCount,
            IntPtr fullVertices, int fullCount, ref NativeBulge bulge)
        {
            return _skinSetNode(handle, nodeIndex, rotationOrder, weights, weightCount,
                generalWeights, generalCount, fullVertices, fullCount, ref bulge);
        }

        internal static void lc_skin_destroy(IntPtr handle) { _skinDestroy(handle); }

        /// <summary>
        /// Zero means the native side rejected its inputs, and TryRun then disables the context;
        /// bool arrays and Unity structs pass as plain pointers.
        /// </summary>
        internal static int lc_skin_mesh_part(IntPtr handle, int startIndex, int stopIndex,
            IntPtr onlyVerts, IntPtr onlyBones, IntPtr startVerts, IntPtr workingVerts,
            IntPtr changeMatrices, IntPtr worldToLocal, IntPtr localToWorld, IntPtr rotationAngles,
            float bulgeScale, int useGeneralWeights)
        {
            return _skinMeshPart(handle, startIndex, stopIndex, onlyVerts, onlyBones, startVerts,
                workingVerts, changeMatrices, worldToLocal, localToWorld, rotationAngles,
                bulgeScale, useGeneralWeights);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int AbiVersionDelegate();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr SkinCreateDelegate(int nodeCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void SkinDestroyDelegate(IntPtr handle);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SkinMeshPartDelegate(IntPtr handle, int startIndex, int stopIndex,
            IntPtr onlyVerts, IntPtr onlyBones, IntPtr startVerts, IntPtr workingVerts,
            IntPtr changeMatrices, IntPtr worldToLocal, IntPtr localToWorld, IntPtr rotationAngles,
            float bulgeScale, int useGeneralWeights);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SkinSetNodeDelegate(IntPtr handle, int nodeIndex, int rotationOrder,
            IntPtr weights, int weightCount, IntPtr generalWeights, int generalCount,
            IntPtr fullVertices, int fullCount, ref NativeBulge bulge);
    }

    /// <summary>
    /// Vector3 is three floats (12 bytes) and Matrix4x4 sixteen (64 bytes); the three native struct
    /// sizes must match the native definitions, or element offsets in the pinned arrays would be
    /// misread.
    /// </summary>
    internal static class NativeLayout
    {
        internal static bool IsValid()
        {
            return Marshal.SizeOf(typeof(NativeWeight)) == 40
                   && Marshal.SizeOf(typeof(NativeGeneralWeight)) == 8
                   && Marshal.SizeOf(typeof(NativeBulge)) == 48
                   && Marshal.SizeOf(typeof(Vector3)) == 12
                   && Marshal.SizeOf(typeof(Matrix4x4)) == 64;
        }
    }

    /// <summary>
    /// Holds the Harmony patch methods and the context registry. _contexts is read without locking
    /// by Find, while _contexts and AllContexts are only changed under Sync, and native destroy
    /// calls happen after that lock is released.
    /// </summary>
    internal static class SkinMeshPartPatch
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Never edited in place, only replaced, so a concurrent Find sees either the whole old
        /// array or the whole new one; volatile makes the new array visible to worker threads.
        /// </summary>
        private static volatile SkinContext[] _contexts = new SkinContext[0];
        /// <summary>
        /// Tracks live contexts for DisposeAll; a context is added when built and removed when
        /// retired.
        /// </summary>
        private static readonly List<SkinContext> AllContexts = new List<SkinContext>();
        private static ManualLogSource _log;
        private static bool _replace;
        private static bool _validate;
        /// <summary>
        /// Per-context count of part calls that run a validation pass; 0 disables validation even
        /// when _validate is set.
        /// </summary>
        private static int _validationPartitions;

        internal static void Initialize(ManualLogSource log, bool replace, bool validate, int validationPartitions)
        {
            _log = log;
            _replace = replace;
            _validate = validate;
            _validationPartitions = validationPartitions;
        }

        /// <summary>
        /// Lock-free lookup. If the instance's nodes array is replaced, no context matches, so
        /// Ensure builds a new one and retires the old one.
        /// </summary>
        private static SkinContext Find(DAZSkinV2 instance, DAZSkinV2Node[] nodes)
        {
            SkinContext[] contexts = _contexts;
            for (int i = 0; i < contexts.Length; ++i)
                if (ReferenceEquals(contexts[i].Instance, instance)
                    && ReferenceEquals(contexts[i].Nodes, nodes)
                    && contexts[i].Retired == 0)
                    return contexts[i];
            return null;
        }

        /// <summary>
        /// Double-checked: the first Find avoids the lock on the common path, and the second stops
        /// two racing threads from both building a context. A failed Build registers nothing, so
        /// later calls try again.
        /// </summary>
        private static SkinContext Ensure(DAZSkinV2 instance, DAZSkinV2Node[] nodes, int numBones)
        {
            SkinContext context = Find(instance, nodes);
            if (context != null) return context;
            lock (Sync)
            {
                context = Find(instance, nodes);
                if (context != null) return context;
                Stopwatch timer = Stopwatch.StartNew();
                SkinContext created = Build(instance, nodes, numBones);
                if (created == null) return null;
                SkinContext[] current = _contexts;
                List<SkinContext> next = new List<SkinContext>();
                List<SkinContext> retiredContexts = new List<SkinContext>();
                // Any older context of the same instance, such as one for an earlier nodes array,
                // leaves the published set and is retired after the new array is published.
                for (int i = 0; i < current.Length; ++i)
                {
                    if (ReferenceEquals(current[i].Instance, instance))
                        retiredContexts.Add(current[i]);
                    else
                        next.Add(current[i]);
                }
                next.Add(created);
                _contexts = next.ToArray();
                AllContexts.Add(created);
                for (int i = 0; i < retiredContexts.Count; ++i)
                {
                    AllContexts.Remove(retiredContexts[i]);
                    // Retire destroys the handle now only if no call holds the context; otherwise
                    // the last Release does it.
                    Retire(retiredContexts[i]);
                }
                timer.Stop();
                _log.LogInfo("Prepared native skin context: bones=" + numBones
                    + ", elapsed-ms=" + timer.Elapsed.TotalMilliseconds.ToString("F1") + ".");
                return created;
            }
        }

        /// <summary>
        /// Increments ActiveCalls before checking Retired, so a Retire racing with this call either
        /// sees the count and defers destroy, or this call sees the flag and backs out. After two
        /// passes that both hit a retired context it returns null and VaM skins the part.
        /// </summary>
        private static SkinContext Acquire(DAZSkinV2 instance, DAZSkinV2Node[] nodes, int numBones)
        {
            for (int pass = 0; pass < 2; ++pass)
            {
                SkinContext context = Ensure(instance, nodes, numBones);
                if (context == null || context.Disabled != 0) return null;
                Interlocked.Increment(ref context.ActiveCalls);
                if (context.Retired == 0 && context.Disabled == 0) return context;
                Release(context);
            }
            return null;
        }

        /// <summary>
        /// The caller whose decrement reaches zero on a retired context destroys it.
        /// </summary>
        private static void Release(SkinContext context)
        {
            if (context == null) return;
            if (Interlocked.Decrement(ref context.ActiveCalls) == 0 && context.Retired != 0)
                Destroy(context);
        }

        /// <summary>
        /// The flag is set before ActiveCalls is read, mirroring Acquire's order, so no caller can
        /// keep using a destroyed handle.
        /// </summary>
        private static void Retire(SkinContext context)
        {
            if (context == null) return;
            Interlocked.Exchange(ref context.Retired, 1);
            if (context.ActiveCalls == 0) Destroy(context);
        }

        private static void Destroy(SkinContext context)
        {
            // CompareExchange lets only the first caller free the handle, even when Retire and
            // Release arrive together.
            if (context == null || Interlocked.CompareExchange(ref context.Destroyed, 1, 0) != 0) return;
            NativeMethods.lc_skin_destroy(context.Handle);
            context.Handle = IntPtr.Zero;
        }

        /// <summary>
        /// The context stays published, so Find still returns it and Acquire refuses it, keeping
        /// the instance on VaM's path; the error is logged once per context.
        /// </summary>
        private static void Disable(SkinContext context, string reason)
        {
            if (context == null) return;
            Interlocked.Exchange(ref context.Disabled, 1);
            if (Interlocked.CompareExchange(ref context.FailureLogged, 1, 0) == 0)
                _log.LogError("Native skin disabled for one context; VaM fallback active: " + reason);
        }

        /// <summary>
        /// Returns null for null nodes, a bone count of zero or less, or fewer nodes than bones. It
        /// then uploads each node into a handle sized for numBones, and any exception destroys that
        /// handle and returns null.
        /// </summary>
        private static SkinContext Build(DAZSkinV2 instance, DAZSkinV2Node[] nodes, int numBones)
        {
            if (nodes == null || numBones <= 0 || nodes.Length < numBones) return null;
            IntPtr handle = NativeMethods.lc_skin_create(numBones);
            if (handle == IntPtr.Zero) return null;
            try
            {
                for (int index = 0; index < numBones; ++index)
                {
                    DAZSkinV2Node source = nodes[index];
                    if (source == null) throw new InvalidOperationException("Null skin node " + index);
                    NativeWeight[] weights = ConvertWeights(source.weights);
                    NativeGeneralWeight[] generalWeights = ConvertGeneralWeights(source.generalWeights);
                    // A missing fully weighted list becomes an empty array, so the count sent is 0
                    // and Pin returns IntPtr.Zero.
                    int[] fullVertices = source.fullyWeightedVertices ?? new int[0];
                    NativeBulge bulge = ConvertBulge(source.bulgeFactors);
                    // Each node's arrays stay pinned only for its lc_skin_set_node call; the
                    // finally frees them even when the call fails or throws.
                    GCHandle p1 = default(GCHandle), p2 = default(GCHandle), p3 = default(GCHandle);
                    try
                    {
                        IntPtr pw = Pin(weights, ref p1);
                        IntPtr pg = Pin(generalWeights, ref p2);
                        IntPtr pf = Pin(fullVertices, ref p3);
                        int ok = NativeMethods.lc_skin_set_node(handle, index, (int)source.rotationOrder,
                            pw, weights.Length, pg, generalWeights.Length, pf, fullVertices.Length, ref bulge);
                        if (ok == 0) throw new InvalidOperationException("Native node allocation failed " + index);
                    }
                    finally
                    {
                        if (p1.IsAllocated) p1.Free();
                        if (p2.IsAllocated) p2.Free();
                        if (p3.IsAllocated) p3.Free();
                    }
                }
                return new SkinContext { Instance = instance, Nodes = nodes, Handle = handle };
            }
            catch (Exception exception)
            {
                NativeMethods.lc_skin_destroy(handle);
                _log.LogError("Native skin context failed: " + exception);
                return null;
            }
        }

        /// <summary>
        /// Copies each weight field by field into the fixed-layout struct passed to native code;
        /// null or empty input yields an empty array.
        /// </summary>
        private static NativeWeight[] ConvertWeights(DAZSkinV2VertexWeights[] source)
        {
            if (source == null || source.Length == 0) return new NativeWeight[0];
            NativeWeight[] result = new NativeWeight[source.Length];
            for (int i = 0; i < source.Length; ++i)
            {
                DAZSkinV2VertexWeights item = source[i];
                result[i].Vertex = item.vertex;
                result[i].XWeight = item.xweight;
                result[i].YWeight = item.yweight;
                result[i].ZWeight = item.zweight;
                result[i].XLeftBulge = item.xleftbulge;
                result[i].XRightBulge = item.xrightbulge;
                result[i].YLeftBulge = item.yleftbulge;
                result[i].YRightBulge = item.yrightbulge;
                result[i].ZLeftBulge = item.zleftbulge;
                result[i].ZRightBulge = item.zrightbulge;
            }
            return result;
        }

        private static NativeGeneralWeight[] ConvertGeneralWeights(DAZSkinV2GeneralVertexWeights[] source)
        {
            if (source == null || source.Length == 0) return new NativeGeneralWeight[0];
            NativeGeneralWeight[] result = new NativeGeneralWeight[source.Length];
            for (int i = 0; i < source.Length; ++i)
            {
                result[i].Vertex = source[i].vertex;
                result[i].Weight = source[i].weight;
            }
            return result;
        }

        /// <summary>
        /// A null source yields an all-zero bulge struct.
        /// </summary>
        private static NativeBulge ConvertBulge(DAZSkinV2BulgeFactors source)
        {
            NativeBulge result = new NativeBulge();
            if (source == null) return result;
            result.XPosLeft = source.xposleft; result.XNegLeft = source.xnegleft;
            result.XPosRight = source.xposright; result.XNegRight = source.xnegright;
            result.YPosLeft = source.yposleft; result.YNegLeft = source.ynegleft;
            result.YPosRight = source.yposright; result.YNegRight = source.ynegright;
            result.ZPosLeft = source.zposleft; result.ZNegLeft = source.znegleft;
            result.ZPosRight = source.zposright; result.ZNegRight = source.znegright;
            return result;
        }

        /// <summary>
        /// Null or empty arrays get no GCHandle, leaving pin at its default so IsAllocated is false
        /// in the caller's finally.
        /// </summary>
        private static IntPtr Pin(Array values, ref GCHandle pin)
        {
            if (values == null || values.Length == 0) return IntPtr.Zero;
            pin = GCHandle.Alloc(values, GCHandleType.Pinned);
            return pin.AddrOfPinnedObject();
        }

        /// <summary>
        /// Returns false without calling native code if any required array is null or empty.
        /// onlyVerts and onlyBones may be null, since fixed on a null or empty array gives a null
        /// pointer.
        /// </summary>
        private static unsafe bool Run(SkinContext context, int startIndex, int stopIndex,
            bool[] onlyVerts, bool[] onlyBones, Vector3[] startVerts, Vector3[] workingVerts,
            Matrix4x4[] changeMatrices, Matrix4x4[] worldToLocal, Matrix4x4[] localToWorld,
            Vector3[] rotationAngles, float bulgeScale, bool useGeneralWeights)
        {
            if (startVerts == null || workingVerts == null || changeMatrices == null
                || worldToLocal == null || localToWorld == null || rotationAngles == null
                || startVerts.Length == 0 || workingVerts.Length == 0 || changeMatrices.Length == 0
                || worldToLocal.Length == 0 || localToWorld.Length == 0 || rotationAngles.Length == 0)
                return false;
            fixed (Vector3* sv = startVerts)
            fixed (Vector3* wv = workingVerts) fixed (Matrix4x4* cm = changeMatrices)
            fixed (Matrix4x4* wl = worldToLocal) fixed (Matrix4x4* lw = localToWorld)
            fixed (Vector3* rot = rotationAngles) fixed (bool* verts = onlyVerts)
            fixed (bool* bones = onlyBones)
            {
                return NativeMethods.lc_skin_mesh_part(context.Handle, startIndex, stopIndex,
                    new IntPtr(verts), new IntPtr(bones), new IntPtr(sv), new IntPtr(wv),
                    new IntPtr(cm), new IntPtr(wl), new IntPtr(lw), new IntPtr(rot),
                    bulgeScale, useGeneralWeights ? 1 : 0) != 0;
            }
        }

        /// <summary>
        /// Any rejection or exception disables the context, so the native path is never retried for
        /// it; the result tells the caller whether native code produced the vertices.
        /// </summary>
        private static bool TryRun(SkinContext context, int startIndex, int stopIndex,
            bool[] onlyVerts, bool[] onlyBones, Vector3[] startVerts, Vector3[] workingVerts,
            Matrix4x4[] changeMatrices, Matrix4x4[] worldToLocal, Matrix4x4[] localToWorld,
            Vector3[] rotationAngles, float bulgeScale, bool useGeneralWeights)
        {
            try
            {
                bool accepted = Run(context, startIndex, stopIndex, onlyVerts, onlyBones,
                    startVerts, workingVerts, changeMatrices, worldToLocal, localToWorld,
                    rotationAngles, bulgeScale, useGeneralWeights);
                if (!accepted) Disable(context, "native call rejected its inputs");
                return accepted;
            }
            catch (Exception exception)
            {
                Disable(context, exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Harmony injects private fields by name: ___x reads field x, and four underscores reach
        /// fields whose names start with an underscore, such as _numBones. Returning false skips
        /// VaM's SkinMeshPart, and returning true lets it run.
        /// </summary>
        private static bool Prefix(DAZSkinV2 __instance, int startIndex, int stopIndex,
            bool[] onlyVerts, bool[] onlyBones, DAZSkinV2Node[] ___nodes, int ____numBones,
            Vector3[] ___startVertsCopy, Vector3[] ___workingVerts,
            Matrix4x4[] ___boneChangeFromOriginalMatrices, Matrix4x4[] ___boneWorldToLocalMatrices,
            Matrix4x4[] ___boneLocalToWorldMatrices, Vector3[] ___boneRotationAngles,
            float ___bulgeScale, bool ____useGeneralWeights, out ValidationState __state)
        {
            __state = null;
            if (!_replace && !_validate) return true;
            SkinContext context = Acquire(__instance, ___nodes, ____numBones);
            // No usable context means VaM skins the part, and the null state makes Postfix do
            // nothing.
            if (context == null) return true;
            __state = new ValidationState();
            __state.Context = context;
            __state.Acquired = true;
            // The first _validationPartitions calls per context validate. With 4, claims 1 to 4
            // run a pass and claim 5 onward do not. The pass writes native output into a clone,
            // leaving workingVerts for the real run.
            if (_validate && Interlocked.Increment(ref context.ValidationClaims) <= _validationPartitions)
            {
                Vector3[] expected;
                try
                {
                    expected = (Vector3[])___workingVerts.Clone();
                }
                catch (Exception exception)
                {
                    Disable(context, "validation setup failed: " + exception.Message);
                    Release(context);
                    __state = null;
                    return true;
                }
                // Expected is stored only when the native run succeeded; a failed run has already
                // disabled the context.
                if (TryRun(context, startIndex, stopIndex, onlyVerts, onlyBones,
                    ___startVertsCopy, expected, ___boneChangeFromOriginalMatrices,
                    ___boneWorldToLocalMatrices, ___boneLocalToWorldMatrices,
                    ___boneRotationAngles, ___bulgeScale, ____useGeneralWeights))
                {
                    __state.Expected = expected;
                    __state.Start = startIndex;
                    __state.Stop = stopIndex;
                }
            }
            // When validation disabled the context, VaM's method runs; Acquired stays true, so
            // Postfix still releases the context.
            if (context.Disabled != 0) return true;
            if (!_replace) return true;
            // Skips the original only when the native run succeeded; a rejected or failed run lets
            // VaM compute the part.
            return !TryRun(context, startIndex, stopIndex, onlyVerts, onlyBones, ___startVertsCopy,
                ___workingVerts, ___boneChangeFromOriginalMatrices, ___boneWorldToLocalMatrices,
                ___boneLocalToWorldMatrices, ___boneRotationAngles, ___bulgeScale,
                ____useGeneralWeights);
        }

        /// <summary>
        /// Compares workingVerts with Expected over the inclusive range, using the largest per-axis
        /// absolute difference. For differences of (0.00001, 0.00003, 0) the distance is 0.00003,
        /// which is above the 0.00002 limit, so the pass fails and the context is disabled.
        /// </summary>
        private static void Postfix(Vector3[] ___workingVerts, ValidationState __state)
        {
            if (__state == null) return;
            try
            {
                if (__state.Expected == null || ___workingVerts == null) return;
                float max = 0f;
                int worstIndex = -1;
                // Stop is clamped to the last vertex and Start to zero, so an out-of-range span
                // cannot index past the array.
                int stop = Math.Min(__state.Stop, ___workingVerts.Length - 1);
                for (int index = Math.Max(0, __state.Start); index <= stop; ++index)
                {
                    Vector3 left = ___workingVerts[index];
                    Vector3 right = __state.Expected[index];
                    float distance = Math.Max(Math.Abs(left.x - right.x),
                        Math.Max(Math.Abs(left.y - right.y), Math.Abs(left.z - right.z)));
                    // NaN never compares greater, so it is tested explicitly; once max is NaN,
                    // only later NaN vertices move worstIndex.
                    if (float.IsNaN(distance) || distance > max)
                    {
                        max = distance;
                        worstIndex = index;
                    }
                }
                // An empty range leaves max at 0 and counts as a pass, with worstIndex still -1.
                if (!float.IsNaN(max) && max <= 0.00002f)
                {
                    int passedCount = Interlocked.Increment(ref __state.Context.ValidationPasses);
                    _log.LogInfo("Skin validation pass " + passedCount
                        + ": range=" + __state.Start + "-" + __state.Stop + ", maxError="
                        + max.ToString("G9") + ".");
                }
                else
                {
                    Interlocked.Increment(ref __state.Context.ValidationFailures);
                    Disable(__state.Context, "validation mismatch at vertex " + worstIndex
                        + ", maxError=" + max.ToString("G9"));
                }
            }
            finally
            {
                // Runs on every path, including the early return when no expected data was
                // captured, so each acquired context is released.
                if (__state.Acquired) Release(__state.Context);
            }
        }

        /// <summary>
        /// Builds the context only; nothing is acquired, so no Release is needed.
        /// </summary>
        private static void PreparePrefix(DAZSkinV2 __instance, DAZSkinV2Node[] ___nodes, int ____numBones)
        {
            if (_replace || _validate) Ensure(__instance, ___nodes, ____numBones);
        }

        /// <summary>
        /// Removes the instance's contexts from both collections under the lock and retires them
        /// after releasing it, so native destroy calls run outside Sync.
        /// </summary>
        private static void RetirePostfix(DAZSkinV2 __instance)
        {
            List<SkinContext> retired = new List<SkinContext>();
            lock (Sync)
            {
                SkinContext[] contexts = _contexts;
                List<SkinContext> next = new List<SkinContext>();
                for (int index = 0; index < contexts.Length; ++index)
                {
                    if (ReferenceEquals(contexts[index].Instance, __instance))
                    {
                        retired.Add(contexts[index]);
                        AllContexts.Remove(contexts[index]);
                    }
                    else
                    {
                        next.Add(contexts[index]);
                    }
                }
                _contexts = next.ToArray();
            }
            for (int index = 0; index < retired.Count; ++index) Retire(retired[index]);
            if (retired.Count > 0)
                _log.LogInfo("Retired native skin contexts: " + retired.Count + ".");
        }

        /// <summary>
        /// Empties the registry under the lock, then retires each context; any still held by an
        /// in-flight call is destroyed by its last Release.
        /// </summary>
        internal static void DisposeAll()
        {
            SkinContext[] all;
            lock (Sync)
            {
                all = AllContexts.ToArray();
                AllContexts.Clear();
                _contexts = new SkinContext[0];
            }
            for (int index = 0; index < all.Length; ++index) Retire(all[index]);
        }
    }
}
