using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lets worker threads run actions on the main thread. The queue is static and guarded by its own
/// lock.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static readonly Queue<Action> _executionQueue = new Queue<Action>();
    private static UnityMainThreadDispatcher _instance = null;

    public void Update()
    {
        // On vide la file d'attente à chaque image (hors du verrou : ce qu'une action ajoute attend l'image suivante)
        Action[] actions;
        lock (_executionQueue)
        {
            // Copying under the lock keeps producers blocked only briefly.
            actions = _executionQueue.ToArray();
            _executionQueue.Clear();
        }
        // If an action throws, the rest of this batch is lost, since the queue was already
        // cleared.
        foreach (var action in actions) action.Invoke();
    }

    // Méthode utilisée par les threads pour demander une action à Unity
    public void Enqueue(Action action)
    {
        lock (_executionQueue)
        {
            _executionQueue.Enqueue(action);
        }
    }

    // Initialisation automatique d'une instance invisible au démarrage
    public static UnityMainThreadDispatcher Instance()
    {
        // The first call must come from the main thread, because it creates a GameObject.
        if (_instance == null)
        {
            var go = new GameObject("MainThreadDispatcher");
            _instance = go.AddComponent<UnityMainThreadDispatcher>();
            // Kept across scene loads so queued work is not dropped with the scene.
            DontDestroyOnLoad(go);
        }
        return _instance;
    }
}
