// Stand-in for Il2CppInterop's array of IL2CPP structs: a plain managed array here.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppStructArray<T> where T : unmanaged
{
    private readonly T[] items;

    public Il2CppStructArray(long size) => items = new T[size];

    public int Length => items.Length;

    public T this[int index]
    {
        get => items[index];
        set => items[index] = value;
    }
}
