// Stand-in for Il2CppInterop and Il2CppSystem (not the real libraries): Il2CppType.Of, Il2CppSystem.Type, Il2CppArrayBase<T> and Il2CppSystem List<T>.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem
{
    public class Type
    {
        public readonly global::System.Type SystemType;
        public Type(global::System.Type type) { SystemType = type; }
        public static implicit operator global::System.Type(Type type) { return type?.SystemType; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Here it is a plain .NET List&lt;T&gt;, while the real Il2CppSystem List&lt;T&gt; wraps an
    /// IL2CPP object and is no System List&lt;T&gt;.
    /// </summary>
    public class List<T> : global::System.Collections.Generic.List<T> { }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() { return new Il2CppSystem.Type(typeof(T)); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] items;
        public Il2CppArrayBase(T[] items) { this.items = items ?? new T[0]; }
        public int Length => items.Length;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() { return ((IEnumerable<T>)items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return items.GetEnumerator(); }
        public static implicit operator Il2CppArrayBase<T>(T[] array) { return array == null ? null : new Il2CppArrayBase<T>(array); }
    }
}
