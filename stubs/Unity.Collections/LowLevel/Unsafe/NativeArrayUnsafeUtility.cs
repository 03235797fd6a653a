// Stand-in for Unity.Collections.LowLevel.Unsafe: pointers into native containers and arrays over foreign memory.
namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static NativeArray<T> ConvertExistingDataToNativeArray<T>(void* dataPointer, int length, Allocator allocator) where T : struct
        {
            return new NativeArray<T>(dataPointer, length);
        }

        public static void* GetUnsafeReadOnlyPtr<T>(NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.GetPointer();
        }
    }

    public static unsafe class NativeListUnsafeUtility
    {
        public static T* GetUnsafeReadOnlyPtr<T>(this NativeList<T> list) where T : unmanaged
        {
            return (T*)list.GetPointer();
        }
    }

    public static unsafe class UnsafeUtility
    {
        public static T ReadArrayElement<T>(void* source, int index) =>
            System.Runtime.CompilerServices.Unsafe.Read<T>((byte*)source + index * System.Runtime.CompilerServices.Unsafe.SizeOf<T>());
    }
}
