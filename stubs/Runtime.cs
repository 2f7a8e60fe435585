// Stand-in for the C runtime, COM memory and ATL's CString, CComBSTR and CComPtr, and MFC's
// CMapStringToPtr. Every block comes from one arena mapped below 2 GiB, so that a pointer fits
// the int fields the connector keeps it in; each block has an 8-byte header holding its size.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ATL;

internal partial class ConnectorModule
{
    [DllImport("libc")]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    private const int ArenaSize = 256 << 20;
    private static int arenaNext = MapLowArena(), arenaEnd = arenaNext + ArenaSize;
    private static readonly List<int> freeBlocks = new List<int>();

    private static int MapLowArena() {
        // PROT_READ|PROT_WRITE, MAP_PRIVATE|MAP_ANONYMOUS|MAP_FIXED_NOREPLACE at a hint below 2 GiB.
        for (long hint = 0x10000000; hint < 0x70000000; hint += 0x10000000) {
            long mapped = (long)mmap((IntPtr)hint, (UIntPtr)(uint)ArenaSize, 3, 0x100022, -1, IntPtr.Zero);
            if (mapped == hint) {
                return (int)mapped;
            }
        }
        throw new OutOfMemoryException("no address range below 2 GiB is free");
    }

    internal static unsafe void* malloc(uint size) {
        size = (size + 7u) & ~7u;
        int block = freeBlocks.FindIndex(b => *(int*)(b - 8) >= size);
        byte* result;
        if (block >= 0) {
            result = (byte*)freeBlocks[block];
            freeBlocks.RemoveAt(block);
        } else {
            if (arenaEnd - arenaNext < size + 8) {
                return (void*)0;
            }
            *(int*)arenaNext = (int)size;
            result = (byte*)(arenaNext + 8);
            arenaNext += (int)size + 8;
        }
        for (int* word = (int*)result; word < (int*)(result + *(int*)(result - 8)); word++) {
            *word = 0;
        }
        return result;
    }
    internal static unsafe void* calloc(uint count, uint size) => malloc(AtlMultiplyThrow(count, size));
    internal static unsafe void free(void* block) {
        if (block != (void*)0) {
            freeBlocks.Add((int)block);
        }
    }
    internal static unsafe void free(long block) => free((void*)block);
    internal static unsafe void* _recalloc(long block, uint count, uint size) {
        uint bytes = AtlMultiplyThrow(count, size);
        void* result = malloc(bytes);
        if (block != 0 && result != (void*)0) {
            Buffer.MemoryCopy((void*)block, result, bytes, Math.Min(bytes, *(int*)(block - 8)));
            free(block);
        }
        return result;
    }
    internal static unsafe void* @new(uint size) => malloc(size);
    internal static unsafe void delete(void* block) => free(block);
    internal static unsafe void delete(void* block, uint size) => free(block);
    internal static unsafe void delete(void* block, void* place) { }
    internal static unsafe void* CoTaskMemAlloc(uint size) => malloc(size);
    /// <summary>
    /// A size of zero frees the old block and returns a new zero-length block, whereas
    /// CoTaskMemRealloc frees the block and returns null.
    /// </summary>
    internal static unsafe void* CoTaskMemRealloc(void* block, uint size) => _recalloc((long)block, size, 1u);
    internal static unsafe void CoTaskMemFree(int block) => free(block);
    internal static unsafe void AtlThunk_FreeData(uint thunkData) => free(thunkData);
    /// <summary>
    /// Returns success without keeping any lock count, whereas the OLE SafeArrayUnlock decrements
    /// the array's lock count and fails when the array is not locked.
    /// </summary>
    internal static int SafeArrayUnlock(uint array) => 0;
    /// <summary>
    /// Only the block itself is freed, with no check for locks and no release of the elements or
    /// their data, unlike the OLE SafeArrayDestroy.
    /// </summary>
    internal static int SafeArrayDestroy(int array) {
        free(array);
        return 0;
    }

    /// <summary>A BSTR: its byte length in the 4 bytes before the characters.</summary>
    internal static unsafe char* SysAllocString(char* text) {
        if (text == (char*)0) {
            return (char*)0;
        }
        int length = new string(text).Length;
        int* block = (int*)malloc((uint)(length * 2 + 6));
        *block = length * 2;
        Buffer.MemoryCopy(text, block + 1, length * 2, length * 2);
        return (char*)(block + 1);
    }
    internal static unsafe void SysFreeString(int bstr) {
        if (bstr != 0) {
            free(bstr - 4);
        }
    }

    internal static void AtlThrow(int hr) => throw new COMException("AtlThrow", hr);
    internal static void _Throw_bad_array_new_length() => throw new OverflowException("bad array new length");
    internal static void _invalid_parameter_noinfo_noreturn() => throw new ArgumentException("invalid parameter");
    internal static void AfxThrowInvalidArgException() => throw new ArgumentException("invalid argument");

    private static readonly Dictionary<int, object> criticalSections = new Dictionary<int, object>();
    internal static unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* cs) {
        if (!criticalSections.TryGetValue((int)cs, out object gate)) {
            criticalSections[(int)cs] = gate = new object();
        }
        Monitor.Enter(gate);
    }
    internal static unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* cs) => Monitor.Exit(criticalSections[(int)cs]);

    // ATL CString: one pointer to the characters; CStringData (manager, length, alloc length,
    // references) in the 16 bytes before them.
    private static unsafe char* NewCStringData(int allocLength) {
        int* data = (int*)malloc((uint)(16 + allocLength * 2 + 2));
        data[2] = allocLength;
        data[3] = 1;
        return (char*)(data + 4);
    }
    internal static unsafe void SetCString(CStringT* p, string text) {
        char* chars = NewCStringData(text.Length);
        Marshal.Copy(text.ToCharArray(), 0, (IntPtr)chars, text.Length);
        *(int*)((nint)chars - 12) = text.Length;
        if (*(int*)p != 0) {
            Destruct(p);
        }
        *(int*)p = (int)chars;
    }
    internal static unsafe string CStringText(CStringT* p) => new string((char*)*(int*)p, 0, GetLength((CSimpleStringT*)p));
    internal static unsafe char* GetString(CSimpleStringT* p) => (char*)*(int*)p;
    internal static unsafe char* GetString(uint p) => GetString((CSimpleStringT*)p);
    internal static unsafe int AllocSysString(CStringT* p) => (int)SysAllocString((char*)*(int*)p);
    internal static unsafe void Destruct(CStringT* p) {
        int* data = (int*)(*(int*)p - 16);
        if (--data[3] == 0) {
            free(data);
        }
    }
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool IsEmpty(CSimpleStringT* p) => GetLength(p) == 0;
    internal static unsafe int GetLength(CSimpleStringT* p) => *(int*)(*(int*)p - 12);
    internal static unsafe char* GetBuffer(CSimpleStringT* p, int nMinBufferLength) => PrepareWrite(p, nMinBufferLength);
    internal static unsafe void ReleaseBuffer(CSimpleStringT* p, int nNewLength) {
        char* chars = (char*)*(int*)p;
        if (nNewLength == -1) {
            nNewLength = new string(chars).Length;
        }
        *(int*)((nint)chars - 12) = nNewLength;
        chars[nNewLength] = '\0';
    }
    internal static unsafe int ReverseFind(CStringT* p, char ch) => CStringText(p).LastIndexOf(ch);
    internal static unsafe void Truncate(CSimpleStringT* p, int nNewLength) {
        PrepareWrite(p, nNewLength);
        ReleaseBuffer(p, nNewLength);
    }
    internal static unsafe void Empty(CSimpleStringT* p) => SetCString((CStringT*)p, "");
    internal static unsafe void Reallocate(CSimpleStringT* p, int nLength) {
        char* chars = (char*)((byte*)_recalloc(*(int*)p - 16, (uint)(16 + nLength * 2 + 2), 1u) + 16);
        *(int*)((nint)chars - 8) = nLength;
        *(int*)p = (int)chars;
    }
    internal static unsafe void Fork(CSimpleStringT* p, int nLength) {
        int length = GetLength(p);
        char* chars = NewCStringData(Math.Max(length, nLength));
        Buffer.MemoryCopy((char*)*(int*)p, chars, length * 2 + 2, length * 2 + 2);
        *(int*)((nint)chars - 12) = length;
        Destruct((CStringT*)p);
        *(int*)p = (int)chars;
    }

    internal static unsafe void Assign(CComBSTR* p, char* text) {
        SysFreeString(*(int*)p);
        *(int*)p = (int)SysAllocString(text);
    }
    /// <summary>
    /// Stores the pointer without calling AddRef on it or Release on the old one, unlike ATL's
    /// CComPtr assignment, which does both.
    /// </summary>
    internal static unsafe void Assign(CComPtr* p, IDispatch* value) => *(int*)p = (int)value;

    /// <summary>CComEnumImpl's cleanup: the copied array (begin at +8) is freed when owned (+20).</summary>
    internal static unsafe void Destruct(CComEnumImpl* p) {
        if ((*(int*)((nint)p + 20) & 2) != 0) {
            free(*(int*)((nint)p + 8));
        }
    }

    /// <summary>CMapStringToPtr: a GCHandle at +0 to the keys and the 4-byte value slot of each.</summary>
    internal static unsafe Dictionary<string, int> StringToPtrMap(CMapStringToPtr* p) {
        if (*(int*)p == 0) {
            *(int*)p = (int)(IntPtr)GCHandle.Alloc(new Dictionary<string, int>());
        }
        return (Dictionary<string, int>)((GCHandle)(IntPtr)(*(int*)p)).Target;
    }
    internal static unsafe void** GetValueSlot(CMapStringToPtr* p, char* key) {
        Dictionary<string, int> map = StringToPtrMap(p);
        if (!map.TryGetValue(new string(key), out int slot)) {
            map[new string(key)] = slot = (int)malloc(4);
        }
        return (void**)slot;
    }
    internal static unsafe void* LookupStringToPtr(CMapStringToPtr* p, char* key) =>
        StringToPtrMap(p).TryGetValue(new string(key), out int slot) ? (void*)*(int*)slot : (void*)0;
}
