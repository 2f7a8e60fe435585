/*
 * Implements, as static functions over raw struct pointers, the members of an ATL ActiveX host
 * window, ATL dialog and window plumbing, MFC list, tree and edit control helpers, string and path
 * helpers, and allocation helpers. Each function reads and writes its object's fields at fixed
 * byte offsets from the pointer it is given. The host-window functions share flag words at offsets
 * 100, 104 and 108, and a window handle 40 bytes before the pointer. COM-style members return
 * HRESULTs, with 0 for success. The allocation helpers are paired: a block from Allocate,
 * AtlConvAllocMemory or gcroot Construct must be released by the matching Deallocate or Destruct,
 * which undo its layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

internal partial class ConnectorModule
{
    /// <summary>
    /// Writes -1 (VARIANT_TRUE) when the bit with value 64 of the flag word at offset 124 is set,
    /// and 0 otherwise; a null output pointer returns an error before anything is written.
    /// </summary>
    internal static unsafe int get_AllowShowUI(ATL.CAxHostWindow* p, short* pbAllowShowUI) {
        if (pbAllowShowUI == null) {
            return -2147467261;
        }
        int allowValue = -1;
        // With the bit clear, ~(-1) turns allowValue into 0.
        if ((*(int*)((nint)p + 124) & 64) == 0) {
            allowValue = ~allowValue;
        }
        *pbAllowShowUI = (short)allowValue;
        return 0;
    }
    /// <summary>
    /// Hands the incoming string to the CComBSTR at offset 156, the same slot get_OptionKeyPath
    /// copies from.
    /// </summary>
    internal static unsafe int put_OptionKeyPath(ATL.CAxHostWindow* p, char* bstrOptionKeyPath) {
        Assign((ATL.CComBSTR*)((nint)p + 156), bstrOptionKeyPath);
        return 0;
    }
    internal static unsafe int get_OptionKeyPath(ATL.CAxHostWindow* p, char** pbstrOptionKeyPath) {
        if (pbstrOptionKeyPath == null) {
            return -2147467261;
        }
        // The field holds the BSTR pointer; SysAllocString makes a fresh copy, so the caller owns
        // the returned string and the stored one stays with the host.
        char* optionKeyPath = (char*)*(int*)((nint)p + 156);
        *pbstrOptionKeyPath = (char*)SysAllocString(optionKeyPath);
        return 0;
    }
    /// <summary>
    /// Stores the dispatch pointer in the CComPtr at offset 8 through Assign.
    /// </summary>
    internal static unsafe int put_ExternalDispatch(ATL.CAxHostWindow* p, IDispatch* pDispatch) {
        Assign((ATL.CComPtr*)((nint)p + 8), pDispatch);
        return 0;
    }
    /// <summary>
    /// This member and the others that only return -2147467263 do no work and report that fixed
    /// failure HRESULT to the caller.
    /// </summary>
    internal static unsafe int SaveObject(ATL.CAxHostWindow* p) {
        return -2147467263;
    }
    internal static unsafe int GetMoniker(ATL.CAxHostWindow* p, uint dwAssign, uint dwWhichMoniker, IMoniker** ppmk) {
        return -2147467263;
    }
    internal static unsafe int OnShowWindow(ATL.CAxHostWindow* p, int fShow) {
        return -2147467263;
    }
    internal static unsafe int RequestNewObjectLayout(ATL.CAxHostWindow* p) {
        return -2147467263;
    }
    /// <summary>
    /// Copies the window handle kept 40 bytes before p, the same slot that SetCapture,
    /// InvalidateRect and InvalidateRgn pass to Win32; a null output pointer yields a failure code
    /// without any write.
    /// </summary>
    internal static unsafe int GetWindow(ATL.CAxHostWindow* p, HWND__** phwnd) {
        if (phwnd == null) {
            return -2147467259;
        }
        *(int*)phwnd = *(int*)((nint)p - 40);
        return 0;
    }
    internal static unsafe int ContextSensitiveHelp(ATL.CAxHostWindow* p, int fEnterMode) {
        return -2147467263;
    }
    internal static unsafe int CanInPlaceActivate(ATL.CAxHostWindow* p) {
        return 0;
    }
    /// <summary>
    /// Sets the bit with value 2 in the flag word at offset 108; OnUIDeactivate clears the same
    /// bit, because -3 is ~2.
    /// </summary>
    internal static unsafe int OnUIActivate(ATL.CAxHostWindow* p) {
        *(int*)((nint)p + 108) = *(int*)((nint)p + 108) | 2;
        return 0;
    }
    internal static unsafe int Scroll(ATL.CAxHostWindow* p, tagSIZE scrollExtent) {
        return -2147467263;
    }
    internal static unsafe int OnUIDeactivate(ATL.CAxHostWindow* p, int fUndoable) {
        *(int*)((nint)p + 108) = *(int*)((nint)p + 108) & -3;
        return 0;
    }
    internal static unsafe int DiscardUndoState(ATL.CAxHostWindow* p) {
        return -2147467263;
    }
    internal static unsafe int DeactivateAndUndo(ATL.CAxHostWindow* p) {
        return -2147467263;
    }
    internal static unsafe int RequestUIActivate(ATL.CAxHostWindow* p) {
        return 0;
    }
    internal static unsafe int CanWindowlessActivate(ATL.CAxHostWindow* p) {
        return ~*(int*)((nint)p + 156) & 1;
    }
    /// <summary>
    /// Returns 0 (S_OK) when the bit with value 16 at offset 108 is set and 1 (S_FALSE) when it is
    /// clear, so the result doubles as the HRESULT.
    /// </summary>
    internal static unsafe int GetCapture(ATL.CAxHostWindow* p) {
        return ~(*(int*)((nint)p + 108) >> 4) & 1;
    }
    /// <summary>
    /// Capture state is kept in bit 16 so that GetCapture can report it.
    /// </summary>
    internal static unsafe int SetCapture(ATL.CAxHostWindow* p, int fCapture) {
        if (fCapture != 0) {
            SetCapture((HWND__*)*(int*)((nint)p - 40));
            *(int*)((nint)p + 108) = *(int*)((nint)p + 108) | 16;
        } else {
            ReleaseCapture();
            *(int*)((nint)p + 108) = *(int*)((nint)p + 108) & -17;
        }
        return 0;
    }
    /// <summary>
    /// Like GetCapture, but tests the bit with value 32: 0 means focus is held, 1 means it is not.
    /// </summary>
    internal static unsafe int GetFocus(ATL.CAxHostWindow* p) {
        return ~(*(int*)((nint)p + 108) >> 5) & 1;
    }
    /// <summary>
    /// The xor-mask expression copies bit 0 of fGotFocus into the bit with value 32 and leaves
    /// every other bit unchanged; for example, flags 0x05 with fGotFocus 1 become 0x25.
    /// </summary>
    internal static unsafe int SetFocus(ATL.CAxHostWindow* p, int fGotFocus) {
        *(int*)((nint)p + 108) = *(int*)((nint)p + 108) ^ (fGotFocus << 5 ^ *(int*)((nint)p + 108)) & 32;
        return 0;
    }
    /// <summary>
    /// Forwards to the Win32 function of the same name, using the stored window handle.
    /// </summary>
    internal static unsafe int InvalidateRect(ATL.CAxHostWindow* p, tagRECT* pRect, int fErase) {
        InvalidateRect((HWND__*)*(int*)((nint)p - 40), pRect, fErase);
        return 0;
    }
    internal static unsafe int InvalidateRgn(ATL.CAxHostWindow* p, HRGN__* hRGN, int fErase) {
        InvalidateRgn((HWND__*)*(int*)((nint)p - 40), hRGN, fErase);
        return 0;
    }
    internal static unsafe int ScrollRect(ATL.CAxHostWindow* p, int dx, int dy, tagRECT* pRectScroll, tagRECT* pRectClip) {
        return 0;
    }
    internal static unsafe int AdjustRect(ATL.CAxHostWindow* p, tagRECT* prc) {
        return 0;
    }
    /// <summary>
    /// p - 44 is read as the window base that DefWindowProc uses, so +32 is the saved window
    /// procedure and +4 the handle (the same slot as p - 40); the result of the call goes back
    /// through plResult.
    /// </summary>
    internal static unsafe int OnDefWindowMessage(ATL.CAxHostWindow* p, uint msg, uint wParam, int lParam, int* plResult) {
        *plResult = CallWindowProcW((void*)*(int*)((nint)p - 44 + 32), (HWND__*)*(int*)((nint)p - 44 + 4), msg, wParam, lParam);
        return 0;
    }
    internal static unsafe int OnControlInfoChanged(ATL.CAxHostWindow* p) {
        return 0;
    }
    internal static unsafe int LockInPlaceActive(ATL.CAxHostWindow* p, int fLock) {
        return 0;
    }
    internal static unsafe int TransformCoords(ATL.CAxHostWindow* p, _POINTL* pPtlHimetric, tagPOINTF* pPtfContainer, uint dwFlags) {
        return -2147467263;
    }
    /// <summary>
    /// Returns 1 (S_FALSE), so the accelerator message is reported as not handled by the site.
    /// </summary>
    internal static unsafe int TranslateAccelerator(ATL.CAxHostWindow* p, tagMSG* pMsg, uint grfModifiers) {
        return 1;
    }
    /// <summary>
    /// Uses the same bit-copy as SetFocus, but on the flag word at offset 104.
    /// </summary>
    internal static unsafe int OnFocus(ATL.CAxHostWindow* p, int fGotFocus) {
        *(int*)((nint)p + 104) = *(int*)((nint)p + 104) ^ (fGotFocus << 5 ^ *(int*)((nint)p + 104)) & 32;
        return 0;
    }
    internal static unsafe int ShowPropertyFrame(ATL.CAxHostWindow* p) {
        return -2147467263;
    }
    internal static unsafe void OnDataChange(ATL.CAxHostWindow* p, tagFORMATETC* pFormatetc, tagSTGMEDIUM* pStgmed) {
    }
    internal static unsafe void OnViewChange(ATL.CAxHostWindow* p, uint dwAspect, int lindex) {
    }
    internal static unsafe void OnRename(ATL.CAxHostWindow* p, IMoniker* pmk) {
    }
    internal static unsafe void OnSave(ATL.CAxHostWindow* p) {
    }
    internal static unsafe void OnClose(ATL.CAxHostWindow* p) {
    }
    internal static unsafe int ParseDisplayName(ATL.CAxHostWindow* p, IBindCtx* pbc, char* pszDisplayName, uint* pchEaten, IMoniker** ppmkOut) {
        return -2147467263;
    }
    /// <summary>
    /// Copies bit 0 of fLock into the bit with value 128 of the flag word at offset 100.
    /// </summary>
    internal static unsafe int LockContainer(ATL.CAxHostWindow* p, int fLock) {
        *(int*)((nint)p + 100) = *(int*)((nint)p + 100) ^ (fLock << 7 ^ *(int*)((nint)p + 100)) & 128;
        return 0;
    }
    /// <summary>
    /// When the bit with value 16 at offset 200 is set, the window was subclassed and is detached
    /// rather than destroyed.
    /// </summary>
    internal static unsafe void DestroyOrDetachWindow(ATL.CAxHostWindow* p) {
        // The flag is cleared only when UnsubclassWindow returns non-null, so after a failed
        // detach the flag stays set and the window stays subclassed.
        if ((*(int*)((nint)p + 200) & 16) != 0) {
            if (UnsubclassWindow((ATL.CWindowImplBaseT*)p, (HWND__*)1) != null) {
                *(int*)((nint)p + 200) = *(int*)((nint)p + 200) & -17;
            }
        } else {
            DestroyWindow((HWND__*)*(int*)((nint)p + 4));
        }
    }
    /// <summary>
    /// Frees the thunk data held 12 bytes into the window-procedure thunk at offset 8; a zero value
    /// means none was allocated, and the other Destruct overloads with this body work the same way.
    /// </summary>
    internal static unsafe void Destruct(ATL.bn* p) {
        uint thunkData;
        ATL.CWndProcThunk* thunk = (ATL.CWndProcThunk*)((nint)p + 8);
        thunkData = (uint)(*(int*)((nint)thunk + 12));
        if (thunkData != 0) {
            AtlThunk_FreeData(thunkData);
        }
    }
    /// <summary>
    /// Converts HIMETRIC units (hundredths of a millimetre, 2540 per inch) to screen pixels, using
    /// the DPI of the screen device context; for example, 2540 HIMETRIC at 96 DPI gives MulDiv(96,
    /// 2540, 2540) = 96 pixels.
    /// </summary>
    internal static unsafe void AtlHiMetricToPixel(tagSIZE* lpSizeInHiMetric, tagSIZE* lpSizeInPix) {
        if (lpSizeInHiMetric == null) {
            AtlThrow(-2147467261);
        }
        if (lpSizeInPix == null) {
            AtlThrow(-2147467261);
        }
        HDC__* dc = GetDC((HWND__*)0);
        int pixelsPerInchY;
        int pixelsPerInchX = GetDeviceCaps(dc, 88);
        pixelsPerInchY = GetDeviceCaps(dc, 90);
        // The DC is released once both DPI values are read, before the arithmetic.
        ReleaseDC((HWND__*)0, dc);
        *(int*)lpSizeInPix = MulDiv(pixelsPerInchX, *(int*)lpSizeInHiMetric, 2540);
        *(int*)((nint)lpSizeInPix + 4) = MulDiv(pixelsPerInchY, *(int*)((nint)lpSizeInHiMetric + 4), 2540);
    }
    /// <summary>
    /// Inverse of AtlHiMetricToPixel: pixels are converted to HIMETRIC, so 96 px at 96 DPI gives 2540.
    /// </summary>
    internal static unsafe void AtlPixelToHiMetric(tagSIZE* lpSizeInPix, tagSIZE* lpSizeInHiMetric) {
        if (lpSizeInPix == null) {
            AtlThrow(-2147467261);
        }
        if (lpSizeInHiMetric == null) {
            AtlThrow(-2147467261);
        }
        HDC__* dc = GetDC((HWND__*)0);
        int pixelsPerInchY;
        int pixelsPerInchX = GetDeviceCaps(dc, 88);
        pixelsPerInchY = GetDeviceCaps(dc, 90);
        ReleaseDC((HWND__*)0, dc);
        *(int*)lpSizeInHiMetric = MulDiv(2540, *(int*)lpSizeInPix, pixelsPerInchX);
        *(int*)((nint)lpSizeInHiMetric + 4) = MulDiv(2540, *(int*)((nint)lpSizeInPix + 4), pixelsPerInchY);
    }
    /// <summary>
    /// Stores dwData as the item's data by calling the full SetItem with only the mask 4 set.
    /// </summary>
    internal static unsafe int SetItemData(CListCtrl* p, int nItem, uint dwData) {
        return SetItem(p, nItem, 0, 4u, 0, 0, 0u, 0u, (int)dwData);
    }
    internal static unsafe int InsertItem(CListCtrl* p, int nItem, char* lpszItem, int nImage) {
        return InsertItem(p, 3u, nItem, lpszItem, 0u, 0u, nImage, 0);
    }
    /// <summary>
    /// Sends the list-view next-item query to the control window at offset 32 and returns the index
    /// it yields.
    /// </summary>
    internal static unsafe int GetNextItem(CListCtrl* p, int nItem, int nFlags) {
        return (int)SendMessageW((HWND__*)*(int*)((nint)p + 32), 4108u, (uint)nItem, (ushort)nFlags);
    }
    /// <summary>
    /// pos holds a 1-based index, with 0 after the last item; this returns the current index and
    /// advances pos to the next item matching flag 2 through the same message GetNextItem sends.
    /// When the control answers -1, pos becomes 0, ending the iteration.
    /// </summary>
    internal static unsafe int GetNextSelectedItem(CListCtrl* p, __POSITION** pos) {
        uint index = (uint)(*(int*)pos - 1);
        HWND__* listWindow = (HWND__*)*(int*)((nint)p + 32);
        *(int*)pos = (int)SendMessageW(listWindow, 4108u, index, 2) + 1;
        return (int)index;
    }
    internal static unsafe _TREEITEM* InsertItem(CTreeCtrl* p, char* lpszItem, int nImage, int nSelectedImage, _TREEITEM* hParent, _TREEITEM* hInsertAfter) {
        return InsertItem(p, 35u, lpszItem, nImage, nSelectedImage, 0u, 0u, 0, hParent, hInsertAfter);
    }
    internal static unsafe int SetItemData(CTreeCtrl* p, _TREEITEM* hItem, uint dwData) {
        return SetItem(p, hItem, 4u, 0, 0, 0, 0u, 0u, (int)dwData);
    }
    internal static unsafe void Destruct(ATL.CPathT* p) {
        Destruct((ATL.CStringT*)p);
    }
    /// <summary>
    /// A double-click on a selected row posts the row index to the parent window as
    /// RowPickedMessage; when no row is selected nothing is sent, and the notification result is
    /// set to 0 either way.
    /// </summary>
    internal static unsafe void OnDoubleClick(ListCtrlEx* p, tagNMHDR* pNMHDR, int* pResult) {
        int selectedIndex = GetSelectedRow(p);
        if (selectedIndex != -1) {
            SendMessageW((HWND__*)*(int*)((nint)FromHandle(GetParent((HWND__*)*(int*)((nint)p + 32))) + 32), RowPickedMessage, (uint)selectedIndex, 0);
        }
        *pResult = 0;
    }
    /// <summary>
    /// Adds the want-all-keys code while Enter is the current message, so Enter reaches OnKeyDown
    /// instead of closing the dialog.
    /// </summary>
    internal static unsafe uint OnGetDlgCode(ListCtrlEx* p) {
        uint code = (uint)Default((CWnd*)p);
        if (*(int*)((nint)AfxGetCurrentMessage() + 8) == 13) {
            code = code | 4u;
        }
        return code;
    }
    /// <summary>
    /// Enter gives the same RowPickedMessage as a double-click; every other key goes to the default
    /// handler, while Enter with no selection is dropped.
    /// </summary>
    internal static unsafe void OnKeyDown(ListCtrlEx* p, uint nChar, uint nRepCnt, uint nFlags) {
        if (nChar == 13) {
            int selectedIndex = GetSelectedRow(p);
            if (selectedIndex != -1) {
                SendMessageW((HWND__*)*(int*)((nint)FromHandle(GetParent((HWND__*)*(int*)((nint)p + 32))) + 32), RowPickedMessage, (uint)selectedIndex, 0);
            }
        } else {
            Default((CWnd*)p);
        }
    }
    internal static unsafe AFX_MSGMAP* GetMessageMap(ListCtrlEx* p) {
        return GetListCtrlExMessageMap();
    }
    internal static unsafe void SetText(FileNameEdit* p, ATL.CStringT* text) {
        SetWindowText((CWnd*)p, GetString((ATL.CSimpleStringT*)text));
    }
    internal static unsafe int PreTranslateMessage(FileNameEdit* p, tagMSG* pMsg) {
        // Only Enter arriving as WM_KEYDOWN (256), and only when style bit 11 of the control is
        // clear, goes to OnEnterKey; if OnEnterKey returns false, the message falls through to normal
        // pretranslation.
        if (*(int*)((nint)pMsg + 4) == 256 && *(int*)((nint)pMsg + 8) == 13 && (byte)(GetStyle((CWnd*)p) >> 11 & 1u) == 0 && OnEnterKey(p)) {
            return 1;
        }
        return PreTranslateMessage((CWnd*)p, pMsg);
    }
    /// <summary>
    /// A click on an unfocused control takes focus and sends two edit messages to its own window in
    /// place of the default click handling; once the control is focused, clicks go to Default as
    /// usual.
    /// </summary>
    internal static unsafe void OnLButtonDown(FileNameEdit* p, uint nFlags, CPoint point) {
        if ((nint)FromHandle((HWND__*)GetFocus()) != (nint)p) {
            SetFocus((CWnd*)p);
            SendMessageW((HWND__*)*(int*)((nint)p + 32), 177u, 0u, -1);
            SendMessageW((HWND__*)*(int*)((nint)p + 32), 183u, 0u, 0);
        } else {
            Default((CWnd*)p);
        }
    }
    /// <summary>
    /// Converts a wildcard pattern to an anchored regular expression. Literal runs are passed
    /// through Regex.Escape, '*' becomes ".*" and '?' becomes '.'; for example, "a*.t?t" splits
    /// into "a", "*", ".t", "?", "t" and yields "^a.*\.t.t$".
    /// </summary>
    internal static string WildcardToRegex(string pattern) {
        int wildcardIndex, start;
        StringBuilder builder;
        char[] wildcards;
        List<string> tokens = new List<string>();
        wildcards = new char[2];
        wildcards[0] = '*';
        wildcards[1] = '?';
        start = 0;
        // Each wildcard becomes its own token, and any literal text before it is added first;
        // adjacent wildcards such as "**" give two separate tokens.
        wildcardIndex = pattern.IndexOfAny(wildcards, 0);
        if (wildcardIndex != -1) {
            do {
                if (wildcardIndex > start) {
                    tokens.Add(pattern.Substring(start, wildcardIndex - start));
                }
                tokens.Add(pattern.Substring(wildcardIndex, 1));
                start = wildcardIndex + 1;
                wildcardIndex = pattern.IndexOfAny(wildcards, start);
            } while (wildcardIndex != -1);
        }
        // Adds the trailing literal text; an empty pattern adds no tokens and the result is "^$".
        if (start < pattern.Length) {
            tokens.Add(pattern.Substring(start));
        }
        builder = new StringBuilder();
        builder.Append("^");
        string token;
        List<string>.Enumerator enumerator = tokens.GetEnumerator();
        if (enumerator.MoveNext()) {
            do {
                token = enumerator.Current;
                if (token == "*") {
                    builder.Append(".*");
                } else if (token == "?") {
                    builder.Append('.');
                } else {
                    builder.Append(System.Text.RegularExpressions.Regex.Escape(token));
                }
            } while (enumerator.MoveNext());
        }
        builder.Append("$");
        return builder.ToString();
    }
    internal static unsafe AFX_MSGMAP* GetMessageMap(FileNameEdit* p) {
        return GetFileNameEditMessageMap();
    }
    /// <summary>
    /// Allocates _Count elements of _Sz bytes; a zero count returns null without allocating.
    /// </summary>
    internal static unsafe void* Allocate(uint _Count, uint _Sz, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool _Try_aligned_allocation) {
        if (_Count == 0) {
            return (void*)0;
        }
        // Dividing the 32-bit maximum by _Sz catches a _Count * _Sz product that would not fit in
        // 32 bits.
        if (4294967295 / _Sz < _Count) {
            _Throw_bad_array_new_length();
        }
        void* result;
        uint size = _Count * _Sz;
        // Blocks of 4096 bytes or more are aligned to 32 bytes when aligned allocation is
        // requested, and the raw pointer is kept just below the returned address for Deallocate.
        if (_Try_aligned_allocation && 4096 <= size) {
            uint rawBlock;
            // The 35 extra bytes are 31 for rounding up to 32 plus 4 for the saved raw pointer; a
            // wrap-around in the addition is caught by the next test.
            uint paddedSize = size + 35u;
            if (paddedSize <= size) {
                _Throw_bad_array_new_length();
            }
            rawBlock = (uint)@new(paddedSize);
            if (rawBlock == 0) {
                _invalid_parameter_noinfo_noreturn();
            }
            // Rounds raw + 35 down to a multiple of 32; for example, raw 0x1004 gives 0x1020, so
            // the returned address is 28 bytes above the raw one, within the 4 to 35 range
            // Deallocate checks.
            result = (void*)(rawBlock + 35u & 4294967264u);
            *(int*)((nint)result - 4) = (int)rawBlock;
        } else {
            result = @new(size);
            if (result == null) {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return result;
    }
    /// <summary>
    /// Releases a block from Allocate and repeats its overflow check, so a size that would overflow
    /// is rejected before any pointer is used.
    /// </summary>
    internal static unsafe void Deallocate(void* _Ptr, uint _Count, uint _Sz) {
        if (_Count > 4294967295 / _Sz) {
            _invalid_parameter_noinfo_noreturn();
        }
        // Freeing must use the same 4096-byte threshold as Allocate. Otherwise an aligned block would
        // be passed to delete at its shifted address.
        if (4096 <= _Count * _Sz) {
            if (((nint)_Ptr & 31) != 0) {
                _invalid_parameter_noinfo_noreturn();
            }
            // The 4 bytes before the aligned pointer hold the raw block address that Allocate
            // saved; a value at or above the pointer is rejected.
            uint rawBlock = (uint)(*(int*)((nint)_Ptr - 4));
            if (rawBlock >= (nuint)(nint)_Ptr) {
                _invalid_parameter_noinfo_noreturn();
            }
            // The stored raw pointer must lie 4 to 35 bytes below the aligned pointer, matching
            // the padding added in Allocate.
            uint offset = (uint)(int)((nint)_Ptr - (int)rawBlock);
            if (4 > offset) {
                _invalid_parameter_noinfo_noreturn();
            }
            if (offset > 35) {
                _invalid_parameter_noinfo_noreturn();
            }
            _Ptr = (void*)rawBlock;
        }
        delete(_Ptr);
    }
    internal static unsafe void Destruct(ATL.CDialogImpl* p) {
        uint thunkData;
        ATL.CWndProcThunk* thunk = (ATL.CWndProcThunk*)((nint)p + 8);
        thunkData = (uint)(*(int*)((nint)thunk + 12));
        if (thunkData != 0) {
            AtlThunk_FreeData(thunkData);
        }
    }
    internal static unsafe void Destruct(ListCtrlEx* p) {
        Destruct((CListCtrl*)p);
    }
    internal static unsafe void Destruct(FileNameEdit* p) {
        Destruct((CEdit*)p);
    }
    internal static unsafe int OnCloseCmd(BrowseDialog* p, ushort wNotifyCode, ushort wID, HWND__* hWndCtl, int* bHandled) {
        EndDialog((HWND__*)*(int*)((nint)p + 4), wID);
        return 0;
    }
    /// <summary>
    /// Reads the GCHandle kept in the int at p and returns its target string, which is null until
    /// Assign has been called.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    internal static unsafe string Value(gcroot<string>* p) {
        // The int at p holds a GCHandle pointing to a string; Construct creates it with a null target.
        nint handlePointer = new System.IntPtr(*(int*)p);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        return (string)handle.Target;
    }
    /// <summary>
    /// Changes the target of the existing handle without allocating a new one, so the handle made
    /// by Construct must still be live.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe gcroot<string>* Assign(gcroot<string>* p, string t) {
        nint handlePointer = new System.IntPtr(*(int*)p);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Target = t;
        return p;
    }
    /// <summary>
    /// Frees the handle and zeroes the slot, so the same gcroot cannot be freed twice through a
    /// stale handle.
    /// </summary>
    [System.Security.SecurityCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe void Destruct(gcroot<string>* p) {
        nint handlePointer = new System.IntPtr(*(int*)p);
        System.Runtime.InteropServices.GCHandle handle = (System.Runtime.InteropServices.GCHandle)handlePointer;
        handle.Free();
        *(int*)p = 0;
    }
    /// <summary>
    /// Allocates a GCHandle with a null target and stores its value as an int at p; Value, Assign
    /// and Destruct all read it back from there.
    /// </summary>
    [System.Security.SecuritySafeCritical]
    [System.Diagnostics.DebuggerStepThrough]
    internal static unsafe gcroot<string>* Construct(gcroot<string>* p) {
        System.IntPtr handlePointer = (nint)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)p = (int)handlePointer.ToPointer();
        return p;
    }
    internal static unsafe int ProcessWindowMessage(ATL.CDialogImpl* p, HWND__* hWnd, uint uMsg, uint wParam, int lParam, int* lResult, uint dwMsgMapID) {
        if (dwMsgMapID == 0) {
            // WM_INITDIALOG (272) triggers CenterWindow on the stored window, and WM_DESTROY (2) is
            // marked as handled; all other messages are left unhandled.
            if (uMsg == 272) {
                CenterWindow((ATL.CDialogImplBaseT*)p, (HWND__*)*(int*)((nint)p + 164));
                *lResult = 1;
                return 1;
            } else if (uMsg == 2) {
                *lResult = 1;
                return 1;
            }
        }
        return 0;
    }
    /// <summary>
    /// Ends the dialog whose window handle sits at offset 4, passing nRetCode as the result;
    /// OnCloseCmd does the same with the command ID.
    /// </summary>
    internal static unsafe int EndDialog(ATL.CDialogImpl* p, int nRetCode) {
        return EndDialog((HWND__*)*(int*)((nint)p + 4), nRetCode);
    }
    /// <summary>
    /// GetBuffer gives a writable buffer of the current length, PathRemoveExtensionW cuts the
    /// string in place at the extension, and ReleaseBuffer(-1) then recomputes the length from the
    /// new terminator.
    /// </summary>
    internal static unsafe void RemoveExtension(ATL.CPathT* p) {
        PathRemoveExtensionW(GetBuffer((ATL.CSimpleStringT*)p, GetLength((ATL.CSimpleStringT*)p)));
        ReleaseBuffer((ATL.CSimpleStringT*)p, -1);
    }
    /// <summary>
    /// The block header starts 8 bytes before the stored pointer, and the block is freed only when
    /// its first int equals 56797; the slot is zeroed in every case.
    /// </summary>
    internal static unsafe void Destruct(ATL.da* p) {
        void* block = *(void**)p;
        if (block != null) {
            block = (void*)((nint)block - 8);
            if (*(int*)block == 56797) {
                free(block);
            }
        }
        *(int*)p = 0;
    }
    /// <summary>
    /// Moves the current position at offset 16 back to the start pointer at offset 8.
    /// </summary>
    internal static unsafe int Reset(ATL.CComEnumImpl* p) {
        *(int*)((nint)p + 16) = *(int*)((nint)p + 8);
        return 0;
    }
    /// <summary>
    /// Increments the count at offset 24 and returns the new value; the other AddRef overloads do
    /// the same with the count at offset 4, using a plain increment.
    /// </summary>
    internal static unsafe uint AddRef(ATL.dc* p) {
        *(int*)((nint)p + 24) = *(int*)((nint)p + 24) + 1;
        return (uint)(*(int*)((nint)p + 24));
    }
    internal static unsafe uint AddRef(ATL.dd* p) {
        *(int*)((nint)p + 4) = *(int*)((nint)p + 4) + 1;
        return (uint)(*(int*)((nint)p + 4));
    }
    internal static unsafe uint AddRef(ATL.de* p) {
        *(int*)((nint)p + 4) = *(int*)((nint)p + 4) + 1;
        return (uint)(*(int*)((nint)p + 4));
    }
    /// <summary>
    /// Reports exactly one type info; a null output pointer returns an error instead.
    /// </summary>
    internal static unsafe int GetTypeInfoCount(ATL.IDispatchImpl* p, uint* pctinfo) {
        if (pctinfo == null) {
            return -2147467261;
        }
        *(int*)pctinfo = 1;
        return 0;
    }
    internal static unsafe void Destruct(ATL.dk* p) {
        uint thunkData;
        ATL.CWndProcThunk* thunk = (ATL.CWndProcThunk*)((nint)p + 8);
        thunkData = (uint)(*(int*)((nint)thunk + 12));
        if (thunkData != 0) {
            AtlThunk_FreeData(thunkData);
        }
    }
    internal static unsafe void OnFinalMessage(ATL.CDialogImplBaseT* p, HWND__* hWnd) {
    }
    internal static unsafe void Destruct(ATL.CDialogImplBaseT* p) {
        uint thunkData;
        ATL.CWndProcThunk* thunk = (ATL.CWndProcThunk*)((nint)p + 8);
        thunkData = (uint)(*(int*)((nint)thunk + 12));
        if (thunkData != 0) {
            AtlThunk_FreeData(thunkData);
        }
    }
    internal static unsafe void OnFinalMessage(ATL.CWindowImplBaseT* p, HWND__* hWnd) {
    }
    /// <summary>
    /// Forwards the message currently being processed, whose pointer is kept at offset 24, to the
    /// saved window procedure at offset 32 for the handle at offset 4.
    /// </summary>
    internal static unsafe int DefWindowProc(ATL.CWindowImplBaseT* p) {
        ATL._ATL_MSG* currentMessage = (ATL._ATL_MSG*)*(int*)((nint)p + 24);
        int result = 0;
        // With no current message there is nothing to forward, and the result is 0.
        if (currentMessage != null) {
            uint message, wParam;
            int lParam = *(int*)((nint)currentMessage + 12);
            wParam = (uint)(*(int*)((nint)currentMessage + 8));
            message = (uint)(*(int*)((nint)currentMessage + 4));
            result = (int)CallWindowProcW((void*)*(int*)((nint)p + 32), (HWND__*)*(int*)((nint)p + 4), message, wParam, lParam);
        }
        return result;
    }
    /// <summary>
    /// Frees the element buffer and zeroes the pointer, the count at offset 4 and the allocated
    /// size at offset 8, leaving the array empty and reusable.
    /// </summary>
    internal static unsafe void RemoveAll(ATL.CSimpleArray* p) {
        uint buffer = (uint)(*(int*)p);
        if (buffer != 0) {
            free((void*)buffer);
            *(int*)p = 0;
        }
        *(int*)((nint)p + 4) = 0;
        *(int*)((nint)p + 8) = 0;
    }
    internal static unsafe void Destruct(ATL.ec* p) {
    }
    internal static unsafe void Destruct(ATL.CComEnum* p) {
        Destruct((ATL.CComEnumImpl*)p);
    }
    internal static unsafe void Destruct(ATL.CWndProcThunk* p) {
        uint thunkData = (uint)(*(int*)((nint)p + 12));
        if (thunkData != 0) {
            AtlThunk_FreeData(thunkData);
        }
    }
    internal static unsafe IUnknown* GetControllingUnknown(ATL.eg* p) {
        return *(IUnknown**)((nint)p + 80);
    }
    /// <summary>
    /// Returns the character index where the extension starts, or -1 when there is none.
    /// </summary>
    internal static unsafe int FindExtension(ATL.CPathT* p) {
        char* extension;
        char* path = GetString((ATL.CSimpleStringT*)p);
        extension = PathFindExtensionW(path);
        // PathFindExtensionW points at the terminating null when the path has no extension.
        if (*(ushort*)extension == 0) {
            return -1;
        }
        // The byte distance is halved to count UTF-16 characters; for example, "a\b.txt" gives 6
        // bytes, so index 3, the dot.
        return (int)((nint)extension - (nint)path >> 1);
    }
    internal static unsafe uint AddRef(ATL.eh* p) {
        *(int*)((nint)p + 4) = *(int*)((nint)p + 4) + 1;
        return (uint)(*(int*)((nint)p + 4));
    }
    /// <summary>
    /// Makes the string buffer writable for nLength characters and returns it; the pointer may
    /// change, so earlier copies of it must not be reused.
    /// </summary>
    internal static unsafe char* PrepareWrite(ATL.CSimpleStringT* p, int nLength) {
        if (nLength < 0) {
            AtlThrow(-2147024809);
        }
        // The CStringData header sits 16 bytes before the characters: +4 is the length, +8 the
        // allocated length and +12 the reference count.
        ATL.CStringData* data = (ATL.CStringData*)(*(int*)p - 16);
        // The OR is negative when the reference count is above 1 (shared) or the allocation is
        // smaller than nLength; either case goes to PrepareWrite2.
        if ((1 - *(int*)((nint)data + 12) | *(int*)((nint)data + 8) - nLength) < 0) {
            PrepareWrite2(p, nLength);
        }
        return *(char**)p;
    }
    internal static unsafe void FinalRelease(ATL.eg* p) {
        ReleaseAll((ATL.CAxHostWindow*)p);
    }
    /// <summary>
    /// Raises nLength to at least the current length, then copies a shared buffer through Fork or
    /// grows a private one in place.
    /// </summary>
    internal static unsafe void PrepareWrite2(ATL.CSimpleStringT* p, int nLength) {
        int newLength;
        ATL.CStringData* data = (ATL.CStringData*)(*(int*)p - 16);
        int allocLength;
        int currentLength = *(int*)((nint)data + 4);
        if (currentLength > nLength) {
            nLength = currentLength;
        }
        if (*(int*)((nint)data + 12) > 1) {
            Fork(p, nLength);
        } else {
            allocLength = *(int*)((nint)data + 8);
            if (allocLength < nLength) {
                newLength = allocLength;
                // Growth is by half again up to 1 GiB and by a fixed 1 MiB above that, but never
                // less than what was asked; for example, allocated 100 and needed 120 gives 150,
                // and allocated 100 and needed 200 gives 200.
                if (newLength > 1073741824) {
                    newLength = newLength + 1048576;
                } else {
                    newLength = newLength / 2 + newLength;
                }
                if (newLength < nLength) {
                    newLength = nLength;
                }
                Reallocate(p, newLength);
            }
        }
    }
    /// <summary>
    /// The buffer is freed only when it is not the inline storage that starts 4 bytes into the
    /// object.
    /// </summary>
    internal static unsafe void Destruct(ATL.ei* p) {
        char* buffer = *(char**)p;
        if (buffer != (char*)((nint)p + 4)) {
            free((void*)buffer);
        }
    }
    internal static void ThrowMemoryException() {
        AtlThrow(-2147024882);
    }
    /// <summary>
    /// Stores the critical section. The owned flag is set only when the lock is actually entered,
    /// so Unlock leaves it only when it is held.
    /// </summary>
    internal static unsafe ATL.CComCritSecLock* Construct(ATL.CComCritSecLock* p, ATL.CComCriticalSection* cs, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bInitialLock) {
        *(int*)p = (int)cs;
        *(sbyte*)((nint)p + 4) = 0;
        if (bInitialLock) {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)cs);
            *(sbyte*)((nint)p + 4) = 1;
        }
        return p;
    }
    /// <summary>
    /// After leaving, the owned flag is cleared, so a second Unlock does nothing.
    /// </summary>
    internal static unsafe void Unlock(ATL.CComCritSecLock* p) {
        if (*(byte*)((nint)p + 4) != 0) {
            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)*(int*)p);
            *(sbyte*)((nint)p + 4) = 0;
        }
    }
    /// <summary>
    /// Advances the current position by up to celt four-byte elements, stopping at the end pointer
    /// at offset 12.
    /// </summary>
    internal static unsafe int Skip(ATL.CComEnumImpl* p, uint celt) {
        uint skipped, remaining;
        int current = *(int*)((nint)p + 16);
        // The byte distance from the current position to the end, shifted right by 2, gives the
        // number of elements left.
        remaining = (uint)(*(int*)((nint)p + 12) - current >> 2);
        if (celt <= remaining) {
            skipped = celt;
        } else {
            skipped = remaining;
        }
        *(int*)((nint)p + 16) = (int)skipped * 4 + current;
        // Returns 1 (S_FALSE) when fewer than celt elements were left; for example, 3 left and
        // celt 5 moves to the end and returns 1.
        return celt != skipped ? 1 : 0;
    }
    /// <summary>
    /// The node pointer is at offset 4, and a null node throws an invalid-argument exception; the
    /// Filter itself lies 8 bytes into the node.
    /// </summary>
    internal static unsafe Filter* Dereference(FilterListIterator* p) {
        uint node = (uint)(*(int*)((nint)p + 4));
        if (node == 0) {
            AfxThrowInvalidArgException();
        }
        return (Filter*)(node + 8u);
    }
    internal static unsafe void PlacementDelete(void* location, ushort* value) {
    }
    /// <summary>
    /// Makes *ppBuff point to room for nLength characters, using the caller's fixed buffer when it
    /// is big enough and heap memory otherwise, and throws on bad arguments or a failed allocation.
    /// </summary>
    internal static unsafe void AtlConvAllocMemory(char** ppBuff, int nLength, char* pszFixedBuffer, int nFixedBufferLength) {
        if (ppBuff == null) {
            AtlThrow(-2147024809);
        }
        if (nLength < 0) {
            AtlThrow(-2147024809);
        }
        if (pszFixedBuffer == null) {
            AtlThrow(-2147024809);
        }
        uint currentBuffer = (uint)(*(int*)ppBuff);
        // Already on the heap: grow it with _recalloc, or free it and fall back to the fixed
        // buffer when the fixed one is now large enough.
        if (currentBuffer != (nuint)(nint)pszFixedBuffer) {
            if (nLength > nFixedBufferLength) {
                char* newBuffer = (char*)_recalloc(currentBuffer, (uint)nLength, 2u);
                if (newBuffer == null) {
                    AtlThrow(-2147024882);
                }
                *(int*)ppBuff = (int)newBuffer;
            } else {
                free((void*)currentBuffer);
                *(int*)ppBuff = (int)pszFixedBuffer;
            }
        } else if (nLength > nFixedBufferLength) {
            *(int*)ppBuff = (int)calloc((uint)nLength, 2u);
        } else {
            *(int*)ppBuff = (int)pszFixedBuffer;
        }
        // This catches a failed calloc in the branch above, where the result is stored without
        // being checked.
        if (*(int*)ppBuff == 0) {
            AtlThrow(-2147024882);
        }
    }
    /// <summary>
    /// The product is taken in 64 bits, so a request over the 32-bit range returns null instead of
    /// a wrapped size; for example, 65536 * 65536 gives null.
    /// </summary>
    internal static unsafe void* AtlCoTaskMemCAlloc(uint nCount, uint nSize) {
        ulong total = (ulong)nCount * (ulong)nSize;
        uint size;
        if (total <= 4294967295) {
            size = (uint)total;
        } else {
            return (void*)0;
        }
        return CoTaskMemAlloc(size);
    }
    /// <summary>
    /// Uses the same 64-bit size check as AtlCoTaskMemCAlloc before resizing with CoTaskMemRealloc.
    /// </summary>
    internal static unsafe void* AtlCoTaskMemRecalloc(void* pvMemory, uint nCount, uint nSize) {
        ulong total = (ulong)nCount * (ulong)nSize;
        uint size;
        if (total <= 4294967295) {
            size = (uint)total;
        } else {
            return (void*)0;
        }
        return CoTaskMemRealloc(pvMemory, size);
    }
    /// <summary>
    /// Values that are zero or negative as signed ints pass through unchanged, so 0 stays success;
    /// others keep their low 16 bits under 0x80070000, so 5 becomes -2147024891.
    /// </summary>
    internal static int AtlHresultFromWin32(uint nError) {
        uint result;
        if ((int)nError <= 0) {
            result = nError;
        } else {
            result = nError & 65535 | 2147942400;
        }
        return (int)result;
    }
    /// <summary>
    /// Copies the null-terminated string lp into lpDest, doubling each single quote, and always
    /// terminates the output unless destSizeInChars is 0; for example, "it's" becomes "it''s".
    /// </summary>
    internal static unsafe void EscapeSingleQuote(char* lpDest, uint destSizeInChars, char* lp) {
        if (destSizeInChars != 0) {
            uint count = 0;
            // count tracks characters written and stops the copy at destSizeInChars - 1, which
            // leaves room for the terminator.
            if (0u < destSizeInChars - 1) {
                do {
                    ushort current = *(ushort*)lp;
                    if (current == 0) {
                        break;
                    }
                    (*(ushort*)lpDest) = current;
                    lpDest = (char*)((nint)lpDest + 2);
                    if (*(ushort*)lp == 39) {
                        count = count + 1;
                        // When a quote lands in the last free slot, the doubling quote is dropped
                        // so the terminator still fits.
                        if (count < destSizeInChars - 1) {
                            (*(short*)lpDest) = 39;
                            lpDest = (char*)((nint)lpDest + 2);
                        }
                    }
                    lp = (char*)((nint)lp + 2);
                    count = count + 1;
                } while (count < destSizeInChars - 1);
            }
            (*(short*)lpDest) = 0;
        }
    }
}
