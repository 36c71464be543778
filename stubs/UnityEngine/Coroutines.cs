// Stand-in for Unity's coroutine types (UnityEngine): headless scheduler run by Host.Frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float _seconds;

        public WaitForSeconds(float seconds) { _seconds = seconds; }
    }

    /// <summary>Yielded from a coroutine, it is resumed like a nested coroutine: waits while keepWaiting is true.</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }

        public float progress { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> _running = new List<Coroutine>();

        IEnumerator _routine;
        MonoBehaviour _owner;
        bool _done;
        int _resumeFrame;
        bool _endOfFrame;
        Func<bool> _ready;
        readonly List<Coroutine> _waiters = new List<Coroutine>();

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner._gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { _owner = owner, _routine = routine };
            _running.Add(c);
            c.Step();
            return c;
        }

        internal static void Stop(MonoBehaviour owner)
        {
            foreach (Coroutine c in _running.ToArray())
                if (c._owner == (object)owner) c.Finish(false);
        }

        internal static void Clear() { _running.Clear(); }

        void Finish(bool resumeWaiters)
        {
            if (_done) return;
            _done = true;
            _running.Remove(this);
            if (!resumeWaiters) return;
            foreach (Coroutine w in _waiters.ToArray()) if (!w._done) w.Step();
            _waiters.Clear();
        }

        /// <summary>Runs the routine to its next yield and records what it waits for.</summary>
        void Step()
        {
            while (true)
            {
                _ready = null;
                _endOfFrame = false;
                _resumeFrame = int.MaxValue;
                bool more;
                try
                {
                    more = _routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (_done) return;
                if (!more || _owner._destroyed) { Finish(true); return; }
                object y = _routine.Current;
                if (y is Coroutine inner)
                {
                    if (inner._done) continue;
                    inner._waiters.Add(this);
                }
                else if (y is IEnumerator nested)
                {
                    Coroutine c = Start(_owner, nested);
                    if (c == null || c._done) continue;
                    c._waiters.Add(this);
                }
                else if (y is WaitForEndOfFrame)
                {
                    _endOfFrame = true;
                    _resumeFrame = _inEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
                }
                else if (y is WaitForSeconds w)
                {
                    float until = Time.time + w._seconds;
                    _ready = () => Time.time >= until - 1e-5f;
                    _resumeFrame = Time.frameCount + 1;
                }
                else if (y is AsyncOperation op)
                {
                    _ready = () => op.isDone;
                    _resumeFrame = Time.frameCount;
                }
                else _resumeFrame = Time.frameCount + 1;
                return;
            }
        }

        static bool _inEndOfFrame;

        /// <summary>Resumes the coroutines due in this phase of the frame (after Update, or at the end of the frame).</summary>
        internal static void RunPhase(bool endOfFrame)
        {
            _inEndOfFrame = endOfFrame;
            try
            {
                foreach (Coroutine c in _running.ToArray())
                {
                    if (c._done) continue;
                    if (!Object.IsAlive(c._owner) || !c._owner._gameObject.activeInHierarchy) { c.Finish(false); continue; }
                    if (c._endOfFrame != endOfFrame || c._resumeFrame > Time.frameCount) continue;
                    if (c._ready != null && !c._ready()) continue;
                    c.Step();
                }
            }
            finally
            {
                _inEndOfFrame = false;
            }
        }
    }
}
