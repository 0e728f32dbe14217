/*
 * Loads a project folder whose subfolders each hold COLMAP text files, images and possibly a raw
 * capture. Each subfolder becomes a ScanInstance with a GPU point buffer, one camera object per
 * pose, and thumbnails appended to a shared timeline. Coroutines push file reading and parsing
 * onto Task.Run and poll it each frame, then build textures, buffers and GameObjects on the main
 * thread, and Update draws every scan procedurally. Timeline selection drives deletion (backup,
 * rewrite the files, rebuild the scan), chunked splitting into sibling folders, and voxel GLB
 * collider export. Each TimelineImage index must equal its entry's list position, so every removal
 * renumbers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;
using UnityEngine.UI;
using System.IO;

using System.Collections;
using System.Globalization;
using System.Text; // Manquant pour l'encodage

/// <summary>
/// Single MonoBehaviour that owns every loaded scan, the thumbnail timeline and the preview panel;
/// all Unity objects it creates are destroyed again through CleanupScene, RefreshScan3D,
/// DeleteSelectedImages or UnloadScanCleanly.
/// </summary>
public class ColmapLoader : MonoBehaviour
{
    [Header("Preview Settings")]
    public RectTransform showDatasetSample;
    /// <summary>
    /// Cached in Start and fetched again in LoadHighResPreview if still null.
    /// </summary>
    private RawImage previewRawImage;
    /// <summary>
    /// Handle of the running preview load, so a newer request or a hide can stop it before it
    /// assigns a stale texture.
    /// </summary>
    private Coroutine previewCoroutine;
    /// <summary>
    /// Texture set on the preview RawImage in the editor; kept so the preview code can tell it
    /// apart from loaded textures and never destroys it.
    /// </summary>
    private Texture defaultPreviewTexture;
    
    [Header("References")]
    public Material pointCloudMaterial;
    /// <summary>
    /// Instantiated once per pose in images.txt.
    /// </summary>
    public GameObject cameraPrefab;
    /// <summary>
    /// Parent of every thumbnail; CleanupScene destroys all of its children, whatever created them.
    /// </summary>
    public RectTransform scrollContent;
    /// <summary>
    /// Instantiated per image file; a TimelineImage component is added to each copy at runtime.
    /// </summary>
    public RawImage rawImagePrefab;

    [Header("Debug/Status")]
    public string currentProjectRoot;
    /// <summary>
    /// Update draws every entry that has both a point buffer and a material.
    /// </summary>
    public List<ScanInstance> loadedScans = new List<ScanInstance>();
    /// <summary>
    /// Union of the scans' outlier-free bounds, used to reset the camera view.
    /// </summary>
    public Bounds pointCloudBounds;

    // Liste globale unifiée
    private List<TimelineEntry> globalTimeline = new List<TimelineEntry>();
    /// <summary>
    /// Value pushed into every scan material's _PointSize. setPointSize stores the slider value
    /// divided by 10, and setPointSizeShow toggles it between 0 and 0.01.
    /// </summary>
    private float _currentPointSize = 0.05f;
    /// <summary>
    /// Anchor for Shift range selection; -1 means no anchor. It is reset whenever entries are
    /// removed, because list positions shift.
    /// </summary>
    private int _lastSelectedIndex = -1;

    // --- Correction pour l'export de mesh ciblé ---
    [Header("Collider Export Settings")]
    [Tooltip("Taille des cubes pour le collider généré (en mètres). Plus c'est petit, plus c'est lourd.")]
    public float colliderVoxelSize = 0.05f;


    /// <summary>
    /// Everything built from one project subfolder. Its GPU buffer and material must be released or
    /// destroyed by whoever removes it.
    /// </summary>
    [System.Serializable]
    public class ScanInstance
    {
        /// <summary>
        /// Full folder path; it is compared after Path.GetFullPath normalization when a scan is
        /// looked up by folder.
        /// </summary>
        public string folderPath;
        /// <summary>
        /// Last path segment, used in logs and in the backup path looked up by
        /// LoadMeasurementBuffer.
        /// </summary>
        public string folderName;
        /// <summary>
        /// One PointData per point. The stride comes from Marshal.SizeOf(PointData), which is 24
        /// bytes for two Vector3 values.
        /// </summary>
        public ComputeBuffer pointBuffer;
        public Material materialInstance;
        /// <summary>
        /// Vertex count passed to Graphics.DrawProcedural; zero means no buffer was created.
        /// </summary>
        public int pointCount;
        /// <summary>
        /// Bounds from LoadPoints, which ignore points far from the centroid.
        /// </summary>
        public Bounds bounds;
        /// <summary>
        /// Camera objects spawned from this scan's poses, destroyed whenever the scan is rebuilt or
        /// unloaded.
        /// </summary>
        public List<GameObject> cameraObjects = new List<GameObject>();
        
        // Buffer de mesure (points du backup ou points actifs)
        public ComputeBuffer measurementBuffer;
        /// <summary>
        /// Point count for measurementBuffer. When no backup is found, that buffer is the very same
        /// object as pointBuffer and this count equals pointCount.
        /// </summary>
        public int measurementPointCount;
    }

    /// <summary>
    /// One thumbnail in the timeline. Its position in the timeline list is the index clicks report.
    /// </summary>
    public class TimelineEntry
    {
        /// <summary>
        /// Bare file name. Deletion and splitting match it against the last token of image lines in
        /// images.txt.
        /// </summary>
        public string fileName;
        /// <summary>
        /// Path as returned by Directory.GetFiles; the Get*Paths methods normalize it with
        /// Path.GetFullPath.
        /// </summary>
        public string fullPath;
        /// <summary>
        /// Mean squared Laplacian of the image centre, scaled by 1000 (see CalculateSharpnessFast).
        /// </summary>
        public float sharpness;
        /// <summary>
        /// Thumbnail RawImage; its texture is a runtime Texture2D that is destroyed separately from
        /// the GameObject.
        /// </summary>
        public RawImage uiElement;
        /// <summary>
        /// Scan the image belongs to; deletion and splitting group entries by this reference.
        /// </summary>
        public ScanInstance parentScan;
        /// <summary>
        /// Selection state kept here and mirrored to the UI only by UpdateSelectionVisuals.
        /// </summary>
        public bool isSelected;
        /// <summary>
        /// Click handler on the thumbnail; its index field must be kept equal to this entry's list
        /// position.
        /// </summary>
        public TimelineImage scriptRef;
    }
    
    // Structure temporaire pour le thread de chargement
    private class ParsedScanData
    {
        /// <summary>
        /// Filled on a worker thread and read on the main thread, so it holds only plain data and
        /// no Unity objects.
        /// </summary>
        public List<PointData> points;
        public Bounds bounds;
        public List<CameraIntrinsic> cameras;
        public List<CameraPose> poses;
    }

    /// <summary>
    /// One non-comment line of cameras.txt.
    /// </summary>
    public class CameraIntrinsic
    {
        public int id;
        public string model;
        public int width;
        public int height;
        /// <summary>
        /// Every token after the height, parsed with the invariant culture; how many there are
        /// depends on the camera model.
        /// </summary>
        public float[] paramsArray;
    }

    /// <summary>
    /// One pose line of images.txt, already converted to Unity space by LoadImagesPoses.
    /// </summary>
    public class CameraPose
    {
        public int id;
        public Quaternion rotation;
        /// <summary>
        /// Camera centre in Unity space (the inverted pose with Y flipped), not the raw translation
        /// from the file.
        /// </summary>
        public Vector3 translation;
        public int cameraId;
        /// <summary>
        /// Last token of the pose line; used as the camera object's name.
        /// </summary>
        public string imageName;
    }

    /// <summary>
    /// Layout shared with the shader's structured buffer: position then colour, six floats.
    /// Changing the fields changes the GPU stride.
    /// </summary>
    public struct PointData
    {
        public Vector3 position;
        /// <summary>
        /// RGB in the 0 to 1 range, stored in a Vector3 to keep the layout float-only.
        /// </summary>
        public Vector3 color;
    }

    // Décodeur TGA natif (non compressé, 24 ou 32 bits)
    public static class TGALoader
    {
        /// <summary>
        /// Reads only the width, height and bit depth from the fixed 18-byte header, then reads
        /// pixels as raw uncompressed BGR or BGRA in file order.
        /// </summary>
        public static TGAData DecodeTGA(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                // En-tête : type d'image (octet 2), dimensions (octets 12 à 15), profondeur (octet 16)
                reader.BaseStream.Seek(2, SeekOrigin.Begin);
                // Advances past the image type byte; its value is not used.
                reader.ReadByte();
                // From offset 3, skipping 9 bytes lands on offset 12, where the 16-bit width and
                // height begin.
                reader.BaseStream.Seek(9, SeekOrigin.Current);
                ushort width = reader.ReadUInt16();
                ushort height = reader.ReadUInt16();
                // Pixel depth at offset 16: 32 means four bytes per pixel, and any other value is
                // read as three.
                byte bitDepth = reader.ReadByte();
                // Pixel data is read from offset 18, right after the fixed header.
                reader.BaseStream.Seek(18, SeekOrigin.Begin);

                // Example: a 640x480 image gives 307200 entries, and 921600 bytes are read at 24
                // bits.
                Color32[] pixels = new Color32[width * height];
                // Without alpha, every pixel gets alpha 255 below.
                bool hasAlpha = bitDepth == 32;

                // Les pixels TGA sont stockés en BGR(A)
                for (int i = 0; i < pixels.Length; i++)
                {
                    byte b = reader.ReadByte();
                    byte g = reader.ReadByte();
                    byte r = reader.ReadByte();
                    byte a = hasAlpha ? reader.ReadByte() : (byte)255;
                    // Reorders the stored blue, green, red bytes into Color32's red, green, blue
                    // order. Rows stay in file order.
                    pixels[i] = new Color32(r, g, b, a);
                }

                // Caller turns this into an RGBA32 Texture2D with SetPixels32.
                return new TGAData { width = width, height = height, pixels = pixels };
            }
        }

        /// <summary>
        /// Plain result so the decoder can run on a worker thread.
        /// </summary>
        public struct TGAData
        {
            public int width;
            public int height;
            public Color32[] pixels;
        }
    }

    // Export d'un maillage voxelisé au format GLB binaire (glTF 2.0)
    public static class GLBColliderExporter
    {
        /// <summary>
        /// Snaps each point to a grid cell and writes an axis-aligned cube per occupied cell. Each
        /// cube gets its own eight vertices and 36 indices, with nothing shared between cubes.
        /// Example with voxelSize 0.05: a point at (0.12, -0.03, 0.26) divides to (2.4, -0.6, 5.2)
        /// and rounds to cell (2, -1, 5), a cube centred at (0.10, -0.05, 0.25).
        /// </summary>
        public static void ExportVoxelMesh(List<PointData> points, string path, float voxelSize)
        {
            // Un cube par cellule occupée
            HashSet<Vector3Int> voxels = new HashSet<Vector3Int>();
            // The HashSet merges all points falling into the same cell, so output size depends on
            // occupied cells, not on point count.
            foreach (var pt in points)
            {
                voxels.Add(new Vector3Int(
                    Mathf.RoundToInt(pt.position.x / voxelSize),
                    Mathf.RoundToInt(pt.position.y / voxelSize),
                    Mathf.RoundToInt(pt.position.z / voxelSize)));
            }

            // Example: 10 occupied cells give 80 vertices, 360 indices, 1440 index bytes (4 each)
            // and 960 position bytes (12 each).
            int vertexCount = voxels.Count * 8;
            int indexCount = voxels.Count * 36;
            int indexBytes = indexCount * 4;
            int vertexBytes = vertexCount * 12;

            // Binary chunk layout: all indices first, then all positions. Both sizes are multiples
            // of 4, so the position view starts aligned.
            byte[] binData = new byte[indexBytes + vertexBytes];
            uint[] indices = new uint[indexCount];
            float[] positions = new float[vertexCount * 3];

            // Position min and max are tracked because glTF requires them on the POSITION
            // accessor.
            float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;

            int posCursor = 0;
            int idxCursor = 0;
            float half = voxelSize / 2f;

            // Corners 0 to 3 form the +Z face and 4 to 7 the -Z face, each going around the face
            // from the (-, -) corner.
            Vector3[] corners = new Vector3[]
            {
                new Vector3(-half, -half,  half), new Vector3( half, -half,  half),
                new Vector3( half,  half,  half), new Vector3(-half,  half,  half),
                new Vector3(-half, -half, -half), new Vector3( half, -half, -half),
                new Vector3( half,  half, -half), new Vector3(-half,  half, -half)
            };

            // Six faces, two triangles each, three indices per triangle: 36 entries indexing into
            // the eight corners above.
            int[] cubeTriangles = new int[]
            {
                0, 2, 1, 0, 3, 2,
                1, 6, 5, 1, 2, 6,
                5, 7, 4, 5, 6, 7,
                4, 3, 0, 4, 7, 3,
                3, 6, 2, 3, 7, 6,
                4, 1, 5, 4, 0, 1
            };

            foreach (var voxel in voxels)
            {
                // Cell index times size gives back the cell centre; the rounding above means this
                // is not the original point position.
                Vector3 center = new Vector3(voxel.x, voxel.y, voxel.z) * voxelSize;
                // Number of vertices already written, so this cube's indices are offset past all
                // earlier cubes.
                int baseVertex = posCursor / 3;

                for (int c = 0; c < 8; c++)
                {
                    Vector3 v = center + corners[c];
                    float x = v.x;
                    float y = -v.y; // Retour à l'axe Y d'origine (inversé au chargement)
                    float z = v.z;

                    positions[posCursor++] = x;
                    positions[posCursor++] = y;
                    positions[posCursor++] = z;

                    // Min and max use the flipped Y, so the accessor bounds describe the data
                    // actually stored.
                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (z < minZ) minZ = z;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                    if (z > maxZ) maxZ = z;
                }

                for (int t = 0; t < 36; t++)
                {
                    // Example: the third cube has baseVertex 16, so its first triangle (0, 2, 1)
                    // becomes indices 16, 18, 17.
                    indices[idxCursor++] = (uint)(baseVertex + cubeTriangles[t]);
                }
            }

            // Copies the raw bytes of both arrays into the single binary chunk: indices at offset
            // 0, positions right after them.
            System.Buffer.BlockCopy(indices, 0, binData, 0, indexBytes);
            System.Buffer.BlockCopy(positions, 0, binData, indexBytes, vertexBytes);

            // Invariant culture keeps a dot as the decimal separator; a comma would break the JSON
            // arrays.
            string maxStr = maxX.ToString(CultureInfo.InvariantCulture) + "," + maxY.ToString(CultureInfo.InvariantCulture) + "," + maxZ.ToString(CultureInfo.InvariantCulture);
            string minStr = minX.ToString(CultureInfo.InvariantCulture) + "," + minY.ToString(CultureInfo.InvariantCulture) + "," + minZ.ToString(CultureInfo.InvariantCulture);

            // One scene, one node, one mesh with one primitive. Accessor 0 holds the indices as
            // unsigned ints (5125) in view 0, marked as an element array buffer (34963). Accessor
            // 1 holds float (5126) VEC3 positions in view 1, marked as an array buffer (34962).
            // The index max is vertexCount - 1 because indices are zero-based.
            string json = "{\"asset\":{\"version\":\"2.0\"},\"scene\":0,\"scenes\":[{\"nodes\":[0]}],\"nodes\":[{\"mesh\":0}]," +
                "\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":1},\"indices\":0}]}]," +
                "\"buffers\":[{\"byteLength\":" + binData.Length.ToString() + "}]," +
                "\"bufferViews\":[{\"buffer\":0,\"byteOffset\":0,\"byteLength\":" + indexBytes.ToString() + ",\"target\":34963}," +
                "{\"buffer\":0,\"byteOffset\":" + indexBytes.ToString() + ",\"byteLength\":" + vertexBytes.ToString() + ",\"target\":34962}]," +
                "\"accessors\":[{\"bufferView\":0,\"byteOffset\":0,\"componentType\":5125,\"count\":" + indexCount.ToString() + ",\"type\":\"SCALAR\",\"max\":[" + (vertexCount - 1).ToString() + "],\"min\":[0]}," +
                "{\"bufferView\":1,\"byteOffset\":0,\"componentType\":5126,\"count\":" + vertexCount.ToString() + ",\"type\":\"VEC3\",\"max\":[" + maxStr + "],\"min\":[" + minStr + "]}]}";

            // Le chunk JSON doit être aligné sur 4 octets
            while (json.Length % 4 != 0) json += " ";
            // The JSON text is pure ASCII, so the space padding counted in characters above gives
            // the same count in bytes.
            byte[] jsonBytes = Encoding.UTF8.GetBytes(json);

            using (FileStream fs = new FileStream(path, FileMode.Create))
            using (BinaryWriter writer = new BinaryWriter(fs))
            {
                // En-tête GLB
                writer.Write(0x46546C67u); // "glTF"
                // GLB container version 2.
                writer.Write(2u);
                // Total file length: 12-byte header, 8-byte JSON chunk header, JSON bytes, 8-byte
                // BIN chunk header, binary bytes.
                writer.Write((uint)(12 + 8 + jsonBytes.Length + 8 + binData.Length));

                // Chunk JSON
                writer.Write((uint)jsonBytes.Length);
                // Chunk type tag written as a little-endian uint; the length written just before
                // it counts only the chunk data.
                writer.Write(0x4E4F534Au); // "JSON"
                // The padded JSON bytes follow the type tag directly.
                writer.Write(jsonBytes);

                // Chunk binaire
                writer.Write((uint)binData.Length);
                // Binary chunk type tag; the buffer byteLength in the JSON equals binData.Length
                // written before it.
                writer.Write(0x004E4942u); // "BIN\0"
                // No padding is needed, since binData.Length is a sum of multiples of 4.
                writer.Write(binData);
            }
        }
    }
    

    /// <summary>
    /// Hides the preview at startup and caches its RawImage and editor texture, which TogglePreview
    /// and LoadHighResPreview rely on.
    /// </summary>
    private void Start()
    {
        if (showDatasetSample != null)
        {
            // On cache le panel entier en mettant l'échelle du parent à 0 (évite de perturber le Scroll View)
            showDatasetSample.parent.localScale = Vector3.zero;
            
            // On récupère la référence du RawImage et sa texture par défaut
            previewRawImage = showDatasetSample.GetComponent<RawImage>();
            // A missing RawImage leaves defaultPreviewTexture null; LoadHighResPreview fetches the
            // component again later.
            if (previewRawImage != null)
            {
                defaultPreviewTexture = previewRawImage.texture;
            }
        }
    }

    /// <summary>
    /// Normalized full paths of the checked entries; the HashSet drops duplicates and returns empty
    /// when nothing is selected.
    /// </summary>
    public HashSet<string> GetSelectedImagesPaths()
    {
        HashSet<string> paths = new HashSet<string>();
        foreach (var entry in globalTimeline)
        {
            if (entry.isSelected) paths.Add(Path.GetFullPath(entry.fullPath));
        }
        return paths;
    }

    /// <summary>
    /// Same as GetSelectedImagesPaths but ignores selection, covering every thumbnail of every
    /// scan.
    /// </summary>
    public HashSet<string> GetAllImagesPaths()
    {
        HashSet<string> paths = new HashSet<string>();
        foreach (var entry in globalTimeline)
        {
            paths.Add(Path.GetFullPath(entry.fullPath));
        }
        return paths;
    }
    
    /// <summary>
    /// Example: a slider value of 5 stores 0.5, which is sent to every material. Scans loaded later
    /// get the same value when their material is created.
    /// </summary>
    public void setPointSize(float s)
    {
        _currentPointSize = s / 10f; // slider range is up to 10 for bigger points; apply a divisor for comfortableness
        // update all loaded scans
        foreach (var scan in loadedScans)
        {
            if (scan.materialInstance != null)
                scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
        }
    }

    /// <summary>
    /// Hide/show toggle. Any non-zero size becomes 0, and 0 becomes 0.01. Example: after
    /// setPointSize(5) the size is 0.5; the first call gives 0 and the second gives 0.01, not 0.5
    /// again.
    /// </summary>
    public void setPointSizeShow()
    {
        if (_currentPointSize == 0f)
        {
            _currentPointSize = 0.01f;
        }
        else
        {
            _currentPointSize = 0f;
        }

        // update all loaded scans
        foreach (var scan in loadedScans)
        {
            if (scan.materialInstance != null)
                scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
        }
    }
    
    /// <summary>
    /// For each timeline file, adds its name plus the .png, .tga and .jpg variants. Example:
    /// frame_00001.png adds frame_00001.png, frame_00001.tga and frame_00001.jpg; duplicates
    /// collapse in the set.
    /// </summary>
    public HashSet<string> GetValidImages()
    {
        HashSet<string> validImages = new HashSet<string>();
        foreach (var entry in globalTimeline)
        {
             validImages.Add(entry.fileName); 
             validImages.Add(Path.ChangeExtension(entry.fileName, ".png"));
             validImages.Add(Path.ChangeExtension(entry.fileName, ".tga"));
             validImages.Add(Path.ChangeExtension(entry.fileName, ".jpg"));
        }
        return validImages;
    }

    /// <summary>
    /// Runs on the coroutine scheduler, so LoadProjectFolder's StopAllCoroutines also cancels a
    /// reload in progress.
    /// </summary>
    public void ReloadThumbnailsForScan(string folderPath)
    {
        StartCoroutine(ReloadThumbnailsRoutine(folderPath));
    }
    
    private IEnumerator ReloadThumbnailsRoutine(string folderPath)
    {
        // Both sides are normalized and stripped of a trailing separator, so "scans/a/" and
        // "scans/a" match.
        string targetFolder = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar);
        // Iterates over a snapshot, because the list can change while the coroutine yields.
        foreach (var entry in globalTimeline.ToList())
        {
            if (entry.parentScan != null && Path.GetFullPath(entry.parentScan.folderPath).TrimEnd(Path.DirectorySeparatorChar) == targetFolder)
            {
                if (File.Exists(entry.fullPath))
                {
                    byte[] data = File.ReadAllBytes(entry.fullPath);
                    bool isTGA = entry.fullPath.EndsWith(".tga", StringComparison.OrdinalIgnoreCase);
                    // TGA files go through the custom decoder; other formats are loaded by
                    // LoadImage, which resizes the 2x2 placeholder.
                    TGALoader.TGAData tga = isTGA ? TGALoader.DecodeTGA(data) : default;
                    Texture2D tempTex = isTGA ? new Texture2D(tga.width, tga.height, TextureFormat.RGBA32, false) : new Texture2D(2, 2);
                    if (isTGA) { tempTex.SetPixels32(tga.pixels); tempTex.Apply(false); } else tempTex.LoadImage(data);
                    // The thumbnail is a new texture, so the full-size one can be destroyed once
                    // sharpness is computed.
                    Texture2D thumb = ProcessThumbnailGPU(tempTex);
                    
                    // Sharpness is recomputed on the main thread from the full-size pixels, unlike
                    // the first load, which runs it on a worker thread.
                    entry.sharpness = CalculateSharpnessFast(tempTex.GetPixels32(), tempTex.width, tempTex.height);
                    
                    if(entry.uiElement != null)
                    {
                        // The old thumbnail texture is destroyed before the swap; it would
                        // otherwise stay in memory unreferenced.
                        if(entry.uiElement.texture != null) Destroy(entry.uiElement.texture);
                        entry.uiElement.texture = thumb;
                    }
                    Destroy(tempTex);
                }
                // Yields only when the thumbnail's sibling index is a multiple of 5, so roughly
                // five entries are processed per frame.
                if (entry.uiElement != null && entry.uiElement.transform.GetSiblingIndex() % 5 == 0) yield return null; 
            }
        }
    }

    /// <summary>
    /// Order matters: coroutines stop first, so no earlier load appends into the lists that
    /// CleanupScene empties; the new load starts last.
    /// </summary>
    public void LoadProjectFolder(string rootPath)
    {
        currentProjectRoot = rootPath;
        StopAllCoroutines(); // le chargement précédent n'ajoute plus rien au nouveau projet
        // Releases GPU buffers, destroys thumbnails and camera objects, and clears both lists
        // before anything new is added.
        CleanupScene();
        StartCoroutine(LoadAllScansRoutine(rootPath));
    }

    // --- Export ciblé ---
    /// <summary>
    /// Exporte le maillage GLB (collider) pour tous les scans actuellement sélectionnés via la Timeline (checkbox)
    /// </summary>
    public void ExportSelectedScansColliders()
    {
        // 1. Filtrer les scans qui ont au moins UNE image checkée dans la Timeline
        var scansToExport = globalTimeline.Where(x => x.isSelected).Select(x => x.parentScan).Distinct().ToList();

        // Distinct above keeps one entry per scan even when several of its images are checked.
        // With nothing checked, every loaded scan is exported.
        if (scansToExport.Count == 0)
        {
            // Fallback: Si l'utilisateur n'a rien sélectionné, on exporte tout le projet
            scansToExport = loadedScans; 
        }

        // Each call starts its own background task, so several exports run at the same time and
        // finish in any order.
        foreach (var scan in scansToExport)
        {
            ExportScanCollider(scan);
        }
    }

    /// <summary>
    /// Compile les points du gros nuage Colmap en un fichier binaire COLLIDER.GLB minimaliste et hyper rapide.
    /// </summary>
    public void ExportScanCollider(ColmapLoader.ScanInstance scan)
    {
        // Returns right after starting the task; success or failure is only reported in the log.
        Debug.Log($"[Export] Création du collider GLB pour {scan.folderName}...");

        // On exécute le traitement lourd dans un thread, comme pour l'ouverture du projet
        Task.Run(() =>
        {
            // Exceptions inside the task are caught here; nothing observes the task, so this log
            // is the only trace of a failure.
            try
            {
                // On réutilise votre système pour lire les points depuis points3D.txt
                string pointsFilePath = Path.Combine(scan.folderPath, "points3D.txt");
                // Points are read from points3D.txt on disk, not from the GPU buffer, so the
                // export reflects the file's current contents.
                var result = LoadPoints(pointsFilePath);
                List<PointData> points = result.Item1;

                if (points.Count > 0)
                {
                    // Fixed name in the scan folder; FileMode.Create in the exporter overwrites
                    // any earlier export.
                    string glbPath = Path.Combine(scan.folderPath, "scan_collider.glb");

                    // On génère le GLB binaire natif (l'ancien fichier est écrasé)
                    GLBColliderExporter.ExportVoxelMesh(points, glbPath, colliderVoxelSize);
                    Debug.Log($"<color=green>[Export Succès]</color> Mesh collider GLB exporté : {glbPath}");
                }
                else
                {
                    Debug.LogWarning($"[Export] Aucun point trouvé pour {scan.folderName}. Export annulé.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Export Erreur] Impossible d'exporter le collider : {ex.Message}");
            }
        });
    }


    /// <summary>
    /// Each frame issues one procedural point draw per scan with a buffer. The vertex count is
    /// pointCount, and the shader fetches each point from _PointBuffer. The bounds are a 10000-unit
    /// box at the origin rather than the scan's own bounds.
    /// </summary>
    void Update()
    {
        foreach (var scan in loadedScans)
        {
            if (scan.pointBuffer != null && scan.materialInstance != null)
            {
                Graphics.DrawProcedural(
                    scan.materialInstance,
                    new Bounds(Vector3.zero, Vector3.one * 10000),
                    MeshTopology.Points,
                    scan.pointCount);
            }
        }

        // Raccourci suppression (Delete)
        if (Input.GetKeyDown(KeyCode.Delete))
        {
            // Acts on whatever is selected in the timeline; nothing happens when the selection is
            // empty.
            DeleteSelectedImages();
        }
        
        // Either Control key plus A selects every thumbnail of every scan.
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            if (Input.GetKeyDown(KeyCode.A))
            {
                Debug.LogError("all");
                SelectAllImages();
            }
        }
    }
    
    /// <summary>
    /// Does not move _lastSelectedIndex, so a later Shift click uses the previous anchor.
    /// </summary>
    private void SelectAllImages()
{
    // 1. Marquer tous les éléments de la liste comme sélectionnés
    foreach (var entry in globalTimeline)
    {
        entry.isSelected = true;
    }

    // 2. Mettre à jour les visuels (UI et 3D)
    UpdateSelectionVisuals();
}

    // --- LOGIQUE MULTI SELECTION ---

    public void OnImageClicked(int index, bool isShift, bool isCtrl)
    {
        // SÉCURITÉ : Si l'index est invalide (-1), on ne fait rien ou on désélectionne tout
        if (index < 0 || index >= globalTimeline.Count) return;

        // Logique "Shift" (Range Selection)
        if (isShift && _lastSelectedIndex != -1)
        {
            // Example: anchor 7 and a Shift click on 3 select 3 to 7 inclusive. The anchor stays
            // 7, so a following Shift click on 9 selects 7 to 9.
            int start = Mathf.Min(_lastSelectedIndex, index);
            int end = Mathf.Max(_lastSelectedIndex, index);

            // Plain Shift replaces the selection with the range, while Shift+Ctrl adds the range
            // to it.
            if (!isCtrl) DeselectAll();

            // Les indices étant maintenant consécutifs (0, 1, 2...), cette boucle fonctionnera à nouveau
            for (int i = start; i <= end; i++)
            {
                // Range positions are list positions, which is why indexes are renumbered after
                // every removal.
                globalTimeline[i].isSelected = true;
            }
        }
        // Logique "Ctrl" (Toggle)
        else if (isCtrl)
        {
            // On inverse juste l'élément cliqué
            globalTimeline[index].isSelected = !globalTimeline[index].isSelected;
            // Ctrl toggles one entry and makes it the new Shift anchor, whether it was turned on
            // or off.
            _lastSelectedIndex = index;
        }
        // Logique Simple (Reset All + Select One)
        else
        {
            // A plain click clears everything and selects only the clicked entry.
            DeselectAll(); // Cette fonction met tout à false, y compris les index -1 parasites
            globalTimeline[index].isSelected = true;
            _lastSelectedIndex = index;
        }

        // Flags are changed first and the UI is synced in one pass at the end.
        UpdateSelectionVisuals();
    }

    /// <summary>
    /// Changes only the flags; callers must run UpdateSelectionVisuals for the UI to follow.
    /// </summary>
    private void DeselectAll()
    {
        foreach (var entry in globalTimeline) entry.isSelected = false;
    }
    
    /// <summary>
    /// Pushes every entry's flag to its TimelineImage. Entries without a script reference are
    /// skipped.
    /// </summary>
    private void UpdateSelectionVisuals()
    {
        foreach (var entry in globalTimeline)
        {
            if (entry.scriptRef != null)
            {
                entry.scriptRef.SetSelected(entry.isSelected);
            }
        }
    }

    /// <summary>
    /// Works per scan: rewrites that scan's COLMAP files, deletes the image files, removes
    /// thumbnails, frees GPU data and camera objects, then rebuilds the point cloud from the
    /// rewritten files.
    /// </summary>
    private void DeleteSelectedImages()
    {
        // 1. Identifier les images sélectionnées
        List<TimelineEntry> entriesToDelete = globalTimeline.Where(x => x.isSelected).ToList();
        // Empty selection: no files are touched and no backup is made.
        if (entriesToDelete.Count == 0) return;

        Debug.Log($"Suppression demandée pour {entriesToDelete.Count} images...");

        // 2. On traite chaque Scan (cluster) qui contient des images à supprimer
        var images_by_scan = entriesToDelete.GroupBy(x => x.parentScan);

        foreach (var group in images_by_scan)
        {
            // The grouping key is the ScanInstance reference, so images of different scans are
            // handled separately.
            ScanInstance scan = group.Key;
            // Bare names are matched exactly against the last token of image lines in images.txt.
            List<string> fileNamesToRemove = group.Select(x => x.fileName).ToList();
            
            // 3. Modifier les fichiers COLMAP (cascade)
            ModifyColmapFilesForDeletion(scan.folderPath, fileNamesToRemove);
            
            // Supprimer les fichiers image physiques (et leurs alphas)
            foreach (var entry in group)
            {
                try {
                    // Deletes the image and its sibling of the same name with a .png extension.
                    // For a .png image that is the same path, already gone, so the second Exists
                    // check is false.
                    if (File.Exists(entry.fullPath)) File.Delete(entry.fullPath);
                    string alphaPath = Path.ChangeExtension(entry.fullPath, ".png");
                    if (File.Exists(alphaPath)) File.Delete(alphaPath);
                } catch(Exception ex) { Debug.LogError("Erreur suppression fichier "+entry.fileName+": " + ex.Message); }
            }
            
            // 4. Nettoyage IMMÉDIAT de l'interface utilisateur (2D)
            RemoveImagesFromUI(entriesToDelete);
            
            // 5. NETTOYAGE DE LA MÉMOIRE GPU (CRITIQUE)
            if (scan.pointBuffer != null) scan.pointBuffer.Release();
            // The buffer and material are released here, before RefreshScan3DRoutine creates new
            // ones for the same ScanInstance.
            if (scan.materialInstance != null) Destroy(scan.materialInstance);
            
            // Camera objects are rebuilt from the rewritten images.txt, so the deleted poses do
            // not come back.
            foreach(var cam in scan.cameraObjects) Destroy(cam);
            scan.cameraObjects.Clear();
            
            // Lancer la coroutine pour recharger le nuage modifié
            StartCoroutine(RefreshScan3DRoutine(scan));
        }
        
        // Positions have shifted, so the old Shift anchor is dropped.
        _lastSelectedIndex = -1;
        // Also unloads assets no longer referenced after the textures and materials destroyed
        // above.
        Resources.UnloadUnusedAssets(); // Force le nettoyage de la RAM
    }

    /// <summary>
    /// Removes entries from the list and their UI, then renumbers the survivors so each
    /// TimelineImage index matches its list position again.
    /// </summary>
    private void RemoveImagesFromUI(List<TimelineEntry> entriesToRemove)
    {
        foreach (var entry in entriesToRemove)
        {
            // Entries without a UI element are still removed from the list.
            if (entry.uiElement != null)
            {
                // Détruire la texture miniature seule (l'objet miniature se charge du RawImage)
                if (entry.uiElement.texture != null)
                    Destroy(entry.uiElement.texture);
                    
                // Détruire l'objet miniature complet (qui inclut le RawImage)
                Destroy(entry.uiElement.gameObject);
            }
            // Remove compares references, so an entry already removed is simply not found.
            globalTimeline.Remove(entry);
        }
        
        // Renumérotation indispensable pour que les clics futurs soient justes
        for (int i = 0; i < globalTimeline.Count; i++)
        {
            // Example: removing position 2 of 5 shifts the later entries, so indexes 0, 1, 3, 4
            // become 0, 1, 2, 3.
            if (globalTimeline[i].scriptRef != null) 
                globalTimeline[i].scriptRef.index = i;
        }
    }

    // Logique de nettoyage des fichiers Colmap (Position complète & Points2D)
    private void ModifyColmapFilesForDeletion(string folderPath, List<string> imagesToRemoveNames)
    {
        // Paths of the two COLMAP files this method rewrites in place.
        string imagesPath = Path.Combine(folderPath, "images.txt");
        string pointsPath = Path.Combine(folderPath, "points3D.txt");

        // Both files must exist; otherwise nothing is rewritten and no backup is made.
        if (!File.Exists(imagesPath) || !File.Exists(pointsPath)) return;

        // SAUVEGARDE PREALABLE
        string backupDir = Path.Combine(folderPath, "_refine_backups", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
        // Each call gets its own subfolder named from the current time down to milliseconds, so
        // backups do not overwrite each other.
        Directory.CreateDirectory(backupDir);
        // File.Copy without overwrite throws if the backup file already exists, before any file is
        // rewritten.
        File.Copy(imagesPath, Path.Combine(backupDir, "images.txt"));
        File.Copy(pointsPath, Path.Combine(backupDir, "points3D.txt"));

        HashSet<string> removalSet = new HashSet<string>(imagesToRemoveNames);
        HashSet<int> removedImageIds = new HashSet<int>();

        // --- ETAPE 1 : METTRE A JOUR IMAGES.TXT ---
        List<string> keptImagesLines = new List<string>();
        // images.txt stores two lines per image: a pose line whose first token is the image id and
        // last token the name, then a line of 2D observations.
        string[] imgLines = File.ReadAllLines(imagesPath);
        
        // Note : on parcourt avec un index i pour pouvoir gérer les lignes de points associées à l'image
        for (int i = 0; i < imgLines.Length; i++)
        {
            string line = imgLines[i];
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
            {
                keptImagesLines.Add(line);
                continue;
            }
            
            // Split on spaces only; a name containing spaces would not be the last token.
            string[] p = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            string imageName = p.Last();
            // int.Parse throws on a malformed first token, which aborts the whole rewrite before
            // images.txt is written.
            int imgId = int.Parse(p[0]);

            if (removalSet.Contains(imageName))
            {
                removedImageIds.Add(imgId);
                // Skips the removed image's observation line together with its pose line.
                i++; // On saute immédiatement la ligne suivante (liste de points 2D de cette image)
            }
            else
            {
                // A kept pose line is always copied together with the line that follows it,
                // whatever that line holds.
                keptImagesLines.Add(line);
                if (i + 1 < imgLines.Length)
                {
                    keptImagesLines.Add(imgLines[i + 1]); 
                    i++; // On a ajouté la ligne de points, ne pas la retraiter dans la boucle
                }
            }
        }
        // images.txt is overwritten before points3D.txt is read; the image ids recorded above
        // drive the next step.
        File.WriteAllLines(imagesPath, keptImagesLines);

        // --- ETAPE 2 : METTRE A JOUR POINTS3D.TXT ---
        List<string> keptPointsLines = new List<string>();
        // Each point line is: point id, X Y Z, R G B, error, then pairs of image id and 2D point
        // index.
        string[] pLines = File.ReadAllLines(pointsPath);
        int removedCount = 0;

        foreach (var line in pLines)
        {
            if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
            {
                keptPointsLines.Add(line);
                continue;
            }

            string[] p = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            // Lines with fewer than eight tokens are dropped from the output without being
            // counted.
            if (p.Length < 8) continue;

            // IMAGE_ID, POINT2D_IDX sont des paires de termes
            List<string> newParts = new List<string>();
            // The first eight tokens are copied unchanged.
            for (int k = 0; k < 8; k++) newParts.Add(p[k]); // Pos, Color, Error

            int trackLength = 0;
            // Walks the track in pairs starting at token 8.
            for (int k = 8; k < p.Length; k += 2)
            {
                if (k + 1 >= p.Length) break; // Sécurité : ignorer les index corrompus en fin de ligne
                
                // A malformed image id throws here, before points3D.txt is written.
                int refId = int.Parse(p[k]);
                if (!removedImageIds.Contains(refId))
                {
                    newParts.Add(p[k]);
                    newParts.Add(p[k+1]);
                    trackLength++;
                }
            }

            // Example: track "3 10 5 22" with image 3 removed keeps "5 22" (trackLength 1). A
            // track seen only by image 3 loses its whole line and is counted in removedCount.
            if (trackLength > 0)
                keptPointsLines.Add(string.Join(" ", newParts));
            else
                removedCount++;
        }
        File.WriteAllLines(pointsPath, keptPointsLines);

        // Only points that lost every observation are counted.
        Debug.Log($"[COLMAP] {removedCount} points supprimés.");
    }

    // --- COROUTINE D'INITIALISATION ---
    private IEnumerator LoadAllScansRoutine(string rootPath)
    {
        // Référencer le QuestWatcherUI qui gère la barre de chargement sur la montre
        QuestWatcherUI watcher = FindObjectOfType<QuestWatcherUI>(true);
        // Unity's object truth test also handles a destroyed watcher; a missing watcher or loading
        // bar only skips the progress display.
        if (watcher && watcher.loadingBar)
        {
            watcher.loadingBar.gameObject.SetActive(true);
            watcher.loadingBar.currentPercent = 0;
            watcher.loadingBar.UpdateUI();
        }

        // One frame passes so the loading bar appears before the folder scan starts.
        yield return null; // Laisser souffler l'interface Unity

        // On ignore notre dossier "_refine_backups" généré pendant l'export
        var subFolders = Directory.GetDirectories(rootPath).Where(dir => Path.GetFileName(dir) != "_refine_backups").OrderBy(dir => dir, StringComparer.Ordinal).ToArray();
        
        // Subfolders are processed one after another; each ProcessSingleScan finishes before the
        // next begins.
        for (int i = 0; i < subFolders.Length; i++)
        {
            // Actualiser la montre (0% à 100%)
            if (watcher && watcher.loadingBar)
            {
                // Progress counts folders started. Example: with 4 folders, i = 1 shows 25%.
                watcher.loadingBar.currentPercent = ((float)i / subFolders.Length) * 100f;
                watcher.loadingBar.UpdateUI();
            }
            
            // Waiting on the nested coroutine keeps scans loaded in sorted folder order.
            yield return StartCoroutine(ProcessSingleScan(subFolders[i]));
        }

        if (watcher && watcher.loadingBar)
        {
            watcher.loadingBar.currentPercent = 100;
            watcher.loadingBar.UpdateUI();
            // Invoke looks the method up by name on the watcher after one second.
            watcher.Invoke("HideLoadingBar", 1f); // Cacher un peu après le chargement
        }

        // Looks up the camera rig by object name. Unless the user checked thumbnails during
        // loading, every entry is unselected here, so the collider export that follows falls back
        // to all loaded scans.
        var mainCamera = GameObject.Find("Main Camera")?.GetComponent<PointCloudOrbit>();
        if (mainCamera != null)
            mainCamera.ResetCam();

        // Export GLB collider intégré à la fin du chargement du projet
        ExportSelectedScansColliders();
    }

    /// <summary>
    /// A folder is skipped only when it has no cameras.txt, no raw capture and no .jpg/.png/.tga
    /// image. The raw capture is extracted before thumbnails load, so extracted frame PNGs show up
    /// in the timeline.
    /// </summary>
    private IEnumerator ProcessSingleScan(string folderPath)
    {
        bool hasColmap = File.Exists(Path.Combine(folderPath, "cameras.txt"));
        // Matches any file whose name contains "scan" and ".rawscan", in this folder only.
        bool hasScanfile = Directory.GetFiles(folderPath, "*scan*.rawscan*").Length > 0;
        bool hasImages = Directory.GetFiles(folderPath, "*.jpg").Length > 0 || Directory.GetFiles(folderPath, "*.png").Length > 0 || Directory.GetFiles(folderPath, "*.tga").Length > 0;

        // On doit absolument avoir ou des images, ou du brut pour afficher quelque chose.
        // Si on a SFM mais pas d'images ni de scanfile, on ignore.
        if (!hasColmap && !hasScanfile && !hasImages) yield break;

        // Folder name is the last path segment.
        ScanInstance scan = new ScanInstance { folderPath = folderPath, folderName = Path.GetFileName(folderPath) };
        
        // ÉTAPE 0 : Extraction du scanfile si nécessaire
        yield return StartCoroutine(CheckAndExtractRawScan(folderPath));
        
        // ÉTAPE 1 : Charger les images dans la timeline
        yield return StartCoroutine(LoadImagesIntoGlobalTimeline(folderPath, scan));

        // ÉTAPE 2 : Charger les points 3D et caméras 3D si présents (optionnel)
        if (hasColmap)
        {
            // Parsing runs on a worker thread and touches only files and plain objects. Missing
            // files yield empty lists.
            var parsingTask = Task.Run(() => {
                var data = new ParsedScanData();
                data.cameras = LoadCameras(Path.Combine(folderPath, "cameras.txt"));
                data.poses = LoadImagesPoses(Path.Combine(folderPath, "images.txt"), null);
                var pointsData = LoadPoints(Path.Combine(folderPath, "points3D.txt"));
                data.points = pointsData.Item1;
                data.bounds = pointsData.Item2;
                return data;
            });
            while(!parsingTask.IsCompleted) yield return null;
            
            // If parsing threw, reading Result throws an AggregateException and this coroutine
            // stops, so the scan is never added to loadedScans.
            var parsedData = parsingTask.Result;
            scan.pointCount = parsedData.points.Count;
            // Bounds are merged into pointCloudBounds below: the first scan with points replaces
            // it, and later ones encapsulate it. The check runs before this scan is added to
            // loadedScans.
            scan.bounds = parsedData.bounds;

            // A ComputeBuffer cannot have zero elements, so a scan without points keeps a null
            // buffer and Update skips it.
            if (scan.pointCount > 0)
            {
                // Stride matches PointData's six floats.
                scan.pointBuffer = new ComputeBuffer(scan.pointCount, Marshal.SizeOf(typeof(PointData)));
                scan.pointBuffer.SetData(parsedData.points);
                // One material per scan, because each binds its own buffer.
                scan.materialInstance = new Material(pointCloudMaterial);
                scan.materialInstance.SetBuffer("_PointBuffer", scan.pointBuffer);
                // New scans pick up the current point size, including 0 when points are hidden.
                scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
                
                // --- Chargement du buffer de mesure ---
                LoadMeasurementBuffer(scan);
            }

            // Instanciation des caméras 3D
            SetupCamerasForScan(parsedData.cameras, parsedData.poses, scan);

            // Fusion des bounds globales pour le Centering
            if (!loadedScans.Any(s => s.pointCount > 0)) pointCloudBounds = scan.bounds;
            else pointCloudBounds.Encapsulate(scan.bounds);
        }

        // Finalisation
        loadedScans.Add(scan);
        // Stats are refreshed after every folder, so counts grow while the project loads.
        UpdateStatsUI_Global();
    }

    // --- NOUVELLE FONCTION : Charger les miniatures ---
    private IEnumerator LoadImagesIntoGlobalTimeline(string folderPath, ScanInstance scan)
    {
        // Support de plusieurs formats d'images
        var allFiles = Directory.GetFiles(folderPath, "*.png")
                        .Concat(Directory.GetFiles(folderPath, "*.tga"))
                        .Concat(Directory.GetFiles(folderPath, "*.jpg")).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        // All three extensions are merged and sorted ordinally, so timeline order follows file
        // names, with uppercase before lowercase.
        foreach (var file in allFiles)
        {
            // File bytes are read on a worker thread while the coroutine yields each frame.
            byte[] fileData = null;
            // Lecture asynchrone sur thread (I/O)
            Task<byte[]> loadTask = Task.Run(() => File.ReadAllBytes(file));
            while(!loadTask.IsCompleted) yield return null;
            fileData = loadTask.Result;

            Texture2D tex;
            
            // Détection du format : Si c'est un TGA, on appelle notre décodeur natif
            if (file.EndsWith(".tga", StringComparison.OrdinalIgnoreCase))
            {
                // Décodage TGA threadé (pixels bruts)
                Task<TGALoader.TGAData> tgaTask = Task.Run(() => TGALoader.DecodeTGA(fileData));
                while(!tgaTask.IsCompleted) yield return null;
                // TGA decoding also runs off the main thread; only the Texture2D is created on it.
                var tgaData = tgaTask.Result;
                
                // Création de la texture Unity depuis les pixels RGBA
                tex = new Texture2D(tgaData.width, tgaData.height, TextureFormat.RGBA32, false);
                // SetPixels32 needs exactly width × height pixels, which the decoder provides.
                tex.SetPixels32(tgaData.pixels);
                tex.Apply(false);
            }
            else
            {
                // JPG / PNG -> Chargement standard
                tex = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // LoadImage replaces the 2x2 placeholder size with the image's own size.
                tex.LoadImage(fileData);
            }

            // Pixels and size are copied on the main thread because Texture2D must not be used
            // from the worker that computes sharpness.
            Color32[] pixels = tex.GetPixels32();
            int texW = tex.width;
            int texH = tex.height;
            // Sharpness runs on a worker while the GPU downscales the thumbnail below.
            Task<float> sharpTask = Task.Run(() => CalculateSharpnessFast(pixels, texW, texH));
            
            // Runs on the main thread during the same frame as the sharpness task.
            Texture2D thumb = ProcessThumbnailGPU(tex);
            while(!sharpTask.IsCompleted) yield return null;
            // Result is read only after the task has completed.
            float sharp = sharpTask.Result;

            // Création de l'objet UI du clip
            RawImage newElement = Instantiate(rawImagePrefab, scrollContent);
            // The thumbnail texture is owned by this element and destroyed whenever the element is
            // removed.
            newElement.texture = thumb;
            // The element name becomes the entry's fileName, the bare name used to match
            // images.txt lines.
            newElement.name = Path.GetFileName(file);

            // Le script de gestionnaire des clics
            TimelineImage link = newElement.gameObject.AddComponent<TimelineImage>();
            // Count before the Add equals the new entry's list position, keeping index and
            // position in step.
            link.index = globalTimeline.Count;
            // The click handler calls back into this loader.
            link.loader = this;

            // New thumbnails start unselected, matching isSelected below.
            link.SetSelected(false);
            
            TimelineEntry entry = new TimelineEntry {
                fileName = newElement.name,
                fullPath = file,
                sharpness = sharp,
                uiElement = newElement,
                parentScan = scan,
                isSelected = false,
                scriptRef = link
            };
            // The entry is appended at the end. The full-size texture is destroyed next; only the
            // thumbnail stays.
            globalTimeline.Add(entry);

            // Cleanup
            Destroy(tex);
            yield return null; // Frame par image
        }
    }
    
    // --- LOGIQUE DE RECHARGEMENT INTELLIGENT (après suppression) ---
    public void RefreshScan3D(string folderPath)
    {
        // Strips both separator kinds after normalizing, so a trailing slash or backslash still
        // matches.
        string normalizedInput = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // First scan whose normalized folder path equals the input.
        var scan = loadedScans.FirstOrDefault(s => Path.GetFullPath(s.folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) == normalizedInput);
        // An unknown folder is ignored.
        if (scan == null) return;

        // NETTOYAGE INSTANTANÉ (Main Thread)
        if (scan.pointBuffer != null) { scan.pointBuffer.Release(); }
        // The buffer and material are freed here; RefreshScan3DRoutine creates new ones on the
        // same ScanInstance.
        if (scan.materialInstance != null) Destroy(scan.materialInstance);
        // Camera objects are rebuilt from images.txt later in the refresh.
        foreach (var cam in scan.cameraObjects) Destroy(cam);
        scan.cameraObjects.Clear();

        // Walks backwards so RemoveAt does not shift positions still to be visited.
        for (int i = globalTimeline.Count - 1; i >= 0; i--)
        {
            if (globalTimeline[i].parentScan == scan)
            {
                if (globalTimeline[i].uiElement != null) 
                {
                    if (globalTimeline[i].uiElement.texture != null) Destroy(globalTimeline[i].uiElement.texture);
                    Destroy(globalTimeline[i].uiElement.gameObject);
                }
                globalTimeline.RemoveAt(i);
            }
        }
        // Renumbers the remaining entries so click indexes match list positions again.
        for (int i = 0; i < globalTimeline.Count; i++) globalTimeline[i].scriptRef.index = i;
        // Positions changed, so any Shift anchor is dropped.
        _lastSelectedIndex = -1;

        // Lancer la reconstruction asynchrone lourde
        StartCoroutine(WaitAndRefresh(scan));
    }

    /// <summary>
    /// Waits 0.1 s of scaled game time, then runs the full rebuild of thumbnails and 3D data.
    /// </summary>
    private IEnumerator WaitAndRefresh(ScanInstance scan)
    {
        // Delay before the rebuild starts.
        yield return new WaitForSeconds(0.1f);
        yield return StartCoroutine(RefreshFullScanRoutine(scan));
    }

    /// <summary>
    /// Thumbnails are re-read from disk and appended at the end of the timeline, so a refreshed
    /// scan's images move after every other scan's.
    /// </summary>
    private IEnumerator RefreshFullScanRoutine(ScanInstance scan)
    {
        // New entries take index = Count, so they stay consistent with the renumbering done
        // before.
        yield return StartCoroutine(LoadImagesIntoGlobalTimeline(scan.folderPath, scan));
        yield return StartCoroutine(RefreshScan3DRoutine(scan));
        UpdateStatsUI_Global();
        Debug.Log($"[Loader] Scan rafraîchi : {scan.folderName}");
    }

    /// <summary>
    /// Rebuilds buffer, material, measurement buffer and cameras for a scan whose old GPU data the
    /// caller already freed. Unlike ProcessSingleScan, parsing here runs on the main thread within
    /// one frame.
    /// </summary>
    private IEnumerator RefreshScan3DRoutine(ScanInstance scan)
    {
        // The same three COLMAP text files are read as in ProcessSingleScan.
        string folderPath = scan.folderPath;
        string cameraPath = Path.Combine(folderPath, "cameras.txt");
        string imagePath = Path.Combine(folderPath, "images.txt");
        string pointsPath = Path.Combine(folderPath, "points3D.txt");

        // Missing files give empty lists rather than errors.
        var cams = LoadCameras(cameraPath);
        var poses = LoadImagesPoses(imagePath, null);
        var pointResult = LoadPoints(pointsPath); 
        var points = pointResult.Item1;

        // Point count and bounds are replaced with values from the rewritten files.
        scan.pointCount = points.Count;
        scan.bounds = pointResult.Item2;

        Debug.LogError(scan.pointCount);

        // With zero points left, the scan keeps no buffer and is no longer drawn.
        if (scan.pointCount > 0)
        {
            scan.pointBuffer = new ComputeBuffer(scan.pointCount, Marshal.SizeOf(typeof(PointData)));
            scan.pointBuffer.SetData(points);
            scan.materialInstance = new Material(pointCloudMaterial);
            scan.materialInstance.SetBuffer("_PointBuffer", scan.pointBuffer);
            // The current size is applied, as in the first load.
            scan.materialInstance.SetFloat("_PointSize", _currentPointSize);
            
            // --- Chargement du buffer de mesure après modification de points ---
            LoadMeasurementBuffer(scan);
        }

        // Camera objects come back only for poses still present in images.txt.
        SetupCamerasForScan(cams, poses, scan);

        // The union is rebuilt from every loaded scan, since this scan's bounds may have shrunk.
        if (loadedScans.Count > 0) {
            pointCloudBounds = loadedScans[0].bounds;
            for(int i=1; i<loadedScans.Count; ++i) pointCloudBounds.Encapsulate(loadedScans[i].bounds);
        }
        
        // Stats reflect the new point total and timeline count.
        UpdateStatsUI_Global();
        // One yield so callers can wait on this as a coroutine.
        yield return null;
    }

    // --- GESTION PREVIEW ---
    public void TogglePreview(bool show, int index = -1)
    {
        // Without a preview panel, both show and hide do nothing.
        if (showDatasetSample == null) return;

        // Hide: cancels a pending load, collapses the panel and frees the loaded preview texture.
        if (!show)
        {
            // A stopped load never assigns its texture; its worker task still runs to completion.
            if (previewCoroutine != null) StopCoroutine(previewCoroutine);
            
            // L'image est cachée, on nettoie la mémoire !
            showDatasetSample.parent.localScale = Vector3.zero; // On cache le panel entier
            
            // Only textures loaded by LoadHighResPreview are destroyed. The editor texture is just
            // detached, so the panel is empty until the next preview.
            if (previewRawImage != null && previewRawImage.texture != null)
            {
                // Si la texture n'est pas celle par défaut, on la détruit
                if (previewRawImage.texture != defaultPreviewTexture)
                {
                    // The reference is cleared before Destroy, so the RawImage never holds a
                    // destroyed texture.
                    Texture tempTexture = previewRawImage.texture;
                    previewRawImage.texture = null;
                    Destroy(tempTexture);
                }
                else
                {
                    // The default texture is detached but kept alive, since it is an editor asset.
                    previewRawImage.texture = null;
                }
            }
        }
        else if (show && index >= 0 && index < globalTimeline.Count)
        {
            // Show: a valid index makes the panel visible at 0.7 scale. An out-of-range index does
            // nothing.
            showDatasetSample.parent.localScale = new Vector3(0.7f, 0.7f, 0.7f); // On réaffiche le panel
            // Only one preview load runs at a time; a new request replaces the previous one.
            if (previewCoroutine != null) StopCoroutine(previewCoroutine);
            // Loads from the entry's full path, not from the thumbnail.
            previewCoroutine = StartCoroutine(LoadHighResPreview(globalTimeline[index].fullPath));
        }
    }

    /// <summary>
    /// Frees the previous preview texture, shows a black placeholder, reads and decodes the file on
    /// a worker thread, then builds the texture on the main thread.
    /// </summary>
    private IEnumerator LoadHighResPreview(string path)
    {
        // Covers the case where Start found no RawImage.
        if (previewRawImage == null)
        {
            previewRawImage = showDatasetSample.GetComponent<RawImage>();
        }

        // --- FIX MÉMOIRE HAUTE RÉSOLUTION ---
        // On nettoie l'image précédente (fuite de mémoire) avant de charger la nouvelle
        if (previewRawImage.texture != null && previewRawImage.texture != defaultPreviewTexture)
        {
            // Any earlier non-default preview texture is freed before a new one is loaded.
            Destroy(previewRawImage.texture);
            previewRawImage.texture = null;
        }

        // Stays null when reading fails, which leaves the panel black.
        byte[] data = null;
        // Indicateur visuel pendant le chargement avec le vrai composant RawImage
        showDatasetSample.GetComponent<RawImage>().color = Color.black;
        
        // Chosen by extension, ignoring case.
        bool isTGA = path.EndsWith(".tga", StringComparison.OrdinalIgnoreCase);
        // Captured by the lambda and written on the worker; it is read only after the task
        // completes.
        TGALoader.TGAData tgaData = default;
        
        // Reading and TGA decoding both happen off the main thread.
        Task<byte[]> task = Task.Run(() => { 
            // Errors are logged and turned into a null result instead of faulting the task.
            try {
                var bytes = File.ReadAllBytes(path);
                if (isTGA) {
                    tgaData = TGALoader.DecodeTGA(bytes);
                }
                // The raw bytes are returned for every format; for TGA only their non-emptiness is
                // checked below.
                return bytes;
            } catch (Exception e) { Debug.LogError($"Aperçu impossible pour {path} : {e.Message}"); return null; }
        });
        while(!task.IsCompleted) yield return null;
        // Result is read after the task completes, which also makes tgaData visible here.
        data = task.Result;

        // An empty or unreadable file leaves the placeholder black.
        if (data != null && data.Length > 0)
        {
            Texture2D tex;
            if (isTGA) {
                tex = new Texture2D(tgaData.width, tgaData.height, TextureFormat.RGBA32, false);
                tex.SetPixels32(tgaData.pixels);
                tex.Apply(false);
            } else {
                // LoadImage resizes this placeholder to the real image size.
                tex = new Texture2D(2, 2);
                tex.LoadImage(data);
            }
            
            // This texture is freed by the next preview or by TogglePreview(false).
            previewRawImage.texture = tex;
            // White tint shows the texture with its own colours.
            showDatasetSample.GetComponent<RawImage>().color = Color.white;
        }
    }

    /// <summary>
    /// Creates one camera object per pose. The "Frust" tag lets CleanupScene find them; the list on
    /// the scan lets scan-level removal destroy them.
    /// </summary>
    private void SetupCamerasForScan(List<CameraIntrinsic> cams, List<CameraPose> poses, ScanInstance scan)
    {
        foreach (var pose in poses)
        {
            GameObject cam = Instantiate(cameraPrefab);
            cam.name = pose.imageName;
            cam.tag = "Frust";
            cam.transform.position = pose.translation;
            cam.transform.rotation = pose.rotation;

            // Looks up the intrinsics by camera id. A pose with no matching camera still gets an
            // object, only without a frustum drawer.
            var intr = cams.FirstOrDefault(c => c.id == pose.cameraId);
            if (intr != null)
            {
                var drawer = cam.AddComponent<CameraFrustumDrawer>();
                drawer.intrinsic = intr;
                // The drawer reads its own transform, which already holds the converted pose.
                drawer.cameraPose = cam.transform;
            }
            scan.cameraObjects.Add(cam);
        }
    }

    /// <summary>
    /// Used before a new project loads and on destroy. It removes every tagged camera object and
    /// every thumbnail child, and frees all per-scan GPU data.
    /// </summary>
    private void CleanupScene()
    {
        // Finds every "Frust" object in the scene, including any not created by this loader.
        foreach (var e in GameObject.FindGameObjectsWithTag("Frust")) Destroy(e);
        // Destroying children inside this loop is fine, because Destroy is deferred to the end of
        // the frame.
        foreach(Transform child in scrollContent) {
            RawImage ri = child.GetComponent<RawImage>();
            if(ri != null && ri.texture != null) Destroy(ri.texture);
            Destroy(child.gameObject);
        }
        // Frees the GPU data of every scan.
        foreach (var scan in loadedScans)
        {
            if (scan.pointBuffer != null) scan.pointBuffer.Release();
            if (scan.materialInstance != null) Destroy(scan.materialInstance);
            if (scan.measurementBuffer != null) scan.measurementBuffer.Release();
        }
        // Both lists are emptied after their objects are freed, and the Shift anchor is reset with
        // them.
        loadedScans.Clear();
        globalTimeline.Clear();
        _lastSelectedIndex = -1;
    }

    // --- Charger le buffer de mesure depuis le backup ---
    private void LoadMeasurementBuffer(ScanInstance scan)
    {
        // Looks for project root / _refine_backups / scan folder name / points3D.txt.
        string backupPointsPath = Path.Combine(currentProjectRoot, "_refine_backups", scan.folderName, "points3D.txt");
        
        // With no backup file, the fallback at the end shares the active buffer.
        if (File.Exists(backupPointsPath))
        {
            // Parsed on the main thread, inside whichever coroutine called this.
            var parsed = LoadPoints(backupPointsPath);
            List<PointData> measurementPoints = parsed.Item1;
            if (measurementPoints.Count > 0)
            {
                // A previous separate measurement buffer is released before it is replaced.
                if (scan.measurementBuffer != null) scan.measurementBuffer.Release();
                
                scan.measurementPointCount = measurementPoints.Count;
                // Same stride as the display buffer, so both can hold PointData.
                scan.measurementBuffer = new ComputeBuffer(scan.measurementPointCount, Marshal.SizeOf(typeof(PointData)));
                scan.measurementBuffer.SetData(measurementPoints);
                Debug.Log($"[Loader] Buffer de mesure chargé depuis le backup pour {scan.folderName} ({scan.measurementPointCount} pts)");
                // Return skips the fallback that would otherwise share the active buffer.
                return;
            }
        }

        // Par défaut, les points de mesure = points actifs
        scan.measurementBuffer = scan.pointBuffer;
        // In this case measurementBuffer and pointBuffer are one object; UnloadScanCleanly
        // compares them before releasing.
        scan.measurementPointCount = scan.pointCount;
    }


    /// <summary>
    /// Sends the thumbnail count and the summed point count of all scans. Nothing happens when no
    /// StatsBehaviour exists.
    /// </summary>
    private void UpdateStatsUI_Global()
    {
        // Scans without points add 0.
        int totalPoints = loadedScans.Sum(s => s.pointCount);
        var stats = FindObjectOfType<StatsBehaviour>();
        if (stats != null) stats.RefreshStats(globalTimeline.Count, totalPoints);
    }

    /// <summary>
    /// Extracts only the first file matching the pattern; any others in the folder are ignored.
    /// </summary>
    private IEnumerator CheckAndExtractRawScan(string folderpath)
    {
        // Searches the top level of the folder only.
        string[] scanfiles = System.IO.Directory.GetFiles(folderpath, "*scan*.rawscan*");
        if (scanfiles.Length > 0)
        {
            // Waits for extraction to finish before the caller scans for images.
            yield return StartCoroutine(ExtractRawScan(scanfiles[0], folderpath));
        }
    }

    private IEnumerator ExtractRawScan(string rawPath, string targetFolder)
    {
        // NE PAS supprimer le scanfile : il peut être dupliqué par MTP pendant l'écriture
        // et finir dans le dossier des datasets !
        
        // Eviter de relancer l'extraction si déjà fait et traité
        if (File.Exists(Path.Combine(targetFolder, "frame_00001.png")))
        {
            // An existing first frame means extraction already ran, so the capture is not decoded
            // again.
            yield break;
        }
        
        // Attendre que Windows libère le fichier .scanfile (verrouillé par MTP pendant le transfert Quest)
        // Retentative jusqu'à 15 secondes
        bool fileReady = false;
        // Up to 30 tries 0.5 s apart, about 15 s in total.
        int attempts = 0;
        // Keeps polling until the file opens with a non-zero length or attempts run out.
        while (!fileReady && attempts < 30)
        {
            try 
            {
                // Opening with FileShare.Read fails with an IOException while another process
                // still has the file open for writing.
                using (FileStream test = File.Open(rawPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // An empty file is treated like a locked one and retried.
                    if (test.Length > 0) fileReady = true;
                }
            }
            catch (IOException)
            {
                // Verrouillé par MTP ou copie en cours, on attend
            }
            
            // The wait and the counter only advance after a failed try.
            if (!fileReady) 
            {
                yield return new WaitForSeconds(0.5f);
                attempts++;
            }
        }

        if (!fileReady)
        {
            // Gives up without logging; the folder then loads with whatever images it already has.
            yield break;
        }

        // Expected frame size, taken from the first camera line of cameras.txt when present; 0
        // means unknown.
        int expectedWidth = 0;
        int expectedHeight = 0;
        string camPath = Path.Combine(targetFolder, "cameras.txt");
        if (File.Exists(camPath))
        {
            try 
            {
                // Width and height are tokens 2 and 3 of the first non-comment line with at least
                // four tokens.
                foreach (string line in File.ReadLines(camPath))
                {
                    if (!string.IsNullOrWhiteSpace(line) && !line.StartsWith("#"))
                    {
                        string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 4)
                        {
                            expectedWidth = int.Parse(parts[2]);
                            expectedHeight = int.Parse(parts[3]);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex) 
            {
                // A parse error only logs a warning; sizes then come from the byte count alone.
                Debug.LogWarning($"[ExtractRawScan] Lecture de cameras.txt impossible : {ex.Message}");
            }
        }

        // Opens the capture again for sequential reading; the ready check above closed its own
        // handle.
        using (FileStream fs = new FileStream(rawPath, FileMode.Open, FileAccess.Read))
        using (BinaryReader reader = new BinaryReader(fs))
        {
            // The fixed 12-character header must be present.
            if (fs.Length < 12) yield break; // Fichier trop petit pour contenir l'en-tête
            // BinaryReader decodes chars as UTF-8, which for this ASCII header reads exactly 12
            // bytes.
            string header = new string(reader.ReadChars(12));
            // Files without the expected tag are skipped without any frame being written.
            if (header != "HYPER_RAW_V1") yield break; // Fichier corrompu/non passé par le HeaderStamper (on skip sans lever d'erreur !)

            // Frame numbers start at 1, so the first file is frame_00001.png, which is the marker
            // checked at the top.
            int frameIdx = 1;
            // One texture reused across frames of the same size.
            Texture2D tempTex = null;

            // Référencer le QuestWatcherUI qui gère la barre de chargement sur la montre
            QuestWatcherUI watcher = FindObjectOfType<QuestWatcherUI>();
            
            // Each record is a 4-byte size followed by that many bytes of RGBA pixels.
            while (fs.Position < fs.Length)
            {
                // Vérifier qu'il reste assez d'octets pour lire la taille du buffer (4 octets)
                if (fs.Length - fs.Position < 4) break;
                // Reading stops at a size of zero or less, above 100000000, or larger than the
                // bytes left.
                int bufferSize = reader.ReadInt32();
                
                // Si la taille est énorme ou négative, on a atteint la zone de padding (zéros)
                if (bufferSize <= 0 || bufferSize > 100000000 || fs.Length - fs.Position < bufferSize) break;

                // Width and height are chosen from the byte count, in three tiers.
                int width = 0, height = 0;

                // 1. En priorité absolue : les dimensions exactes lues dans cameras.txt
                if (expectedWidth > 0 && expectedHeight > 0 && expectedWidth * expectedHeight * 4 == bufferSize)
                {
                    // Camera dimensions win only on an exact match. Example: 1920x1080 needs a
                    // record of 1920 × 1080 × 4 = 8294400 bytes.
                    width = expectedWidth; height = expectedHeight;
                }
                else
                {
                    // Four bytes per pixel; this division drops any remainder.
                    int totalPixels = bufferSize / 4;
                    // 2. Résolutions standards Quest et fallbacks
                    if (totalPixels == 1920 * 1080) { width = 1920; height = 1080; }
                    else if (totalPixels == 1440 * 1080) { width = 1440; height = 1080; }
                    else if (totalPixels == 1280 * 720) { width = 1280; height = 720; }
                    else if (totalPixels == 1280 * 960) { width = 1280; height = 960; }
                    else if (totalPixels == 1280 * 1280) { width = 1280; height = 1280; }
                    else if (totalPixels == 2560 * 1440) { width = 2560; height = 1440; }
                    else if (totalPixels == 3840 * 2160) { width = 3840; height = 2160; }
                    else if (totalPixels == 640 * 480) { width = 640; height = 480; }
                    else
                    {
                        // Algorithme de secours : on cherche des résolutions plausibles (largeur >= hauteur)
                        int[] commonRes = new int[] { 1920, 1440, 1280, 2560, 3840, 4032, 4000, 2304, 2160, 1600, 1024, 640 };
                        // First width in the list that divides the pixel count and is at least the
                        // resulting height. Example: 12192768 pixels are not divisible by 1920,
                        // 1440, 1280, 2560 or 3840, but 4032 gives 3024, so the frame is
                        // 4032x3024.
                        foreach(int r in commonRes)
                        {
                            if (totalPixels % r == 0)
                            {
                                int h = totalPixels / r;
                                if (r >= h)
                                {
                                    width = r;
                                    height = h;
                                    break;
                                }
                            }
                        }

                        // Last resort: width 1920 and height = totalPixels / 1920, rounded down.
                        if (width == 0) 
                        {
                            width = 1920;
                            height = totalPixels / width;
                        }
                    }
                }

                // The texture is recreated only when the size changes between records.
                if (tempTex == null || tempTex.width != width || tempTex.height != height)
                {
                    if (tempTex != null) Destroy(tempTex);
                    // Four bytes per pixel, as assumed for totalPixels.
                    tempTex = new Texture2D(width, height, TextureFormat.RGBA32, false); // Le buffer du Quest est RGBA
                }

                // Reads exactly bufferSize bytes, which also moves the stream to the next record's
                // size field.
                tempTex.LoadRawTextureData(reader.ReadBytes(bufferSize)); // <- reader.ReadBytes !
                // Uploads the pixels so they can be encoded.
                tempTex.Apply();

                // PNG encoding and file writes run on the main thread, several frames between
                // yields.
                byte[] png = tempTex.EncodeToPNG();
                // D5 pads the number to five digits, e.g. frame 12 becomes frame_00012.png.
                File.WriteAllBytes(Path.Combine(targetFolder, $"frame_{frameIdx:D5}.png"), png);
                frameIdx++;

                // Mise à jour de la barre de progression de la montre toutes les 15 frames
                if (frameIdx % 15 == 0 && watcher && watcher.loadingBar)
                {
                    // Progress is the share of the capture consumed. It runs when frameIdx reaches
                    // a multiple of 15, after 14, 29, 44 frames and so on; the stream stays open
                    // across the yield.
                    watcher.loadingBar.currentPercent = ((float)fs.Position / fs.Length) * 100f;
                    watcher.loadingBar.UpdateUI();
                    yield return null; // Laisser souffler Unity pour ne pas laguer
                }
            }

            // The reused texture is freed once the last record is read or reading stops.
            if (tempTex != null) Destroy(tempTex);
        }
    }

    private int GuessWidthFromPixelCount(int totalPixels)
    {
        // On cherche des dimensions carrées ou standards smartphones multipliées par 4 canaux
        int[] commonRes = new int[] { 1080, 1920, 720, 1280, 1440, 2160, 3840, 1024, 640 };
        foreach (int r in commonRes)
        {
            if (totalPixels % r == 0) return r;
        }
        return 1080; // Fallback par défaut si aucune résolution n'est identifiée
    }

    // --- Parsers Statiques ---
    public static List<CameraIntrinsic> LoadCameras(string path)
    {
        // Missing file gives an empty list. A line with fewer than four tokens or bad numbers
        // throws.
        var list = new List<CameraIntrinsic>();
        if (!File.Exists(path)) return list;
        foreach (var l in File.ReadLines(path)) {
            // Blank lines and lines starting with '#' are skipped.
            if (string.IsNullOrWhiteSpace(l) || l.StartsWith("#")) continue;
            // Splits on spaces and tabs and drops empty tokens, so repeated separators are
            // harmless.
            var p = l.Split(new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            // Fields: camera id, model name, width, height, then model parameters parsed with the
            // invariant culture.
            list.Add(new CameraIntrinsic {
                id = int.Parse(p[0]), model = p[1], width = int.Parse(p[2]), height = int.Parse(p[3]),
                paramsArray = p.Skip(4).Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray()
            });
        }
        // Cameras appear in file order; lookups search by id.
        return list;
    }

    public static List<CameraPose> LoadImagesPoses(string path, HashSet<string> valid)
    {
        var list = new List<CameraPose>();
        if (!File.Exists(path)) return list;
        // Read whole because the loop jumps over the observation line that follows each pose.
        var lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Length; i++) {
            // Blank and comment lines are skipped before parsing.
            if (string.IsNullOrWhiteSpace(lines[i]) || lines[i].StartsWith("#")) continue;
            var p = lines[i].Split(new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            
            // The file stores QW QX QY QZ after the id, while Unity's constructor takes x, y, z,
            // w; hence tokens 2, 3, 4, then 1.
            var rot = new Quaternion(float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture), 
                                     float.Parse(p[4], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture));
            // Tokens 5 to 7 are the pose translation; token 8 is the camera id and token 9 the
            // image name.
            var pos = new Vector3(float.Parse(p[5], CultureInfo.InvariantCulture), float.Parse(p[6], CultureInfo.InvariantCulture), float.Parse(p[7], CultureInfo.InvariantCulture));
            //!!! changement de coordonnées pour permettre d'avoir la bonne position des projections des Cameras
            Matrix4x4 R = Matrix4x4.Rotate(rot);
            // The stored pose maps world to camera, so the camera centre is -Rᵀ·t. Example:
            // identity rotation and t = (1, 2, 3) give (-1, -2, -3), and the Y flip below makes it
            // (-1, 2, -3).
            Vector3 camPos = -R.transpose.MultiplyVector(pos);
            // change l'axe y
            camPos.y = -camPos.y;
            
            // Position and rotation are what SetupCamerasForScan applies to each camera object.
            list.Add(new CameraPose {
                id = int.Parse(p[0]),
                rotation = new Quaternion(rot.x, -rot.y, -rot.z, rot.w), // make rotation independant (since camPos already update the the determinent camera st all should place well) se we make same coordinate swhich match from wich the camera pose was computed
                translation = camPos,
                cameraId = int.Parse(p[8]), imageName = p[9],
            });
            // Skips the observation line after a pose. If that line is blank (an image with no
            // observations), it is not skipped here, and the blank check at the loop start drops
            // it.
            if (i + 1 < lines.Length && !string.IsNullOrWhiteSpace(lines[i + 1])) i++;
        }
        return list;
    }

    /// <summary>
    /// Returns every point with Y negated, plus bounds that leave out points far from the centroid.
    /// The list keeps the outliers; only the bounds exclude them.
    /// </summary>
    public static (List<PointData>, Bounds) LoadPoints(string path)
    {
        var list = new List<PointData>();
        // Missing file gives an empty list and a default Bounds at the origin.
        if (!File.Exists(path)) return (list, new Bounds());
        Vector3 sum = Vector3.zero;
        
        foreach(var l in File.ReadLines(path)) {
            if (string.IsNullOrWhiteSpace(l) || l.StartsWith("#")) continue;
            var p = l.Split(new char[]{' ', '\t'}, StringSplitOptions.RemoveEmptyEntries);
            // Tokens 1 to 3 are X Y Z, with Y negated into Unity's up axis. Example: "7 1.0 2.0
            // 3.0 255 128 0 ..." gives position (1, -2, 3) and colour (1, 0.502, 0).
            Vector3 pos = new Vector3(float.Parse(p[1], CultureInfo.InvariantCulture), -float.Parse(p[2], CultureInfo.InvariantCulture), float.Parse(p[3], CultureInfo.InvariantCulture));
            // Tokens 4 to 6 are 0 to 255 colour bytes, scaled to 0 to 1.
            list.Add(new PointData{position=pos, color=new Vector3(int.Parse(p[4])/255f, int.Parse(p[5])/255f, int.Parse(p[6])/255f)});
            sum += pos;
        }

        // An empty list returns before averaging, avoiding a division by zero.
        if (list.Count == 0) return (list, new Bounds());

        // Centroid of all points, outliers included.
        Vector3 center = sum / list.Count;
        float avgDist = 0f;
        foreach(var pt in list) avgDist += Vector3.Distance(pt.position, center);
        // Mean distance to the centroid sets the scale of the outlier cut-off.
        avgDist /= list.Count;
        
        Bounds bounds = new Bounds();
        bool first = true;
        // Example: a mean distance of 2 sets the threshold at 10, so points 10 or more away from
        // the centroid are left out of the bounds.
        float threshold = avgDist * 5.0f;

        foreach(var pt in list) {
            if (Vector3.Distance(pt.position, center) < threshold) {
                // The first accepted point seeds a zero-size box, so the default Bounds never
                // pulls the origin in.
                if (first) { bounds = new Bounds(pt.position, Vector3.zero); first = false; }
                else bounds.Encapsulate(pt.position);
            }
        }
        // Happens when no point passes the strict test, e.g. all points identical (mean distance
        // 0, threshold 0): a 1-unit box at the centroid is used.
        if (first) bounds = new Bounds(center, Vector3.one);

        // Bounds are used for the scene-wide union and camera reset.
        return (list, bounds);
    }

    // --- Traitement Image Optimisé GPU ---
    private Texture2D ProcessThumbnailGPU(Texture2D src)
    {
        // Thumbnails are scaled to a fixed height of 90 pixels.
        int dH = 90; // Réduit pour optimiser le rendu sur Quest 2 (évite la surchauffe GPU à 35+ dossiers)
        float ratio = (float)dH / src.height;
        // Width follows the aspect ratio. Example: 1920x1080 gives a ratio of 90/1080, so the
        // width is 160.
        int dW = Mathf.RoundToInt(src.width * ratio);

        // Temporary render target, returned to Unity's pool below.
        RenderTexture rt = RenderTexture.GetTemporary(dW, dH, 0, RenderTextureFormat.ARGB32);
        rt.filterMode = FilterMode.Bilinear;
        // Blit scales the source into the smaller target with bilinear filtering.
        Graphics.Blit(src, rt);

        // The active render target is saved and restored, so other rendering keeps its target.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        // RGB24 drops alpha; the caller owns the returned texture and must destroy it.
        Texture2D smallTex = new Texture2D(dW, dH, TextureFormat.RGB24, false);
        // ReadPixels copies from the currently active render target, which is why rt is made
        // active first.
        smallTex.ReadPixels(new Rect(0, 0, dW, dH), 0, 0);
        smallTex.Apply(false);
        RenderTexture.active = prev;
        // Released after the copy; the returned Texture2D does not depend on it.
        RenderTexture.ReleaseTemporary(rt);

        return smallTex;
    }

    /// <summary>
    /// Samples every second pixel of the central half of the image and returns the mean squared
    /// Laplacian of the grey values times 1000. Example: 1920x1080 starts at (480, 270) over a
    /// 960x540 region, visiting 269 rows by 479 columns, 128851 samples. Grey values are 0 to 255,
    /// so results are large. Images smaller than 6 pixels in a dimension sample nothing and return
    /// 0.
    /// </summary>
    private float CalculateSharpnessFast(Color32[] pixels, int texWidth, int texHeight)
    {
        int centerX = texWidth / 4;
        int centerY = texHeight / 4;
        int halfW = texWidth / 2;
        int halfH = texHeight / 2;

        double sum = 0;
        int count = 0;
        
        for (int y = 1; y < halfH - 1; y += 2) // Step 2 pour optimiser la performance sur Quest
        {
            for (int x = 1; x < halfW - 1; x += 2)
            {
                // Row-major index into the full image; the one-pixel margin keeps all four
                // neighbours inside the region.
                int cIdx = (centerY + y) * texWidth + (centerX + x);
                
                float c = GetGray(pixels[cIdx]);
                float t = GetGray(pixels[cIdx + texWidth]); // haut
                float b = GetGray(pixels[cIdx - texWidth]); // bas
                float l = GetGray(pixels[cIdx - 1]);        // gauche
                float r = GetGray(pixels[cIdx + 1]);        // droite

                // 4-neighbour Laplacian: zero on flat areas, large across edges.
                float laplacian = (t + b + l + r) - 4f * c;
                sum += laplacian * laplacian;
                count++;
            }
        }
        // The mean of the squares is scaled by 1000.
        return count > 0 ? (float)(sum / count) * 1000f : 0f;
    }

    // Fonction utilitaire inline pour gris
    private static float GetGray(Color32 c)
    {
        // Integer weights 77 + 150 + 29 sum to 256, so white maps to 255 and black to 0.
        return (c.r * 77 + c.g * 150 + c.b * 29) / 256f;
    }

    private float CalculateSharpness(Texture2D tex) 
    {
        Color[] pixels = tex.GetPixels(tex.width / 4, tex.height / 4, tex.width / 2, tex.height / 2);
        int w = tex.width / 2;
        int h = tex.height / 2;
        float[] grays = pixels.Select(c => c.grayscale).ToArray();

        double sum = 0;
        int count = 0;
        for (int y = 1; y < h - 1; y++)
        {
            for (int x = 1; x < w - 1; x++)
            {
                int i = y * w + x;
                float lap = (grays[i - w] + grays[i - 1] + grays[i + 1] + grays[i + w]) - 4 * grays[i];
                sum += lap * lap;
                count++;
            }
        }
        return count > 0 ? (float)(sum / count) * 1000f : 0f;
    }


    /// <summary>
    /// Frees GPU buffers and spawned objects when the loader is destroyed.
    /// </summary>
    private void OnDestroy() { CleanupScene(); }

    // --- DÉCOUPAGE D'UN PROJET EN SOUS-DOSSIERS POUR RECONSTRUCTIONS PLUS RAPIDES ---
    public void SplitAllLoadedScans(int chunkSize = 200)
    {
        // Default chunk size is 200 images per folder.
        StartCoroutine(SplitAllScansRoutine(chunkSize));
    }

    private IEnumerator SplitAllScansRoutine(int chunkSize)
    {
        // On fait une copie car la liste va être modifiée pendant la boucle
        List<ScanInstance> scansToSplit = new List<ScanInstance>(loadedScans);
        // Tracks whether any scan was split, to choose the final message and the project refresh.
        bool didSomething = false;

        foreach (var scan in scansToSplit)
        {
            // Splitting is decided by the number of camera objects (poses), not by thumbnails.
            // Example: with chunkSize 200, a scan with 450 poses is split.
            if (scan.cameraObjects.Count > chunkSize)
            {
                // Scans are split one after another.
                yield return StartCoroutine(SplitSingleScanRoutine(scan, chunkSize));
                didSomething = true;
            }
        }
        
        if (didSomething)
        {
            // The project refresh below runs only after at least one split.
            Debug.Log("<color=green><b>Tous les scans ont été splittés et rechargés avec succès !</b></color>");
            UpdateStatsUI_Global();
            // Looks up the object named "Project" and asks its ProjectManager to refresh the scan
            // list.
            GameObject.Find("Project").GetComponent<ProjectManager>().RefreshScansInProject(); // on safe comme ça on à pas à taper au clavier !! plus pratique pour un gros split
        }
        else
        {
            // Nothing changed on disk or in memory.
            Debug.Log($"Aucun scan ne nécessitait d'être splitté (tous ont moins de {chunkSize} photos).");
        }
    }

    /// <summary>
    /// Writes each chunk's COLMAP subset to a sibling "_partN" folder on a worker thread, unloads
    /// the original scan and deletes its folder when every part succeeded, then loads the new
    /// folders.
    /// </summary>
    private IEnumerator SplitSingleScanRoutine(ScanInstance scan, int chunkSize)
    {
        // 1. Identifier les images de ce scan
        List<string> scanImages = globalTimeline.Where(x => x.parentScan == scan).Select(x => x.fileName).ToList();
        // A scan with no thumbnails is left as is.
        if (scanImages.Count == 0) yield break;

        // Example: 450 images with chunkSize 200 give 3 parts of 200, 200 and 50 images.
        int totalParts = Mathf.CeilToInt((float)scanImages.Count / chunkSize);
        Debug.Log($"Split de {scan.folderName} en {totalParts} dossiers ({chunkSize} images max par dossier)...");

        List<string> newFolders = new List<string>();
        string originalFolderPath = scan.folderPath;
        bool partFailed = false;

        for (int part = 0; part < totalParts; part++)
        {
            // Chunk number part takes images from part × chunkSize onward, up to chunkSize of
            // them.
            HashSet<string> chunkImages = new HashSet<string>(scanImages.Skip(part * chunkSize).Take(chunkSize));
            // Suffix appended to the original path, e.g. "scan" becomes "scan_part1" beside it.
            string destFolder = originalFolderPath + $"_part{part + 1}";
            newFolders.Add(destFolder);

            // 2. Création et filtrage des fichiers sur un thread (I/O heavy)
            Task task = Task.Run(() => CreateColmapSubset(originalFolderPath, destFolder, chunkImages));
            while (!task.IsCompleted) yield return null;

            // A failed part is logged; remaining parts are still attempted.
            if (task.IsFaulted)
            {
                Debug.LogError($"Erreur lors du split de la partie {part + 1} : {task.Exception}");
                // Set when any part failed; it blocks deletion of the original folder below.
                partFailed = true;
            }
        }

        // 3. Décharger proprement le scan original de la mémoire GPU
        UnloadScanCleanly(scan);

        // 4. Suppression du dossier original pour nettoyer le disque (gardé si une partie a échoué : ses fichiers n'ont pas tous été copiés)
        try 
        {
            // The original folder is deleted only when every part succeeded, since images were
            // moved out of it, not copied.
            if (!partFailed && Directory.Exists(originalFolderPath)) 
            {
                // Recursive delete removes any files left behind, including backups.
                Directory.Delete(originalFolderPath, true);
                Debug.Log($"Dossier original supprimé du disque : {originalFolderPath}");
            }
        } 
        catch (Exception ex) 
        { 
            // A failed delete only logs a warning; the new parts still load.
            Debug.LogWarning($"Impossible de supprimer totalement le dossier d'origine : {ex.Message}"); 
        }

        // 5. Charger et afficher les nouveaux scans
        foreach (var folder in newFolders)
        {
            // Parts whose folder exists load like any other subfolder and append their thumbnails
            // at the end.
            if (Directory.Exists(folder))
            {
                yield return StartCoroutine(ProcessSingleScan(folder));
            }
        }
        
        // Renuméroter la timeline pour le clic
        for (int i = 0; i < globalTimeline.Count; i++)
        {
            // UnloadScanCleanly removed entries without renumbering, so indexes of later entries
            // are fixed here.
            if (globalTimeline[i].scriptRef != null) 
                globalTimeline[i].scriptRef.index = i;
        }
    }

    /// <summary>
    /// Frees the scan's GPU data, camera objects and thumbnails, and removes it from loadedScans so
    /// Update stops drawing it.
    /// </summary>
    private void UnloadScanCleanly(ScanInstance scan)
    {
        if (scan.pointBuffer != null) scan.pointBuffer.Release();
        // The measurement buffer is released only when it is a separate object; otherwise it was
        // already released as pointBuffer.
        if (scan.measurementBuffer != null && scan.measurementBuffer != scan.pointBuffer) scan.measurementBuffer.Release();
        if (scan.materialInstance != null) Destroy(scan.materialInstance);
        
        // Camera objects are destroyed and the list cleared.
        foreach (var cam in scan.cameraObjects) Destroy(cam);
        scan.cameraObjects.Clear();

        // Walks backwards so RemoveAt does not skip entries.
        for (int i = globalTimeline.Count - 1; i >= 0; i--)
        {
            if (globalTimeline[i].parentScan == scan)
            {
                if (globalTimeline[i].uiElement != null) 
                {
                    if (globalTimeline[i].uiElement.texture != null) Destroy(globalTimeline[i].uiElement.texture);
                    Destroy(globalTimeline[i].uiElement.gameObject);
                }
                globalTimeline.RemoveAt(i);
            }
        }
        // Removal compares the ScanInstance reference.
        loadedScans.Remove(scan);
    }

    /// <summary>
    /// Runs on a worker thread and uses only System.IO. It copies cameras.txt, filters images.txt
    /// and points3D.txt to the kept images, then moves the image files into the new folder.
    /// </summary>
    private void CreateColmapSubset(string sourceFolder, string destFolder, HashSet<string> imagesToKeep)
    {
        // Creating an existing folder is not an error.
        Directory.CreateDirectory(destFolder);
        
        // Copie cameras.txt
        string camSrc = Path.Combine(sourceFolder, "cameras.txt");
        // Overwrite is allowed, so re-running a split replaces cameras.txt.
        if (File.Exists(camSrc))
            File.Copy(camSrc, Path.Combine(destFolder, "cameras.txt"), true);

        // 1. Images.txt
        string imagesSrc = Path.Combine(sourceFolder, "images.txt");
        // Ids of kept images; points3D.txt is filtered with them afterwards.
        HashSet<int> keptImageIds = new HashSet<int>();

        if (File.Exists(imagesSrc))
        {
            string[] lines = File.ReadAllLines(imagesSrc);
            List<string> keptLines = new List<string>();

            // Same two-lines-per-image walk as ModifyColmapFilesForDeletion, but keeping rather
            // than removing the listed names.
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                {
                    keptLines.Add(line);
                    continue;
                }

                // Split on spaces only; the name is the last token and the id the first.
                var parts = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                string imageName = parts.Last();
                int imageId = int.Parse(parts[0]);

                // Kept images bring their observation line along.
                if (imagesToKeep.Contains(imageName))
                {
                    keptImageIds.Add(imageId);
                    keptLines.Add(line);
                    if (i + 1 < lines.Length)
                    {
                        keptLines.Add(lines[i + 1]); 
                        i++;
                    }
                }
                else
                {
                    // The observation line of a dropped image is skipped with its pose line.
                    if (i + 1 < lines.Length) i++; // Ignore point2d list line
                }
            }
            // Written even when no image matched, leaving only comment and blank lines.
            File.WriteAllLines(Path.Combine(destFolder, "images.txt"), keptLines);
        }

        // 2. Points3D.txt
        string pointsSrc = Path.Combine(sourceFolder, "points3D.txt");
        if (File.Exists(pointsSrc))
        {
            string[] lines = File.ReadAllLines(pointsSrc);
            List<string> keptLines = new List<string>();

            // Same track filtering as in deletion, but only pairs whose image id was kept survive.
            foreach (var line in lines)
            {
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line))
                {
                    keptLines.Add(line);
                    continue;
                }

                var parts = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than eight tokens are dropped.
                if (parts.Length < 8) continue;

                List<string> newParts = new List<string>();
                // The first eight tokens are copied unchanged.
                for (int k = 0; k < 8; k++) newParts.Add(parts[k]); // Pos, Color, Error

                int trackLength = 0;
                for (int k = 8; k < parts.Length; k += 2)
                {
                    if (k + 1 >= parts.Length) break;
                    int refId = int.Parse(parts[k]);
                    // Observations by images outside this chunk are dropped.
                    if (keptImageIds.Contains(refId))
                    {
                        newParts.Add(parts[k]);
                        newParts.Add(parts[k+1]);
                        trackLength++;
                    }
                }

                // Points seen by no kept image are left out of this part.
                if (trackLength > 0)
                    keptLines.Add(string.Join(" ", newParts));
            }
            // Each part gets its own points3D.txt.
            File.WriteAllLines(Path.Combine(destFolder, "points3D.txt"), keptLines);
        }

        // 3. Images physiques
        foreach (var imgName in imagesToKeep)
        {
            string srcImg = Path.Combine(sourceFolder, imgName);
            string destImg = Path.Combine(destFolder, imgName);
            // Images are moved, so they leave the source folder; a move throws if the destination
            // file already exists, which faults the task.
            if (File.Exists(srcImg)) File.Move(srcImg, destImg);
            
            string srcAlpha = Path.ChangeExtension(srcImg, ".png");
            string destAlpha = Path.ChangeExtension(destImg, ".png");
            // For a .jpg or .tga image, a same-named .png moves with it. For a .png image both
            // paths are equal, so nothing more moves.
            if (File.Exists(srcAlpha) && srcImg != srcAlpha) File.Move(srcAlpha, destAlpha);
        }
    }
}
