/*
 * Streams chunks of an .obnelin file into a GsplatRenderer and picks a level of detail for each
 * chunk from its distance to a focus point. LoadFile parses the header, sizes four arrays to the
 * sum of all chunk splat counts, and hands them to the renderer's ApplyRuntimeData through
 * reflection. It must run first, because UpdateVisualization does nothing until
 * rendererInitialized is set. After that, each LateUpdate loads or evicts chunks by distance and
 * frustum, copies the chosen LOD prefix of every visible loaded chunk into those arrays back to
 * back, and then sets the renderer's private splat count and calls its GPU update through cached
 * reflection handles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Obnelin
{
    /// <summary>
    /// Unifies Gsplat rendering and Obnelin's LOD streaming.
    /// Strategy: Allocate memory for the MAXIMUM possible splat count upfront.
    /// Then, for each view update, write visible chunks sequentially into the
    /// pre-allocated buffer and tell the renderer how many splats are actually valid.
    /// </summary>
    [ExecuteInEditMode]
    public class ObnelinVisualizer : MonoBehaviour
    {
        /// <summary>
        /// The renderer must have the members that InitReflection and LoadFile look up by name. A
        /// missing ApplyRuntimeData leaves rendererInitialized false, and a missing count field or
        /// update method turns into a logged, caught error during updates.
        /// </summary>
        public Gsplat.GsplatRenderer targetRenderer;

        [Header("File Info")]
        public string filePath;
        /// <summary>
        /// totalSplats is copied from the header for display only. chunkCount sets the bound of
        /// every chunk loop.
        /// </summary>
        public int totalSplats;
        public int chunkCount;

        [Header("Foveated Rendering")]
        public Transform focusTransform;
        /// <summary>
        /// LOD 0 applies within lod0Distance of the focus point. Each further lodInterval adds one
        /// LOD level, clamped to the chunk's coarsest.
        /// </summary>
        public float lod0Distance = 5f;
        public float lodInterval = 5f;

        [Header("Manual Override")]
        public bool manualLOD = false;
        /// <summary>
        /// This is used only when manualLOD is set. Values at or above a chunk's LOD count fall
        /// back to its coarsest LOD.
        /// </summary>
        [Range(0, 5)]
        public int forcedLOD = 0;

        [Header("Quest 3 Optimizations")]
        public bool frustumCulling = true;
        public bool dynamicStreaming = true;
        /// <summary>
        /// Chunks load when they are visible and closer than streamLoadDistance, and they unload
        /// only beyond streamEvictDistance. A chunk in between keeps its current state, so a chunk
        /// near one limit does not load and unload over and over.
        /// </summary>
        public float streamLoadDistance = 40f;
        public float streamEvictDistance = 60f;

        /// <summary>
        /// Keyed by index into fileHeader.chunks. An entry means that chunk's data is held in
        /// memory.
        /// </summary>
        private Dictionary<int, ObnelinLoader.ChunkRuntimeData> loadedChunks = new Dictionary<int, ObnelinLoader.ChunkRuntimeData>();
        private ObnelinLoader.ObnelinFile fileHeader;
        /// <summary>
        /// The last LOD chosen for each chunk index, read back for hysteresis.
        /// </summary>
        private Dictionary<int, int> currentChunkLODs = new Dictionary<int, int>();
        private Vector3 lastCheckPos;
        private Quaternion lastCheckRot;
        private Vector3 lastStreamPos;
        private float checkThreshold = 0.1f;
        /// <summary>
        /// A focus move beyond this distance from lastStreamPos counts as moveChanged.
        /// </summary>
        private float streamThreshold = 2.0f;
        /// <summary>
        /// The last splat count given to the renderer. When it changes, the sorter's Initialized
        /// flag is reset.
        /// </summary>
        private int lastCount = -1;
        private bool rendererInitialized = false;
        /// <summary>
        /// Every chunk at LOD 0 fits in the arrays at once at this size.
        /// </summary>
        private int peakCount = 0; // Max splat count we've allocated for

        // Temporary write buffers (reused each frame to avoid allocation)
        private Vector3[] permPos;
        private Vector4[] permCol;
        private Vector3[] permScales;
        private Vector4[] permRots;

        [HideInInspector]
        public int visibleSplatCount = 0;

        /// <summary>
        /// Forces the first UpdateVisualization after LoadFile to stream and repack even if the
        /// focus has not moved.
        /// </summary>
        private bool firstUpdate = true;
        // Reflection fields
        private FieldInfo fieldRtSplatCount;
        private FieldInfo fieldRtPos, fieldRtCol, fieldRtScales, fieldRtRots;
        private MethodInfo methodUpdateGpu;

        /// <summary>
        /// Caches the reflection handles on the first call that has a renderer. A non-null
        /// fieldRtPos marks the cache as filled, so later calls return at once.
        /// </summary>
        private void InitReflection()
        {
            if (targetRenderer == null) return;
            if (fieldRtPos != null) return;

            Type t = targetRenderer.GetType();
            BindingFlags bf = BindingFlags.NonPublic | BindingFlags.Instance;
            fieldRtSplatCount = t.GetField("m_rtSplatCount", bf);
            fieldRtPos = t.GetField("m_rtPositions", bf);
            fieldRtCol = t.GetField("m_rtColors", bf);
            fieldRtScales = t.GetField("m_rtScales", bf);
            fieldRtRots = t.GetField("m_rtRotations", bf);
            methodUpdateGpu = t.GetMethod("UpdateGPUData", BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// A bad file throws from ParseHeader before any state changes. After that, loaded chunks
        /// and LOD history are cleared so nothing carries over from a previous file.
        /// </summary>
        public void LoadFile()
        {
            if (string.IsNullOrEmpty(filePath)) return;

            fileHeader = ObnelinLoader.ParseHeader(filePath);
            totalSplats = (int)fileHeader.header.totalSplatCount;
            chunkCount = fileHeader.chunks.Length;
            loadedChunks.Clear();

            // Pre-compute peak splat count
            peakCount = 0;
            for (int i = 0; i < chunkCount; i++)
                peakCount += (int)fileHeader.chunks[i].splatCount;

            rendererInitialized = false;
            currentChunkLODs.Clear();
            // Set far away so that the first update sees moveChanged and runs the streaming pass.
            lastStreamPos = Vector3.one * 99999f;

            InitReflection();

            if (targetRenderer != null)
            {
                // Allocate with peak count immediately so no mismatch occurs later
                permPos = new Vector3[peakCount];
                permCol = new Vector4[peakCount];
                permScales = new Vector3[peakCount];
                permRots = new Vector4[peakCount];

                // The method and its payload type are found by name. The payload fields set below
                // must exist, or SetValue on a null FieldInfo throws out of LoadFile. SHs gets an
                // empty array.
                MethodInfo runtimeDataMethod = targetRenderer.GetType().GetMethod("ApplyRuntimeData");
                if (runtimeDataMethod != null)
                {
                    Type pt = runtimeDataMethod.GetParameters()[0].ParameterType;
                    object payload = Activator.CreateInstance(pt);
                    pt.GetField("SplatCount").SetValue(payload, peakCount);
                    pt.GetField("Positions").SetValue(payload, permPos);
                    pt.GetField("Colors").SetValue(payload, permCol);
                    pt.GetField("Scales").SetValue(payload, permScales);
                    pt.GetField("Rotations").SetValue(payload, permRots);
                    pt.GetField("SHs").SetValue(payload, new float[0]);

                    runtimeDataMethod.Invoke(targetRenderer, new object[] { payload });
                    rendererInitialized = true;
                    firstUpdate = true;
                    // Matches the count just given to the renderer, so the sorter is reset only
                    // once the packed count differs from it.
                    lastCount = peakCount;
                    Debug.Log($"[Obnelin] Renderer pre-allocated with {peakCount} peak splats.");
                }
            }

            UpdateVisualization();
        }

        private void LateUpdate()
        {
            if (targetRenderer != null && fileHeader != null && rendererInitialized)
            {
                UpdateVisualization();
            }
        }

        private void UpdateVisualization()
        {
            if (fileHeader == null || targetRenderer == null || !rendererInitialized) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            // Distances use focusTransform when it is assigned and the main camera's position
            // otherwise.
            Vector3 focusPos = focusTransform ? focusTransform.position : transform.position;
            if (focusTransform == null) focusPos = cam.transform.position;

            Plane[] frustumPlanes = null;
            if (frustumCulling)
                frustumPlanes = GeometryUtility.CalculateFrustumPlanes(cam);

            bool changed = firstUpdate;
            // viewChanged covers a focus move over 0.05 units, the first pass, and any camera
            // rotation while culling is on, since rotation changes which chunks are inside the
            // frustum.
            bool viewChanged = Vector3.Distance(focusPos, lastCheckPos) > 0.05f || firstUpdate || (frustumCulling && cam.transform.rotation != lastCheckRot);
            bool moveChanged  = Vector3.Distance(focusPos, lastStreamPos) > streamThreshold;

            if (viewChanged || moveChanged)
            {
                firstUpdate = false;
                lastCheckPos = focusPos;
                lastCheckRot = cam.transform.rotation;
                // With dynamicStreaming on, every view change rescans the chunks. With it off,
                // only a move beyond streamThreshold rescans, and only chunks not yet loaded are
                // read.
                if (moveChanged || dynamicStreaming)
                {
                    lastStreamPos = focusPos;
                    for (int i = 0; i < chunkCount; i++)
                    {
                        var chunk = fileHeader.chunks[i];
                        Bounds worldBounds = GetWorldBounds(chunk);
                        float dist = Vector3.Distance(focusPos, worldBounds.center);
                        // Visibility tests the chunk's world-space box against the camera planes.
                        // With culling off, every chunk counts as visible.
                        bool visible = !frustumCulling ||
                                       GeometryUtility.TestPlanesAABB(frustumPlanes, worldBounds);

                        if (dynamicStreaming)
                        {
                            bool isLoaded = loadedChunks.ContainsKey(i);
                            // Example with the defaults: a visible chunk 35 units away loads, one
                            // at 50 keeps its state, and one at 65 is dropped even if visible.
                            if (visible && dist < streamLoadDistance)
                            {
                                if (!isLoaded)
                                {
                                    // The chunk is read from disk synchronously inside LateUpdate.
                                    // An exception from LoadChunk is not caught here.
                                    loadedChunks[i] = ObnelinLoader.LoadChunk(filePath, chunk);
                                    changed = true;
                                }
                            }
                            else if (dist > streamEvictDistance)
                            {
                                if (isLoaded)
                                {
                                    loadedChunks.Remove(i);
                                    changed = true;
                                }
                            }
                        }
                        else if (!loadedChunks.ContainsKey(i))
                        {
                            // Without streaming every chunk stays loaded
                            loadedChunks[i] = ObnelinLoader.LoadChunk(filePath, chunk);
                            changed = true;
                        }
                    }
                }

                // Repacks when a chunk was loaded or evicted, or the view changed. A move past
                // streamThreshold that changes no loads does not repack.
                if (changed || viewChanged)
                {
                    // --- Pack visible splats into the PRE-ALLOCATED buffers sequentially ---
                    int targetOffset = 0;
                    for (int i = 0; i < chunkCount; i++)
                    {
                        if (!loadedChunks.ContainsKey(i)) continue;

                        var chunk = fileHeader.chunks[i];
                        Bounds wb = GetWorldBounds(chunk);
                        if (frustumCulling && !GeometryUtility.TestPlanesAABB(frustumPlanes, wb)) continue;

                        float dist = Vector3.Distance(focusPos, wb.center);

                        // LOD selection
                        int prevLOD = currentChunkLODs.ContainsKey(i) ? currentChunkLODs[i] : -1;
                        int targetLOD = 0;
                        if (!manualLOD)
                        {
                            float hyst = 0.1f;
                            // A chunk already at LOD 0 stays there until it is 0.1 past
                            // lod0Distance. Beyond that, with the defaults of 5 and 5, a distance
                            // of 7 gives 1 + floor(0.4) = 1 and 12 gives 2. A chunk at LOD 1 at a
                            // distance of 10.05 stays at LOD 1 because it is within 0.1 of its
                            // boundary at 10.
                            float thresh = prevLOD == 0 ? lod0Distance + hyst : lod0Distance;
                            if (dist < thresh)
                            {
                                targetLOD = 0;
                            }
                            else
                            {
                                targetLOD = 1 + Mathf.FloorToInt((dist - lod0Distance) / lodInterval);
                                if (prevLOD > 0 && Math.Abs(dist - (lod0Distance + prevLOD * lodInterval)) < hyst)
                                    targetLOD = prevLOD;
                            }
                        }
                        else targetLOD = forcedLOD;

                        var data = loadedChunks[i];
                        int lodCount = data.lodInfos.Count;
                        // Clamps to the coarsest LOD the chunk has, so a chunk with only one LOD
                        // always uses it.
                        if (targetLOD >= lodCount) targetLOD = lodCount - 1;
                        currentChunkLODs[i] = targetLOD;

                        // LOD k's splats are the first splatCount entries of data, so the copy
                        // reads a prefix starting at index 0.
                        uint count = data.lodInfos[targetLOD].splatCount;
                        ObnelinLoader.UnpackInto(data.data, (int)count, targetOffset,
                            permPos, permCol, permScales, permRots);
                        targetOffset += (int)count;
                    }

                    int finalCount = targetOffset;
                    visibleSplatCount = finalCount;

                    // All the reflection calls are inside this try. A failure is logged, and the
                    // arrays keep the newly packed data.
                    try
                    {
                        InitReflection();

                        // 1. Lock buffers to peakCount so GPU doesn't resize during this update
                        fieldRtSplatCount.SetValue(targetRenderer, (uint)peakCount);
                        methodUpdateGpu.Invoke(targetRenderer, null);

                        // 2. Tell the renderer the true valid count
                        fieldRtSplatCount.SetValue(targetRenderer, (uint)finalCount);

                        // 3. Force Sorter to see the updated data
                        if (lastCount != finalCount)
                        {
                            lastCount = finalCount;
                            PropertyInfo pSorterRes = targetRenderer.GetType().GetProperty("SorterResource");
                            if (pSorterRes != null)
                            {
                                object sRes = pSorterRes.GetValue(targetRenderer);
                                if (sRes != null)
                                {
                                    FieldInfo fInit = sRes.GetType().GetField("Initialized", BindingFlags.Public | BindingFlags.Instance);
                                    if (fInit != null) fInit.SetValue(sRes, false);
                                }
                            }
                        }
                    }
                    catch (Exception e) { Debug.LogError("[Obnelin] Stable Update Error: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Converts the chunk's local center-point box into a world axis-aligned box that encloses
        /// it under this object's position, rotation and scale. Each world extent sums the absolute
        /// contributions of all three transformed local axes; for example, a 90° turn about y swaps
        /// the x and z extents. The extents are doubled because the Bounds constructor takes a
        /// size.
        /// </summary>
        private Bounds GetWorldBounds(ObnelinChunkInfo chunk)
        {
            Vector3 min = new Vector3(chunk.boundsMinX, chunk.boundsMinY, chunk.boundsMinZ);
            Vector3 max = new Vector3(chunk.boundsMaxX, chunk.boundsMaxY, chunk.boundsMaxZ);
            Vector3 localCenter = (min + max) * 0.5f;
            Vector3 extents = (max - min) * 0.5f;
            Vector3 worldCenter = transform.TransformPoint(localCenter);
            Vector3 xExt = transform.TransformVector(new Vector3(extents.x, 0, 0));
            Vector3 yExt = transform.TransformVector(new Vector3(0, extents.y, 0));
            Vector3 zExt = transform.TransformVector(new Vector3(0, 0, extents.z));
            Vector3 worldExtents = new Vector3(
                Mathf.Abs(xExt.x) + Mathf.Abs(yExt.x) + Mathf.Abs(zExt.x),
                Mathf.Abs(xExt.y) + Mathf.Abs(yExt.y) + Mathf.Abs(zExt.y),
                Mathf.Abs(xExt.z) + Mathf.Abs(yExt.z) + Mathf.Abs(zExt.z));
            return new Bounds(worldCenter, worldExtents * 2);
        }
    }
}
