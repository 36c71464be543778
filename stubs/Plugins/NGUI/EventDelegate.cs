// Stand-in for NGUI's EventDelegate: an entry of a callback list, either a delegate or a MonoBehaviour method found by name.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class EventDelegate
{
    public delegate void Callback();

    public MonoBehaviour target;
    public string methodName;
    Callback mCallback;
    bool mRaw;

    public EventDelegate(Callback call)
    {
        mCallback = call;
        target = call.Target as MonoBehaviour;
        methodName = call.Method.Name;
        mRaw = !(call.Target is MonoBehaviour);
    }

    public EventDelegate(MonoBehaviour target, string methodName)
    {
        this.target = target;
        this.methodName = methodName;
    }

    /// <summary>A delegate on a destroyed MonoBehaviour is no longer valid, as in NGUI.</summary>
    public bool isValid { get { return (mRaw && mCallback != null) || (target != null && !string.IsNullOrEmpty(methodName)); } }

    public bool Execute()
    {
        if (!isValid) return false;
        if (mCallback == null)
        {
            MethodInfo m = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (m == null) { Debug.LogError("Could not find method '" + methodName + "' on " + target.GetType()); return false; }
            mCallback = (Callback)System.Delegate.CreateDelegate(typeof(Callback), target, m);
        }
        mCallback();
        return true;
    }

    /// <summary>
    /// Only the stored delegate is compared, so an entry built from a target and method name
    /// matches no callback before its first Execute, whereas NGUI also compares the target and
    /// method name.
    /// </summary>
    bool Matches(Callback call) { return mCallback != null && mCallback.Equals(call); }

    /// <summary>Runs every entry; entries may add or remove entries of the list while it runs.</summary>
    public static void Execute(List<EventDelegate> list)
    {
        if (list == null) return;
        // An exception thrown by an entry escapes this loop and skips the remaining entries,
        // whereas NGUI logs it and goes on.
        for (int i = 0; i < list.Count; )
        {
            EventDelegate del = list[i];
            if (del != null) del.Execute();
            if (i < list.Count && list[i] != del) continue;
            ++i;
        }
    }

    public static EventDelegate Add(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return null;
        foreach (EventDelegate d in list) if (d != null && d.Matches(callback)) return d;
        EventDelegate ed = new EventDelegate(callback);
        list.Add(ed);
        return ed;
    }

    public static void Add(List<EventDelegate> list, EventDelegate ev) { if (list != null && !list.Contains(ev)) list.Add(ev); }

    public static bool Remove(List<EventDelegate> list, Callback callback)
    {
        if (list == null) return false;
        for (int i = 0; i < list.Count; ++i)
            if (list[i] != null && list[i].Matches(callback)) { list.RemoveAt(i); return true; }
        return false;
    }
}
