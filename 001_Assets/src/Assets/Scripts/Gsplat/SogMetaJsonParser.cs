/*
 * Reads LOD metadata for a streamed splat scene from a URL, a local file or a string, and
 * separately reads the per-file SOG meta JSON. LOD metadata is deserialized with Newtonsoft.Json
 * into private wrapper classes. It is then converted recursively into the runtime SogOctreeNode
 * tree with its bounds and per-level entries. The load and parse methods report network, IO and
 * parse failures by logging and returning null, so callers check for null.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using System.Threading.Tasks;
using System.Linq;

namespace Gsplat.Streaming
{
    /// <summary>
    /// lod-meta.json 和 meta.json 解析器
    /// 支持异步加载和同步解析两种方式
    /// </summary>
    public static class SogMetaJsonParser
    {
        /// <summary>
        /// 异步加载 lod-meta.json
        /// </summary>
        public static async Task<SogLodMetaData> LoadFromUrlAsync(string url)
        {
            using var request = UnityWebRequest.Get(url);
            // The timeout is in seconds. A timed-out request ends with a non-success result and
            // takes the null path below.
            request.timeout = 30;

            var operation = request.SendWebRequest();

            // Polls for completion, yielding between checks so the calling thread is not blocked
            // while the download runs.
            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to load metadata from {url}: {request.error}");
                return null;
            }

            try
            {
                return ParseLodMetaJson(request.downloadHandler.text);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to parse metadata: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从本地文件加载 lod-meta.json
        /// </summary>
        public static async Task<SogLodMetaData> LoadFromFileAsync(string filePath)
        {
            // The yield only makes the method return before the read; ReadAllText itself still
            // runs synchronously once the method resumes.
            await Task.Yield();

            try
            {
                var json = System.IO.File.ReadAllText(filePath);
                return ParseLodMetaJson(json);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to load metadata from {filePath}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 解析 lod-meta.json 格式的 JSON 字符串
        /// </summary>
        public static SogLodMetaData ParseLodMetaJson(string json)
        {
            try
            {
                var wrapper = JsonConvert.DeserializeObject<SogLodMetaDataWrapper>(json); // lods keys are numbers ("0", "1"...), which JsonUtility can't name
                // DeserializeObject returns null for input such as a literal null. Malformed JSON
                // throws instead and is logged by the catch below.
                if (wrapper == null)
                {
                    Debug.LogError("[SogMetaJsonParser] Failed to parse JSON wrapper");
                    return null;
                }

                // 转换为真实的数据结构
                return new SogLodMetaData
                {
                    lodLevels = wrapper.lodLevels,
                    filenames = wrapper.filenames,
                    environment = wrapper.environment,
                    tree = ParseOctreeNode(wrapper.tree)
                };
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogMetaJsonParser] Parse error: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 异步加载 SOG meta.json 格式的数据
        /// </summary>
        public static async Task<SogMetaJson> LoadSogMetaAsync(string url)
        {
            using var request = UnityWebRequest.Get(url);
            request.timeout = 30;

            var operation = request.SendWebRequest();

            while (!operation.isDone)
            {
                await Task.Yield();
            }

            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to load SOG meta from {url}: {request.error}");
                return null;
            }

            try
            {
                // meta.json is read with Unity's JsonUtility, which fills only public fields of
                // SogMetaJson and its [Serializable] member types.
                return JsonUtility.FromJson<SogMetaJson>(request.downloadHandler.text);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to parse SOG meta: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 解析 SOG meta.json 格式的 JSON 字符串
        /// </summary>
        public static SogMetaJson ParseSogMetaJson(string json)
        {
            try
            {
                return JsonUtility.FromJson<SogMetaJson>(json);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[SogMetaJsonParser] Failed to parse SOG meta: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Wrapper 类（用于 JsonUtility 反序列化）
        /// </summary>
        [Serializable]
        private class SogLodMetaDataWrapper
        {
            /// <summary>
            /// Field names match the JSON keys, since Newtonsoft binds public fields by name.
            /// </summary>
            public int lodLevels;
            public List<string> filenames;
            public string environment;
            public OctreeNodeWrapper tree;
        }

        [Serializable]
        private class OctreeNodeWrapper
        {
            public BoundWrapper bound;
            public List<OctreeNodeWrapper> children;
            public LodsWrapper lods;
        }

        [Serializable]
        private class BoundWrapper
        {
            /// <summary>
            /// Kept as lists; SogBound.ToBounds reads the first three values of each.
            /// </summary>
            public List<float> min;
            public List<float> max;
        }

        [Serializable]
        private class LodsWrapper
        {
            /// <summary>
            /// Numeric keys "0" to "3" bind to these fields through JsonProperty. Any further level
            /// keys in the JSON have no field and are dropped.
            /// </summary>
            [JsonProperty("0")] public LodEntryWrapper _0;
            [JsonProperty("1")] public LodEntryWrapper _1;
            [JsonProperty("2")] public LodEntryWrapper _2;
            [JsonProperty("3")] public LodEntryWrapper _3;
        }

        [Serializable]
        private class LodEntryWrapper
        {
            public int file;
            public int offset;
            public int count;
        }

        /// <summary>
        /// 解析 Octree 节点
        /// </summary>
        private static SogOctreeNode ParseOctreeNode(OctreeNodeWrapper wrapper)
        {
            if (wrapper == null)
                return null;

            // children is always a list, even when the JSON omits it, so a leaf has an empty list
            // rather than null.
            var node = new SogOctreeNode
            {
                bound = ParseBound(wrapper.bound),
                children = new List<SogOctreeNode>(),
                lods = ParseLods(wrapper.lods)
            };

            // 递归解析子节点
            if (wrapper.children != null)
            {
                foreach (var childWrapper in wrapper.children)
                {
                    var child = ParseOctreeNode(childWrapper);
                    // Null entries in a children array are skipped rather than kept as null
                    // children.
                    if (child != null)
                        node.children.Add(child);
                }
            }

            return node;
        }

        private static SogBound ParseBound(BoundWrapper wrapper)
        {
            if (wrapper == null)
                return null;

            // The lists are assigned by reference, so the runtime bound shares them with the
            // wrapper.
            return new SogBound
            {
                min = wrapper.min,
                max = wrapper.max
            };
        }

        private static SogLods ParseLods(LodsWrapper wrapper)
        {
            if (wrapper == null)
                return null;

            // Each numbered key maps to the field of the same number, so GetLod(n) returns the
            // entry read from key n, or null if that key was absent.
            return new SogLods
            {
                lod0 = ParseLodEntry(wrapper._0),
                lod1 = ParseLodEntry(wrapper._1),
                lod2 = ParseLodEntry(wrapper._2),
                lod3 = ParseLodEntry(wrapper._3)
            };
        }

        private static SogLodEntry ParseLodEntry(LodEntryWrapper wrapper)
        {
            if (wrapper == null)
                return null;

            return new SogLodEntry
            {
                file = wrapper.file,
                offset = wrapper.offset,
                count = wrapper.count
            };
        }
    }
}
