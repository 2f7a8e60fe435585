/*
 * Bridges a native COM connector, written as static functions over raw pointers with fixed field
 * offsets, to registry storage, dialog pages, an HTML control site and a managed Evernote note
 * store. Native objects keep managed objects alive through GCHandles stored in their first four
 * bytes. Construct allocates an empty handle, Assign fills it, Target and Value read it, and
 * Destruct frees it, so Construct must run first and Destruct must run once at the end. The
 * connector's COM methods read a name string, a menu item list and a document map at fixed
 * offsets, and return allocated BSTRs that the caller owns. Several small containers keep a
 * pointer at offset zero with inline storage right after it, and free heap memory only when the
 * pointer has left that inline storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using ATL;
using std;
using Evernote.EDAM.NoteStore;
using Evernote.EDAM.Type;
using EvernoteSharp;

internal partial class ConnectorModule
{
  /// <summary>
  /// Releases the registry key handle held in the first four bytes and zeroes it, so a second Close
  /// does nothing; the field at offset 4 is cleared in every case.
  /// </summary>
  internal static unsafe void Close(CRegKey* p)
  {
    uint hKey;
    hKey = (uint)*(int *)p;
    if (hKey != 0)
    {
      RegCloseKey(hKey);
      *(int *)p = 0;
    }
    *(int *)((nint)p + 4) = 0;
  }

  internal static unsafe int SetStringValue(
    CRegKey* p,
    char* pszValueName,
    char* pszValue,
    uint dwType)
  {
    // A null value returns the fixed code 13 without touching the registry.
    if (pszValue == null)
      return 13;
    // Scans to the terminating zero character; end stops on it, so end minus pszValue is the
    // string length in bytes.
    char* end = pszValue;
    if (*(short *) pszValue != 0)
    {
      do
      {
        end++;
      }
      while (*(short *) end != 0);
    }
    // The byte count is the length rounded to whole characters plus two for the terminator; for
    // example, "abc" gives 6 + 2 = 8 bytes.
    return RegSetValueExW(*(int *) p, pszValueName, 0U, dwType, (byte *) pszValue, (uint) (((int) ((nint) end - (nint) pszValue) >> 1 << 1) + 2));
  }

  /// <summary>
  /// Writes a block of zero-terminated strings that ends with an empty string, passing the fixed
  /// type 7 and the byte size of the whole block.
  /// </summary>
  internal static unsafe int SetMultiStringValue(CRegKey* p, char* pszValueName, char* pszValue)
  {
    if (pszValue == null)
      return 13;
    uint totalBytes = 0;
    char* current = pszValue;
    char* end;
    uint length;
    // Each pass measures one string including its terminator, and the loop stops after the empty
    // string, whose length is 1. For "a\0bc\0\0" the lengths are 2, 3 and 1, giving 4 + 6 + 2 = 12
    // bytes.
    do
    {
      end = current;
      if (*(short *) current != 0)
      {
        do
        {
          end++;
        }
        while (*(short *) end != 0);
      }
      length = (uint) (((int) ((nint) end - (nint) current) >> 1) + 1);
      // Moves past the terminator to the start of the next string.
      current += length;
      totalBytes = length * 2U + totalBytes;
    }
    while (length != 1U);
    return RegSetValueExW(*(int *) p, pszValueName, 0U, 7U, (byte *) pszValue, totalBytes);
  }

  /// <summary>
  /// Initializes a parse buffer: offset 0 holds the used count, offset 4 the capacity in characters
  /// and offset 8 the buffer pointer. A request below 100 is replaced by 1000, so 50 gives 1000
  /// while 250 stays 250.
  /// </summary>
  internal static unsafe CRegParser.CParseBuffer* Construct(CRegParser.CParseBuffer* p, int nInitial)
  {
    int size;
    if (nInitial >= 100)
      size = nInitial;
    else
      size = 1000;
    nInitial = size;
    *(int *) p = 0;
    *(int *) ((nint) p + 4) = nInitial;
    // Allocates zeroed memory for capacity two-byte characters; if this fails, the pointer field
    // is zero and no terminator is written.
    void* pv = AtlCoTaskMemCAlloc((uint) nInitial, 2U);
    *(int *) ((nint) p + 8) = (int) pv;
    if (pv != null)
      *(short *) pv = 0;
    return p;
  }

  /// <summary>
  /// Frees the character buffer allocated by Construct without resetting the other fields.
  /// </summary>
  internal static unsafe void Destruct(CRegParser.CParseBuffer* p)
  {
    CoTaskMemFree(*(int *) ((nint) p + 8));
  }

  /// <summary>
  /// The registration object is not reference counted: QueryInterface always fails with a fixed
  /// code, AddRef returns 1 and Release returns 0, and no count is kept.
  /// </summary>
  internal static unsafe int QueryInterface(CRegObject* p, _GUID* riid, void** ppvObject) => -2147467263;

  internal static unsafe uint AddRef(CRegObject* p) => 1;

  internal static unsafe uint Release(CRegObject* p) => 0;

  /// <summary>
  /// Clears the replacement list stored at offset 4.
  /// </summary>
  internal static unsafe int ClearReplacements(CRegObject* p) => ClearReplacements((CExpansionVector *) ((nint) p + 4));

  /// <summary>
  /// Converts one hexadecimal digit character to its value by subtracting '0' (48) and switching on
  /// the difference.
  /// </summary>
  internal static byte ChToByte([MarshalAs(UnmanagedType.U2)] char ch)
  {
    int value = ch - 48;
    switch (value)
    {
      case 0:
      case 1:
      case 2:
      case 3:
      case 4:
      case 5:
      case 6:
      case 7:
      case 8:
      case 9:
        return (byte) value;
      case 10:
        break;
      case 11:
        break;
      case 12:
        break;
      case 13:
        break;
      case 14:
        break;
      case 15:
        break;
      case 16:
        break;
      case 17:
      case 18:
      case 19:
      case 20:
      case 21:
      case 22:
        // Differences 17 to 22 are 'A' to 'F', and subtracting 55 maps them to 10 to 15; for
        // example, 'B' (66) gives 11.
        return (byte) (ch - 55);
      case 23:
        break;
      case 24:
        break;
      case 25:
        break;
      case 26:
        break;
      case 27:
        break;
      case 28:
        break;
      case 29:
        break;
      case 30:
        break;
      case 31:
        break;
      case 32:
        break;
      case 33:
        break;
      case 34:
        break;
      case 35:
        break;
      case 36:
        break;
      case 37:
        break;
      case 38:
        break;
      case 39:
        break;
      case 40:
        break;
      case 41:
        break;
      case 42:
        break;
      case 43:
        break;
      case 44:
        break;
      case 45:
        break;
      case 46:
        break;
      case 47:
        break;
      case 48:
        break;
      case 49:
      case 50:
      case 51:
      case 52:
      case 53:
      case 54:
        // Differences 49 to 54 are 'a' to 'f', and subtracting 87 maps them to 10 to 15.
        return (byte) (ch - 87);
    }
    // Any other character, including every case that breaks out of the switch, yields 0, the same
    // result as '0'.
    return 0;
  }

  /// <summary>
  /// No component categories are registered.
  /// </summary>
  internal static unsafe _ATL_CATMAP_ENTRY* GetCategoryMap() => (_ATL_CATMAP_ENTRY*) null;

  /// <summary>
  /// Returns the value at offset 32 only when the string at offset 16 is non-empty; otherwise it
  /// returns 0.
  /// </summary>
  internal static unsafe uint bko(EvernoteEnumerator* p)
  {
    return !IsEmpty((CSimpleStringT *) ((nint) p + 16)) ? (uint) *(int *) ((nint) p + 32) : 0U;
  }

  /// <summary>
  /// Registers or unregisters from registry script resource 21, depending on bRegister, with no
  /// replacement map.
  /// </summary>
  internal static unsafe int UpdateRegistry(int bRegister) => UpdateRegistryFromResource(AtlModule, 21U, bRegister, 0);

  /// <summary>
  /// Frees the window procedure thunk's data when present; a zero value means nothing was
  /// allocated.
  /// </summary>
  internal static unsafe void Destruct(jo* p)
  {
    CWndProcThunk* thunk = (CWndProcThunk*) ((nint) p + 8);
    uint thunkData = (uint) *(int *) ((nint) thunk + 12);
    if (thunkData == 0U)
      return;
    AtlThunk_FreeData(thunkData);
  }

  /// <summary>
  /// GeneralReg and LangOffsetStruct start with a string, so destroying them destroys that string.
  /// </summary>
  internal static unsafe void Destruct(GeneralReg* p) => Destruct((CStringT *) p);

  internal static unsafe void Destruct(LangOffsetStruct* p) => Destruct((CStringT *) p);

  /// <summary>
  /// Destroying a menu item list frees its underlying vector.
  /// </summary>
  internal static unsafe void Destruct(MenuItemList* p) => Tidy((MenuItemVector *) p);

  /// <summary>
  /// Clears the byte flag at offset 16 and reports success.
  /// </summary>
  internal static unsafe int blk(CConnector* p)
  {
    *((sbyte *) p + 16) = 0;
    return 0;
  }

  /// <summary>
  /// Returns a new BSTR copy of the connector name at offset 8, which the caller must free.
  /// </summary>
  internal static unsafe int GetName(CConnector* p, char** ConnectorName)
  {
    *(int *) ConnectorName = AllocSysString((CStringT *) ((nint) p + 8));
    return 0;
  }

  /// <summary>
  /// Reports the number of menu items and reuses the connector name at offset 8 as the menu title,
  /// again as a caller-owned BSTR.
  /// </summary>
  internal static unsafe int GetMenu(CConnector* p, int* num, char** title)
  {
    *num = GetCount((MenuItemList *) ((nint) p + 20));
    *(int *) title = AllocSysString((CStringT *) ((nint) p + 8));
    return 0;
  }

  internal static unsafe int GetMenuItem(
    CConnector* p,
    int num,
    int* menuItemId,
    char** text,
    char** tooltip,
    short* isPartOfToolbar,
    DMSConnector.CallbackType* cbType,
    uint* hIconBig,
    uint* hIconSmall,
    short* enabledWithoutDoc)
  {
    // A false result from the list lookup becomes a generic failure HRESULT.
    if (!GetMenuItem((MenuItemList *) ((nint) p + 20), num, menuItemId, text, tooltip, isPartOfToolbar, cbType, hIconBig, hIconSmall, enabledWithoutDoc))
      return -2147467259;
    return 0;
  }

  /// <summary>
  /// Finds the page dialog object stored on the window with GetWindowLongW; a window without one
  /// passes validation.
  /// </summary>
  internal static unsafe int ValidatePage(CConnector* p, uint hWnd)
  {
    CPropPageDlg* wndData = (CPropPageDlg*) GetWindowLongW(hWnd, -21);
    if (wndData != null && !Validate(wndData))
      return -2147467259;
    return 0;
  }

  /// <summary>
  /// Uses the same lookup as ValidatePage, and an Apply that returns false becomes a failure
  /// HRESULT.
  /// </summary>
  internal static unsafe int ApplyPage(CConnector* p, uint hWnd)
  {
    CPropPageDlg* wndData = (CPropPageDlg*) GetWindowLongW(hWnd, -21);
    if (wndData != null && !Apply(wndData))
      return -2147467259;
    return 0;
  }

  /// <summary>
  /// Cancelling always reports success, and a window without page data is ignored.
  /// </summary>
  internal static unsafe int CancelPage(CConnector* p, uint hWnd)
  {
    CPropPageDlg* wndData = (CPropPageDlg*) GetWindowLongW(hWnd, -21);
    if (wndData != null)
      Cancel(wndData);
    return 0;
  }

  /// <summary>
  /// Document lookups search the map at offset 96 and return a fixed failure code when docId is
  /// unknown; the title is the string at offset 12 of the document.
  /// </summary>
  internal static unsafe int GetDocumentTitle(CConnector* p, char* docId, char** title)
  {
    Document* document = FindDocument((DocumentMap *) ((nint) p + 96), docId);
    if (document == null)
      return -2147024809;
    *(int *) title = AllocSysString((CStringT *) ((nint) document + 12));
    return 0;
  }

  /// <summary>
  /// The local file path is the string at offset 4 of the document.
  /// </summary>
  internal static unsafe int GetLocalFile(CConnector* p, char* docId, char** localFile)
  {
    Document* document = FindDocument((DocumentMap *) ((nint) p + 96), docId);
    if (document == null)
      return -2147024809;
    *(int *) localFile = AllocSysString((CStringT *) ((nint) document + 4));
    return 0;
  }

  /// <summary>
  /// The open mode is the first field of the document, copied as an int.
  /// </summary>
  internal static unsafe int GetOpenMode(CConnector* p, char* docId, DMSConnector.OpenMode* mode)
  {
    Document* document = FindDocument((DocumentMap *) ((nint) p + 96), docId);
    if (document == null)
      return -2147024809;
    *(int *) mode = *(int *) document;
    return 0;
  }

  /// <summary>
  /// Closing only sets the byte flag at offset 28, the same flag MarkClosed sets; the document
  /// stays in the map and no file is deleted.
  /// </summary>
  internal static unsafe int CloseDocument(CConnector* p, char* docId)
  {
    Document* document = FindDocument((DocumentMap *) ((nint) p + 96), docId);
    if (document == null)
      return -2147024809;
    *((sbyte *) document + 28) = 1;
    return 0;
  }

  /// <summary>
  /// Looking up a document from a local path always returns a fixed failure code.
  /// </summary>
  internal static unsafe int GetDocumentId(CConnector* p, char* localFile, char** docId) => -2147467263;

  /// <summary>
  /// Class factory entry point: with no outer object it creates a connector for riid. A non-null
  /// outer object is refused, and ppv is zeroed first when it can be written.
  /// </summary>
  internal static unsafe int CreateInstance(void* pv, _GUID* riid, void** ppv)
  {
    int hr;
    if (pv == null)
      hr = CreateConnector(0, riid, ppv);
    else if (ppv == null)
    {
      // An outer object was given, but there is nowhere to write the result.
      hr = -2147467261;
    }
    else
    {
      *(int *) ppv = 0;
      hr = -2147221232;
    }
    return hr;
  }

  internal static unsafe char* GetObjectDescription() => (char*) null;

  /// <summary>
  /// Reads the managed object from the GCHandle stored in the first four bytes; it is null until
  /// Assign stores an object, and Value does the same read.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe NoteStoreWrapper Target(gcroot<NoteStoreWrapper>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (NoteStoreWrapper) gcHandle.Target;
  }

  /// <summary>
  /// Frees the handle and zeroes the field; calling it again would convert a zero pointer to a
  /// GCHandle, which throws.
  /// </summary>
  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void Destruct(gcroot<NoteStoreWrapper>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Free();
    *(int *) p = 0;
  }

  /// <summary>
  /// Allocates a normal GCHandle with a null target and stores it, cut to 32 bits, in the first
  /// four bytes.
  /// </summary>
  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe gcroot<NoteStoreWrapper>* Construct(gcroot<NoteStoreWrapper>* p)
  {
    IntPtr ptr = (IntPtr) GCHandle.Alloc(null);
    *(int *) p = (int) ptr.ToPointer();
    return p;
  }

  internal static unsafe void Destruct(CComSafeArray* p) => Destroy(p);

  /// <summary>
  /// Small-buffer container: offset 0 points either at the inline storage starting at offset 4 or
  /// at a heap block from AllocateHeap, and only the heap block is freed.
  /// </summary>
  internal static unsafe void Destruct(dr* p)
  {
    void* buffer = (void*) *(int *) p;
    void* inlineBuffer = (void*) ((nint) p + 4);
    if (buffer == inlineBuffer)
      return;
    FreeHeap(p);
  }

  /// <summary>
  /// Uses the same layout and freeing rule as dr.
  /// </summary>
  internal static unsafe void Destruct(ds* p)
  {
    void* buffer = (void*) *(int *) p;
    void* inlineBuffer = (void*) ((nint) p + 4);
    if (buffer == inlineBuffer)
      return;
    FreeHeap(p);
  }

  internal static unsafe void Destruct(dt* p)
  {
    void* buffer = (void*) *(int *) p;
    void* inlineBuffer = (void*) ((nint) p + 4);
    if (buffer == inlineBuffer)
      return;
    FreeHeap(p);
  }

  /// <summary>
  /// Frees the BSTR and zeroes the pointer, so a later destruct frees nothing.
  /// </summary>
  internal static unsafe void Destruct(CComBSTR* p)
  {
    SysFreeString(*(int *) p);
    *(int *) p = 0;
  }

  /// <summary>
  /// Frees the key array at offset 0 and the value array at offset 4, zeroing each pointer, then
  /// sets the count at offset 8 to zero. The strings those arrays point to are not freed here.
  /// </summary>
  internal static unsafe void RemoveAll(CSimpleMap* p)
  {
    uint pointer;
    uint keys = (uint) *(int *) p;
    if (keys != 0U)
    {
      free(keys);
      *(int *) p = 0;
    }
    pointer = (uint) *(int *) ((nint) p + 4);
    if (pointer != 0U)
    {
      free(pointer);
      *(int *) ((nint) p + 4) = 0;
    }
    *(int *) ((nint) p + 8) = 0;
  }

  /// <summary>
  /// Appends one key/value pair by growing both arrays to count + 1 pointers with _recalloc and
  /// storing the two pointers at index count. With count 2, each array grows to 3 entries and the
  /// new pointers go at byte offset 8. The count is raised only after both stores, so a failed grow
  /// returns 0 with the count unchanged, though a key array that did grow is kept.
  /// </summary>
  internal static unsafe int Add(CSimpleMap* p, char** key, char** val)
  {
    CSimpleMap* countPtr = (CSimpleMap*) ((nint) p + 8);
    char** keys = (char**) _recalloc(*(int *) p, (uint) (*(int *) countPtr + 1), 4U);
    if (keys == null)
      return 0;
    *(int *) p = (int) keys;
    CSimpleMap* valuesPtr = (CSimpleMap*) ((nint) p + 4);
    char** values = (char**) _recalloc(*(int *) valuesPtr, (uint) (*(int *) countPtr + 1), 4U);
    if (values == null)
      return 0;
    *(int *) valuesPtr = (int) values;
    int index = *(int *) countPtr;
    int offset = index * 4;
    // Slots are addressed from the reallocated base, not from any earlier pointer.
    CSimpleMap.Wrapper* keySlot = (CSimpleMap.Wrapper*) (offset + *(int *) p);
    bool keyStored = false;
    try
    {
      // The slots receive copies of the string pointers; the map does not copy the text.
      if (keySlot == null)
      {
        keyStored = true;
      }
      else
      {
        *(int *) keySlot = *(int *) key;
        keyStored = true;
      }
    }
    finally
    {
      if (!keyStored)
        PlacementDelete((void*) keySlot, (char**) (index * 4 + *(int *) p));
    }
    CSimpleMap.Wrapper* valueSlot = (CSimpleMap.Wrapper*) (*(int *) valuesPtr + offset);
    bool valueStored = false;
    try
    {
      if (valueSlot == null)
      {
        valueStored = true;
      }
      else
      {
        *(int *) valueSlot = *(int *) val;
        valueStored = true;
      }
    }
    finally
    {
      if (!valueStored)
        PlacementDelete((void*) valueSlot, (char**) (*(int *) ((nint) p + 4) + index * 4));
    }
    *(int *) countPtr = *(int *) countPtr + 1;
    return 1;
  }

  internal static unsafe void Destruct(CSimpleMap* p) => RemoveAll(p);

  internal static unsafe void Destruct(ju* p) => Deallocate((void*) *(int *) p, 1U, 52U);

  /// <summary>
  /// Unlocks and then destroys the safe array, zeroing the pointer only when both steps succeed.
  /// The first failing HRESULT is returned with the pointer kept, and a null array returns 0.
  /// </summary>
  internal static unsafe int Destroy(CComSafeArray* p)
  {
    int hr = 0;
    uint safeArray = (uint) *(int *) p;
    if (safeArray != 0U)
    {
      hr = SafeArrayUnlock(safeArray);
      if (hr >= 0)
      {
        hr = SafeArrayDestroy(*(int *) p);
        if (hr >= 0)
          *(int *) p = 0;
      }
    }
    return hr;
  }

  internal static unsafe void FreeHeap(dr* p) => free(*(int *) p);

  internal static unsafe void FreeHeap(ds* p) => free(*(int *) p);

  internal static unsafe void FreeHeap(dt* p) => free(*(int *) p);

  /// <summary>
  /// Increments the count at offset 4 and returns the new value.
  /// </summary>
  internal static unsafe uint AddRef(jw* p)
  {
    *(int *) ((nint) p + 4) = *(int *) ((nint) p + 4) + 1;
    return (uint) *(int *) ((nint) p + 4);
  }

  /// <summary>
  /// Copies the first field of p into retstr and returns retstr.
  /// </summary>
  internal static unsafe jy* boa(jr* p, jy* retstr)
  {
    *(int *) retstr = *(int *) p;
    return retstr;
  }

  /// <summary>
  /// Allocates nBytes with malloc into the pointer field and throws through AtlThrow when malloc
  /// returns null, so the field is set only on success.
  /// </summary>
  internal static unsafe void AllocateHeap(dr* p, uint nBytes)
  {
    byte* pointer = (byte*) malloc(nBytes);
    if (pointer == null)
      AtlThrow(-2147024882);
    *(int *) p = (int) pointer;
  }

  internal static unsafe void AllocateHeap(ds* p, uint nBytes)
  {
    char* pointer = (char*) malloc(nBytes);
    if (pointer == null)
      AtlThrow(-2147024882);
    *(int *) p = (int) pointer;
  }

  internal static unsafe void AllocateHeap(dt* p, uint nBytes)
  {
    char* pointer = (char*) malloc(nBytes);
    if (pointer == null)
      AtlThrow(-2147024882);
    *(int *) p = (int) pointer;
  }

  /// <summary>
  /// Multiplies in 64 bits and throws through AtlThrow when the product exceeds uint.MaxValue. For
  /// example, 65536 * 65536 = 4294967296 throws, while 65535 * 65537 = 4294967295 fits.
  /// </summary>
  internal static uint AtlMultiplyThrow(uint tLeft, uint tRight)
  {
    ulong product = (ulong) tLeft * (ulong) tRight;
    uint result = 0;
    if (product <= (ulong) uint.MaxValue)
    {
      result = (uint) product;
    }
    else
    {
      AtlThrow(-2147024362);
    }
    return result;
  }

  /// <summary>
  /// Does nothing; Add calls it as the cleanup step when a slot store does not complete.
  /// </summary>
  internal static unsafe void PlacementDelete(void* pointer, char** value)
  {
  }

  internal static unsafe void Destruct(CWebBrowser2* p) => Destruct((CWnd *) p);

  /// <summary>
  /// Web browser windows report the generic window class.
  /// </summary>
  internal static unsafe CRuntimeClass* GetWebBrowser2Class() => GetCWndClass();

  /// <summary>
  /// Sets the closed flag at offset 28.
  /// </summary>
  internal static unsafe void MarkClosed(Document* p) => *((sbyte *) p + 28) = 1;

  /// <summary>
  /// Deletes the file whose path is at offset 16, then cuts the path at its last backslash and
  /// removes that directory, which succeeds only if the directory is empty. The path is emptied in
  /// every case, so a second call does nothing.
  /// </summary>
  internal static unsafe void DeleteLocalCopy(Document* p)
  {
    CSimpleStringT* path = (CSimpleStringT*) ((nint) p + 16);
    if (!IsEmpty(path))
    {
      DeleteFileW(GetString(path));
      int slash = ReverseFind((CStringT*) path, '\\');
      // A backslash at index 0, or none at all, leaves no directory to remove; "C:\tmp\x\a.doc"
      // becomes "C:\tmp\x".
      if (slash > 0)
      {
        Truncate(path, slash);
        RemoveDirectoryW(GetString(path));
      }
    }
    Empty(path);
  }

  /// <summary>
  /// Compares the 16 bytes one by one and returns 1 only after the sixteenth matches; the first
  /// differing byte returns 0.
  /// </summary>
  internal static unsafe int IsEqualGUID(_GUID* rguid1, _GUID* rguid2)
  {
    uint remaining = 16;
    byte* left = (byte*) rguid1;
    byte* right = (byte*) rguid2;
    while (*left == *right)
    {
      if (remaining == 1U)
        return 1;
      --remaining;
      ++left;
      ++right;
    }
    return 0;
  }

  /// <summary>
  /// Returns a pointer to the last '.' that follows the last backslash, or to the terminating zero
  /// when there is none, so a non-null input never gives null. For "x.tar.gz" it points at ".gz";
  /// for "a.b\c" the backslash resets the match and it points at the end.
  /// </summary>
  internal static unsafe char* FindExtension(char* psz)
  {
    if (psz == null)
      return null;
    char* extension = (char*) null;
    ushort ch = *(ushort *) psz;
    while (ch != 0)
    {
      switch (ch)
      {
        case 46:
          extension = psz;
          break;
        case 92:
          extension = (char*) null;
          break;
      }
      // CharNextW steps over whole characters, including surrogate pairs.
      psz = CharNextW(psz);
      ch = *(ushort *) psz;
    }
    return extension != null ? extension : psz;
  }

  /// <summary>
  /// Returns the character index just after the last '/', ':' or '\', which is where the file name
  /// starts; for "C:\dir\f.txt" that is 7. A path with no separator returns 0.
  /// </summary>
  internal static unsafe uint GetFileNameOffset(char* lpszPathName)
  {
    if (lpszPathName == null)
      return 0;
    char* pszPrev = lpszPathName;
    char* pszNext = lpszPathName;
    ushort first = *(ushort *) lpszPathName;
    if (first != 0)
    {
      do
      {
        char* next = CharNextW(pszNext);
        ushort ch = *(ushort *) pszNext;
        switch (ch)
        {
          case 47:
          case 58:
          case 92:
            pszPrev = next;
            break;
        }
        pszNext = next;
      }
      while ((int) *(ushort *) pszNext != 0);
    }
    // The pointer difference is in bytes, and shifting right by one turns it into characters.
    return (uint) ((nint) pszPrev - (nint) lpszPathName >> 1);
  }

  /// <summary>
  /// Stores the pointer in the value slot that GetValueSlot returns for key.
  /// </summary>
  internal static unsafe void SetAt(CMapStringToPtr* p, char* key, void* newValue)
  {
    *(int *) GetValueSlot(p, key) = (int) newValue;
  }

  /// <summary>
  /// Looks up ext in the managed dictionary held by the GCHandle at p and falls back to the generic
  /// binary type when the key is absent.
  /// </summary>
  internal static unsafe string GetMimeType(MimeTypes* p, string ext)
  {
    return !Target((gcroot<Dictionary<string, string>> *) p).TryGetValue(ext, out string mimeType) ? "application/octet-stream" : mimeType;
  }

  /// <summary>
  /// Creates the shared MimeTypes object on first use and returns the same pointer afterwards. If
  /// allocation returns null, the stored instance stays null and the next call tries again; the
  /// finally block frees the raw memory only if Construct throws.
  /// </summary>
  internal static unsafe MimeTypes* GetMimeTypes()
  {
    if (MimeTypesInstance == null)
    {
      MimeTypes* p = (MimeTypes*) @new(4U);
      bool flag = false;
      MimeTypes* mimeTypesPtr;
      try
      {
        if (p != null)
        {
          mimeTypesPtr = Construct(p);
          flag = true;
        }
        else
        {
          mimeTypesPtr = (MimeTypes*) null;
          flag = true;
        }
      }
      finally
      {
        if (!flag)
          delete((void*) p, 4U);
      }
      MimeTypesInstance = mimeTypesPtr;
    }
    return MimeTypesInstance;
  }

  /// <summary>
  /// Adds the offset saved by Initialize to a base resource id; for example, offset 1000 and base 5
  /// give 1005.
  /// </summary>
  internal static unsafe uint GetResourceId(CEvernoteWrapper* p, uint baseResID) => ResourceIdOffset + baseResID;

  /// <summary>
  /// Stores a new StoreFactory in the handle at offset 4, which must already have been constructed,
  /// and saves the resource id offset in a static shared by all instances.
  /// </summary>
  internal static unsafe int Initialize(CEvernoteWrapper* p, uint offset)
  {
    Assign((gcroot<StoreFactory> *) ((nint) p + 4), new StoreFactory(new Uri("https://www.evernote.com/"), "YOUR_CONSUMER_KEY", "YOUR_CONSUMER_SECRET"));
    ResourceIdOffset = offset;
    return 0;
  }

  /// <summary>
  /// Sets the owner window on the note store wrapper at offset 8 for its message boxes.
  /// </summary>
  internal static unsafe void SetOwnerWindow(CEvernoteWrapper* p, HWND__* hWnd)
  {
    IntPtr owner = new IntPtr((void*) hWnd);
    Target((gcroot<NoteStoreWrapper> *) ((nint) p + 8)).MsgBoxOwner = owner;
  }

  /// <summary>
  /// Collects every note of the notebook by paging. A first query with offset 0 and limit 0 only
  /// reads TotalNotes; later queries ask for all remaining notes from the current offset in
  /// ascending order and advance by however many come back.
  /// </summary>
  internal static unsafe List<Note> GetAllNotes(CEvernoteWrapper* p, Notebook notebook)
  {
    List<Note> allNotes = new List<Note>();
    NoteFilter noteFilter = new NoteFilter();
    noteFilter.NotebookGuid = notebook.Guid;
    NoteList firstPage = Target((gcroot<NoteStoreWrapper> *) ((nint) p + 8)).FindNotes(noteFilter, 0, 0);
    if (firstPage != null)
    {
      int remaining = firstPage.TotalNotes;
      if (remaining > 0)
      {
        int offset = 0;
        noteFilter.Ascending = true;
        do
        {
          NoteList page = Target((gcroot<NoteStoreWrapper> *) ((nint) p + 8)).FindNotes(noteFilter, offset, remaining);
          // A null or empty page ends the loop, so a short result cannot spin forever; for
          // example, a total of 120 with pages of 50, 50 and 20 uses offsets 0, 50 and 100.
          if (page == null)
            break;
          List<Note> notes = page.Notes;
          int count = notes.Count;
          if (count <= 0)
            break;
          allNotes.AddRange(notes);
          remaining -= count;
          offset += count;
        }
        while (remaining > 0);
      }
    }
    return allNotes;
  }

  /// <summary>
  /// Converts the native string handle cachedNote to a managed GUID string and fetches that note,
  /// including content only when bWithContent is true.
  /// </summary>
  internal static unsafe Note GetNote(CEvernoteWrapper* p, uint cachedNote, [MarshalAs(UnmanagedType.U1)] bool bWithContent)
  {
    string guid = new string(GetString(cachedNote));
    return Target((gcroot<NoteStoreWrapper> *) ((nint) p + 8)).GetNote(guid, bWithContent);
  }

  /// <summary>
  /// Uses the attachment's file name and falls back to its GUID when the name is null or empty.
  /// </summary>
  internal static unsafe string GetResourceName(CEvernoteWrapper* p, Resource res)
  {
    return string.IsNullOrEmpty(res.Attributes.FileName) ? res.Guid : res.Attributes.FileName;
  }

  /// <summary>
  /// Returns the first resource whose name, as GetResourceName gives it, matches resName ignoring
  /// case, or null if none match or the note has no resources.
  /// </summary>
  internal static unsafe Resource FindResourceByName(CEvernoteWrapper* p, Note note, string resName)
  {
    if (note.Resources != null)
    {
      foreach (Resource resource in note.Resources)
      {
        if (string.Compare(resName, GetResourceName(p, resource), true) == 0)
          return resource;
      }
    }
    return null;
  }

  /// <summary>
  /// The StoreFactory handle accessors follow the same Construct, Assign, Target or Value, Destruct
  /// order as the other GCHandle wrappers.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe StoreFactory Target(gcroot<StoreFactory>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (StoreFactory) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe StoreFactory Value(gcroot<StoreFactory>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (StoreFactory) gcHandle.Target;
  }

  /// <summary>
  /// Replaces the target of the existing handle instead of allocating a new one, so Construct must
  /// have run first.
  /// </summary>
  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe gcroot<StoreFactory>* Assign(gcroot<StoreFactory>* p, StoreFactory value)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Target = value;
    return p;
  }

  [SecurityCritical]
  [DebuggerStepThrough]
  internal static unsafe void Destruct(gcroot<StoreFactory>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Free();
    *(int *) p = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe gcroot<StoreFactory>* Construct(gcroot<StoreFactory>* p)
  {
    IntPtr ptr = (IntPtr) GCHandle.Alloc(null);
    *(int *) p = (int) ptr.ToPointer();
    return p;
  }

  [SecuritySafeCritical]
  internal static unsafe Dictionary<string, string> Target(gcroot<Dictionary<string, string>>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (Dictionary<string, string>) gcHandle.Target;
  }

  [SecuritySafeCritical]
  internal static unsafe Dictionary<string, string> Value(gcroot<Dictionary<string, string>>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (Dictionary<string, string>) gcHandle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe gcroot<Dictionary<string, string>>* Assign(gcroot<Dictionary<string, string>>* p, Dictionary<string, string> value)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Target = value;
    return p;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void Destruct(gcroot<Dictionary<string, string>>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Free();
    *(int *) p = 0;
  }

  [DebuggerStepThrough]
  [SecuritySafeCritical]
  internal static unsafe gcroot<Dictionary<string, string>>* Construct(gcroot<Dictionary<string, string>>* p)
  {
    IntPtr ptr = (IntPtr) GCHandle.Alloc(null);
    *(int *) p = (int) ptr.ToPointer();
    return p;
  }

  [SecuritySafeCritical]
  internal static unsafe NoteStoreWrapper Value(gcroot<NoteStoreWrapper>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (NoteStoreWrapper) gcHandle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe gcroot<NoteStoreWrapper>* Assign(gcroot<NoteStoreWrapper>* p, NoteStoreWrapper value)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Target = value;
    return p;
  }

  /// <summary>
  /// Only reading and freeing are provided for the MD5 handle.
  /// </summary>
  [SecuritySafeCritical]
  internal static unsafe MD5CryptoServiceProvider Target(gcroot<MD5CryptoServiceProvider>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    return (MD5CryptoServiceProvider) gcHandle.Target;
  }

  [DebuggerStepThrough]
  [SecurityCritical]
  internal static unsafe void Destruct(gcroot<MD5CryptoServiceProvider>* p)
  {
    IntPtr ptr = new IntPtr(*(int *) p);
    GCHandle gcHandle = (GCHandle) ptr;
    gcHandle.Free();
    *(int *) p = 0;
  }

  /// <summary>
  /// Items are 32 bytes, so the count is the byte span from begin (offset 0) to end (offset 4)
  /// divided by 32.
  /// </summary>
  internal static unsafe int GetCount(MenuItemList* p) => (*(int *) ((nint) p + 4) - *(int *) p) / 32;

  /// <summary>
  /// Appends a copy of *_Val and then moves end forward by 32. Begin is at offset 0, end at offset
  /// 4 and capacity end at offset 8.
  /// </summary>
  internal static unsafe void PushBack(MenuItemVector* p, MenuItem* _Val)
  {
    MenuItem* last = (MenuItem*) *(int *) ((nint) p + 4);
    // Detects when _Val points into the vector's own storage.
    bool isInside = _Val < last && !((MenuItem*) *(int *) p > _Val);
    if (isInside)
    {
      MenuItem* first = (MenuItem*) *(int *) p;
      // Keeps the element's index because Grow may move the storage; the source is then rebuilt
      // from the new base, so index 2 becomes begin + 64.
      int index = (int) (((nint) _Val - (nint) first) >> 5);
      // When capacity is full, grows by at least one element before constructing at the end.
      if (last == (MenuItem*) *(int *) ((nint) p + 8))
        Grow(p, 1U);
      MenuItem* source = (MenuItem*) (index * 32 + *(int *) p);
      MenuItem* target = (MenuItem*) *(int *) ((nint) p + 4);
      MenuItem* placement = target;
      bool constructed = false;
      try
      {
        if (target == null)
        {
          constructed = true;
        }
        else
        {
          Construct(target, source);
          constructed = true;
        }
      }
      finally
      {
        if (!constructed)
          delete((void*) placement, (void*) target);
      }
    }
    else
    {
      // For a value outside the storage, grows if full and then copy-constructs it at the end.
      if (last == (MenuItem*) *(int *) ((nint) p + 8))
        Grow(p, 1U);
      MenuItem* target = (MenuItem*) *(int *) ((nint) p + 4);
      MenuItem* placement = target;
      bool constructed = false;
      try
      {
        if (target == null)
        {
          constructed = true;
        }
        else
        {
          Construct(target, _Val);
          constructed = true;
        }
      }
      finally
      {
        if (!constructed)
          delete((void*) placement, (void*) target);
      }
    }
    *(int *) ((nint) p + 4) = *(int *) ((nint) p + 4) + 32;
  }

  /// <summary>
  /// Writes the end pointer into retstr and returns it.
  /// </summary>
  internal static unsafe kn* End(MenuItemVector* p, kn* retstr)
  {
    *(int *) retstr = *(int *) ((nint) p + 4);
    return retstr;
  }

  /// <summary>
  /// Uses the same thunk cleanup as Destruct(jo*).
  /// </summary>
  internal static unsafe void Destruct(cr* p)
  {
    CWndProcThunk* thunk = (CWndProcThunk*) ((nint) p + 8);
    uint thunkData = (uint) *(int *) ((nint) thunk + 12);
    if (thunkData == 0U)
      return;
    AtlThunk_FreeData(thunkData);
  }

  /// <summary>
  /// Ends the dialog whose handle is at offset 4, using the command id as the dialog result.
  /// </summary>
  internal static unsafe int OnCloseCmd(
    NewNoteDialog* p,
    ushort wNotifyCode,
    ushort wID,
    HWND__* hWndCtl,
    int* bHandled)
  {
    EndDialog(*(int *) ((nint) p + 4), (int) wID);
    return 0;
  }

  /// <summary>
  /// Applies dialog initialization resource 22, marks the message handled and returns 1.
  /// </summary>
  internal static unsafe int OnInitDialog(
    CPropPageDlg* p,
    uint uMsg,
    uint wParam,
    int lParam,
    int* bHandled)
  {
    ExecuteDlgInit((CDialogImplBaseT*) p, 22);
    *bHandled = 1;
    return 1;
  }

  /// <summary>
  /// Page validation and apply always succeed and cancel does nothing, so ValidatePage, ApplyPage
  /// and CancelPage report success whenever page data is found.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool Validate(CPropPageDlg* p) => true;

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool Apply(CPropPageDlg* p) => true;

  internal static unsafe void Cancel(CPropPageDlg* p)
  {
  }

  /// <summary>
  /// Leaves creation to the window's default processing.
  /// </summary>
  internal static unsafe int OnCreate(CWnd* p, tagCREATESTRUCTW* lpCreateStruct) => Default(p);

  /// <summary>
  /// Passes the numeric template id, cut to its low 16 bits, as a resource identifier pointer in
  /// place of a name.
  /// </summary>
  internal static unsafe int Create(CDialog* p, uint nIDTemplate, CWnd* pParentWnd)
  {
    return Create(p, (char*) (ushort) nIDTemplate, pParentWnd);
  }

  /// <summary>
  /// Compares exactly _Count characters as unsigned 16-bit values without stopping at a zero,
  /// returning -1, 0 or 1; "abc" against "abd" with count 3 returns -1 at the third character.
  /// </summary>
  internal static unsafe int Compare(char* _First1, char* _First2, uint _Count)
  {
    if (_Count == 0)
      return 0;
    uint remaining = _Count;
    char* right = _First2;
    char* left = _First1;
    while (0U < remaining)
    {
      if (*(ushort *) left != *(ushort *) right)
      {
        int result = -1;
        if ((uint) *(ushort *) left >= (uint) *(ushort *) right)
          result = -result;
        return result;
      }
      left++;
      right++;
      --remaining;
    }
    return 0;
  }

  internal static unsafe void InvokeHelperV(
    CHtmlControlSite* p,
    int dwDispID,
    ushort wFlags,
    ushort vtRet,
    void* pvRet,
    byte* pbParamInfo,
    sbyte* argList)
  {
    // Two dispatch ids are dropped without invoking anything, leaving pvRet untouched; all others
    // go to the base control site.
    if (dwDispID == -516 || dwDispID == -518)
      return;
    InvokeHelperV((COleControlSite *) p, dwDispID, wFlags, vtRet, pvRet, pbParamInfo, argList);
  }

  /// <summary>
  /// Returns 1 and leaves ppDispatch unwritten.
  /// </summary>
  internal static unsafe int GetExternal(CHtmlControlSite.XDocHostUIHandler* p, IDispatch** ppDispatch) => 1;

  /// <summary>
  /// Returns 1 for every request without using its arguments.
  /// </summary>
  internal static unsafe int ShowContextMenu(
    CHtmlControlSite.XDocHostUIHandler* p,
    uint menuId,
    tagPOINT* point,
    IUnknown* commandTarget,
    IDispatch* reserved)
  {
    return 1;
  }
}
