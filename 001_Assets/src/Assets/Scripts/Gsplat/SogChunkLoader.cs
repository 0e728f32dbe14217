/*
 * Downloads chunk files over HTTP, with a cap on parallel requests, and caches them by file name.
 * PreloadChunk creates or reuses a chunk and queues it for download once; RequestChunk does the
 * same and also takes a reference, which ReleaseChunk gives back. Update must be called regularly.
 * It finishes completed requests, either storing the bytes and raising OnChunkLoaded or logging
 * the error. It then starts queued downloads up to maxConcurrentLoads. Last, it evicts
 * unreferenced chunks that have been idle longer than chunkCacheTime, but only while more than
 * maxCachedChunks are cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Gsplat.Streaming
{
    public class SogChunkLoader : IDisposable
    {
        private readonly SogStreamingConfig _config;
        private readonly Dictionary<string, SogChunk> _chunks = new();
        private readonly Dictionary<SogChunk, DateTime> _lastUsed = new();
        private readonly Queue<SogChunk> _queue = new();
        private readonly List<(SogChunk Chunk, UnityWebRequest Request)> _loading = new();
        private string _baseUrl = "";

        public event Action<SogChunk> OnChunkLoaded;

        public SogChunkLoader(SogStreamingConfig config)
        {
            _config = config ?? SogLodPresets.Desktop;
        }

        public void Initialize(string baseUrl)
        {
            // A trailing slash is added so that file names append cleanly: "a/sog" becomes
            // "a/sog/", an address already ending in "/" is kept, and null or empty becomes "".
            _baseUrl = string.IsNullOrEmpty(baseUrl) || baseUrl.EndsWith("/") ? baseUrl ?? "" : baseUrl + "/";
        }

        public SogChunk RequestChunk(string filename, int fileIndex)
        {
            var chunk = PreloadChunk(filename, fileIndex);
            chunk.ReferenceCount++;
            return chunk;
        }

        public SogChunk PreloadChunk(string filename, int fileIndex)
        {
            if (!_chunks.TryGetValue(filename, out var chunk))
                _chunks[filename] = chunk = new SogChunk { Url = _baseUrl + filename, FileIndex = fileIndex };
            _lastUsed[chunk] = DateTime.UtcNow;
            if (!chunk.IsLoaded && !chunk.IsLoading)
            {
                // IsLoading is set before the request exists, so a second call while the chunk
                // waits in the queue does not queue it twice.
                chunk.IsLoading = true;
                _queue.Enqueue(chunk);
            }
            return chunk;
        }

        public void ReleaseChunk(SogChunk chunk)
        {
            // Extra releases are ignored, so the count never goes below zero; each release also
            // restarts the idle clock used for eviction.
            if (chunk == null || chunk.ReferenceCount <= 0)
                return;
            chunk.ReferenceCount--;
            _lastUsed[chunk] = DateTime.UtcNow;
        }

        public void Update()
        {
            // The loop walks backwards so that RemoveAt does not shift entries still to be
            // visited.
            for (var i = _loading.Count - 1; i >= 0; i--)
            {
                var (chunk, request) = _loading[i];
                if (!request.isDone)
                    continue;
                _loading.RemoveAt(i);
                chunk.IsLoading = false;
                if (request.result == UnityWebRequest.Result.Success)
                {
                    chunk.Data = request.downloadHandler.data;
                    OnChunkLoaded?.Invoke(chunk);
                }
                else
                {
                    Debug.LogError($"[SogChunkLoader] Failed to load {chunk.Url}: {request.error}");
                }
                request.Dispose();
            }

            while (_loading.Count < _config.maxConcurrentLoads && _queue.Count > 0)
            {
                var chunk = _queue.Dequeue();
                var request = UnityWebRequest.Get(chunk.Url);
                request.SendWebRequest();
                _loading.Add((chunk, request));
            }

            var expired = _chunks.Where(c => c.Value.ReferenceCount <= 0 && !c.Value.IsLoading && (DateTime.UtcNow - _lastUsed[c.Value]).TotalSeconds > _config.chunkCacheTime)
                .OrderBy(c => _lastUsed[c.Value]).Take(_chunks.Count - _config.maxCachedChunks).ToList();
            foreach (var c in expired)
            {
                _chunks.Remove(c.Key);
                _lastUsed.Remove(c.Value);
            }
        }

        public void Dispose()
        {
            foreach (var (_, request) in _loading)
                request.Dispose();
            _loading.Clear();
            _queue.Clear();
            _chunks.Clear();
            _lastUsed.Clear();
        }
    }
}
