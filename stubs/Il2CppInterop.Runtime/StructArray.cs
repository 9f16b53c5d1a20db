// Stand-in for Il2CppInterop's Il2CppStructArray<T>: an array of plain values that lives on the
// il2cpp side. As with the real one, converting from a managed T[] copies the values into a new
// array, and converting back to T[] copies them out.
using System.Diagnostics.CodeAnalysis;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        private readonly T[] m_Items;

        public Il2CppStructArray(T[] arr)
        {
            m_Items = (T[])arr.Clone();
        }

        public int Length => m_Items.Length;

        public T this[int index]
        {
            get => m_Items[index];
            set => m_Items[index] = value;
        }

        [return: NotNullIfNotNull("arr")]
        public static implicit operator Il2CppStructArray<T>?(T[]? arr) =>
            arr is null ? null : new Il2CppStructArray<T>(arr);

        [return: NotNullIfNotNull("il2CppArray")]
        public static implicit operator T[]?(Il2CppStructArray<T>? il2CppArray) =>
            il2CppArray is null ? null : (T[])il2CppArray.m_Items.Clone();
    }
}
