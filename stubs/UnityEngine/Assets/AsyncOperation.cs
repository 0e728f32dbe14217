// Stand-in for UnityEngine.AsyncOperation (UnityEngine): an operation a coroutine can yield on; the coroutine runner waits until isDone.
namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone => true;
    }
}
