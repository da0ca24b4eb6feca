// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent with a real runtime listener list.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> oyentes = new List<Delegate>();
        public void RemoveAllListeners() => oyentes.Clear();
        // Listeners added or removed while invoking take effect from the next Invoke, as in Unity.
        internal Delegate[] Copia() => oyentes.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => oyentes.Add(call);
        public void RemoveListener(UnityAction call) => oyentes.Remove(call);
        public void Invoke() { foreach (UnityAction a in Copia()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => oyentes.Add(call);
        public void RemoveListener(UnityAction<T0> call) => oyentes.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Copia()) a(arg0); }
    }
}
