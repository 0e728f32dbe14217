// Stand-in for Unity's YieldInstruction, Coroutine and the yield instructions (UnityEngine): a coroutine is a stack of enumerators resumed by the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        object wait;
        int waitFrame;
        double until;

        internal void Step()
        {
            while (!done)
            {
                if (stack.Count == 0) { done = true; return; }
                var top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { done = true; Debug.LogException(e, owner); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                var cur = top.Current;
                if (cur is IEnumerator e2) { stack.Push(e2); continue; }
                wait = cur;
                waitFrame = Time.frameCount;
                if (cur is WaitForSeconds w) until = Time.time + w.seconds;
                return;
            }
        }

        internal bool Ready()
        {
            switch (wait)
            {
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                case WaitForSeconds _: return Time.frameCount > waitFrame && Time.time >= until;
                // Any other value resumes on the next frame. In Unity a WaitForEndOfFrame resumes
                // later in the same frame.
                default: return Time.frameCount > waitFrame;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
