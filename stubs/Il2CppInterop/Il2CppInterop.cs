// Stand-in for Il2CppInterop: the object base the Unity stand-ins derive from, and struct arrays over plain
// managed arrays.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        public nint Pointer { get; internal set; }
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;
        public Il2CppStructArray(long length) => Items = new T[length];
        public Il2CppStructArray(T[] items) => Items = items;
        public int Length => Items.Length;
        public T this[int i] { get => Items[i]; set => Items[i] = value; }
        public static implicit operator Il2CppStructArray<T>(T[] items) => new(items);
    }
}
