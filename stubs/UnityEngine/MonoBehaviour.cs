// Stand-in for UnityEngine's MonoBehaviour: script components with lifecycle
// messages (Awake, Start, Update, LateUpdate, OnDestroy),
// Invoke and coroutines. The Engine class drives them.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        [Structural]
        internal bool awoken;

        [Structural]
        internal bool started;

        public void Invoke(string methodName, float time) => Engine.AddInvoke(this, methodName, time);

        public bool IsInvoking(string methodName) => Engine.IsInvoking(this, methodName);

        public void CancelInvoke(string methodName) => Engine.CancelInvoke(this, methodName);

        // Runs the routine up to its first yield now, then from the frame loop.
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public class YieldInstruction
    {
    }

    // Waits the given seconds of game time.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    // A running coroutine.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal double resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }
}
