// Stand-in for the parts of MFC and ATL's window classes that the connector calls: CWnd
// (m_hWnd at +32) with its message maps, the list and tree controls' item calls, CDialog::Create,
// and ATL's window helpers. Message maps: a count, then 16-byte entries of message, code and
// handler; message 0 stands for the PreTranslateMessage override.
using System;
using ATL;

internal partial class ConnectorModule
{
    private static unsafe tagMSG* currentMessage;
    private static unsafe CRuntimeClass* cwndRuntimeClass;

    internal static unsafe AFX_MSGMAP* MessageMap(params nint[] entries) {
        int* map = (int*)malloc((uint)(4 + entries.Length / 3 * 16));
        *map = entries.Length / 3;
        for (int i = 0; i < *map; i++) {
            (map[1 + i * 4], map[2 + i * 4], *(nint*)(map + 3 + i * 4)) = ((int)entries[i * 3], (int)entries[i * 3 + 1], entries[i * 3 + 2]);
        }
        return (AFX_MSGMAP*)map;
    }
    private static unsafe nint MessageHandler(int hWnd, uint msg, int code) {
        StandInWindow w = Windows[hWnd];
        int* map = (int*)w.MessageMap;
        for (int i = 0; map != (int*)0 && i < *map; i++) {
            if (map[1 + i * 4] == msg && map[2 + i * 4] == code) {
                return *(nint*)(map + 3 + i * 4);
            }
        }
        return 0;
    }

    /// <summary>Subclasses a control window with an MFC object: SubclassDlgItem.</summary>
    internal static unsafe void AttachControl(CWnd* wnd, int hWnd, AFX_MSGMAP* map) {
        *(int*)((nint)wnd + 32) = hWnd;
        Windows[hWnd].Cwnd = (int)wnd;
        Windows[hWnd].MessageMap = map;
        Windows[hWnd].Proc = AfxWndProc;
    }
    private static unsafe int AfxWndProc(int hWnd, uint msg, uint wParam, int lParam) {
        int* current = (int*)AfxGetCurrentMessage();
        (int, int, int, int) saved = (current[0], current[1], current[2], current[3]);
        (current[0], current[1], current[2], current[3]) = (hWnd, (int)msg, (int)wParam, lParam);
        void* wnd = (void*)Windows[hWnd].Cwnd;
        nint handler = MessageHandler(hWnd, msg, msg == 48206 ? ((int*)lParam)[2] : 0);
        int result = 0;
        if (handler == 0) {
            result = CallWindowProcW((void*)0, (HWND__*)hWnd, msg, wParam, lParam);
        } else if (msg == 48206) { // WM_NOTIFY reflected to the control
            ((delegate*<void*, tagNMHDR*, int*, void>)handler)(wnd, (tagNMHDR*)lParam, &result);
        } else if (msg == 135) {
            result = (int)((delegate*<void*, uint>)handler)(wnd);
        } else if (msg == 256) {
            ((delegate*<void*, uint, uint, uint, void>)handler)(wnd, wParam, (uint)lParam & 65535u, (uint)lParam >> 16);
        } else if (msg == 513) {
            ((delegate*<void*, uint, CPoint, void>)handler)(wnd, wParam, default);
        }
        (current[0], current[1], current[2], current[3]) = saved;
        return result;
    }
    private static unsafe int PreTranslate(int hWnd, tagMSG* msg) {
        nint handler = Windows.ContainsKey(hWnd) ? MessageHandler(hWnd, 0, 0) : 0;
        return handler == 0 ? 0 : ((delegate*<void*, tagMSG*, int>)handler)((void*)Windows[hWnd].Cwnd, msg);
    }

    /// <summary>
    /// One shared message block serves every thread here, whereas MFC keeps the current message in
    /// per-thread state.
    /// </summary>
    internal static unsafe tagMSG* AfxGetCurrentMessage() => currentMessage != (tagMSG*)0 ? currentMessage : currentMessage = (tagMSG*)malloc(28);
    internal static unsafe CWnd* FromHandle(HWND__* hWnd) {
        if (hWnd == (HWND__*)0) {
            return (CWnd*)0;
        }
        StandInWindow w = Windows[(int)hWnd];
        if (w.Cwnd == 0) {
            w.Cwnd = (int)malloc(36);
            *(int*)(w.Cwnd + 32) = (int)hWnd;
        }
        return (CWnd*)w.Cwnd;
    }
    private static unsafe int WindowOf(CWnd* p) => *(int*)((nint)p + 32);
    internal static unsafe int Default(CWnd* p) {
        int* msg = (int*)AfxGetCurrentMessage();
        return CallWindowProcW((void*)0, (HWND__*)WindowOf(p), (uint)msg[1], (uint)msg[2], msg[3]);
    }
    internal static unsafe uint GetStyle(CWnd* p) => (uint)Windows[WindowOf(p)].Style;
    internal static unsafe int PreTranslateMessage(CWnd* p, tagMSG* pMsg) => 0;
    /// <summary>
    /// Returns the window that now has focus, whereas MFC's CWnd::SetFocus returns the window that
    /// had the focus before the call.
    /// </summary>
    internal static unsafe int SetFocus(CWnd* p) => FocusWindow = WindowOf(p);
    internal static unsafe int SetWindowText(CWnd* p, char* text) => SendMessageW(WindowOf(p), 12, 0, (int)text);
    internal static unsafe void Destruct(CWnd* p) {
        if (WindowOf(p) != 0) {
            DestroyWindow((HWND__*)WindowOf(p));
        }
    }
    internal static unsafe void Destruct(CListCtrl* p) => Destruct((CWnd*)p);
    internal static unsafe void Destruct(CEdit* p) => Destruct((CWnd*)p);
    internal static unsafe CRuntimeClass* GetCWndClass() {
        if (cwndRuntimeClass == (CRuntimeClass*)0) {
            // CRuntimeClass: the class name (ANSI), then the object size.
            cwndRuntimeClass = (CRuntimeClass*)malloc(16);
            byte* name = (byte*)malloc(8);
            (name[0], name[1], name[2], name[3]) = ((byte)'C', (byte)'W', (byte)'n', (byte)'d');
            (*(int*)cwndRuntimeClass, ((int*)cwndRuntimeClass)[1]) = ((int)name, 36);
        }
        return cwndRuntimeClass;
    }

    // CListCtrl and CTreeCtrl items: LVITEM and TVINSERTSTRUCT built in the low heap.
    private static unsafe int SendFields(void* control, uint msg, params int[] fields) {
        int* block = (int*)malloc((uint)fields.Length * 4);
        System.Runtime.InteropServices.Marshal.Copy(fields, 0, (IntPtr)block, fields.Length);
        int result = SendMessageW(WindowOf((CWnd*)control), msg, 0, (int)block);
        free(block);
        return result;
    }
    internal static unsafe int SetItem(CListCtrl* p, int nItem, int nSubItem, uint nMask, int lpszItem, int nImage, uint nState, uint nStateMask, int lParam) =>
        SendFields(p, 4172, (int)nMask, nItem, nSubItem, (int)nState, (int)nStateMask, lpszItem, 0, nImage, lParam);
    internal static unsafe int InsertItem(CListCtrl* p, uint nMask, int nItem, char* lpszItem, uint nState, uint nStateMask, int nImage, int lParam) =>
        SendFields(p, 4173, (int)nMask, nItem, 0, (int)nState, (int)nStateMask, (int)lpszItem, 0, nImage, lParam);
    internal static unsafe int SetItem(CTreeCtrl* p, _TREEITEM* hItem, uint nMask, int lpszItem, int nImage, int nSelectedImage, uint nState, uint nStateMask, int lParam) =>
        SendFields(p, 4415, (int)nMask, (int)hItem, (int)nState, (int)nStateMask, lpszItem, 0, nImage, nSelectedImage, 0, lParam);
    internal static unsafe _TREEITEM* InsertItem(CTreeCtrl* p, uint nMask, char* lpszItem, int nImage, int nSelectedImage, uint nState, uint nStateMask, int lParam, _TREEITEM* hParent, _TREEITEM* hInsertAfter) =>
        (_TREEITEM*)SendFields(p, 4402, (int)hParent, (int)hInsertAfter, (int)nMask, 0, (int)nState, (int)nStateMask, (int)lpszItem, 0, nImage, nSelectedImage, 0, lParam);

    /// <summary>CDialog::Create: a modeless dialog window for the object.</summary>
    internal static unsafe int Create(CDialog* p, char* lpszTemplateName, CWnd* pParentWnd) {
        // The template name is ignored, no controls are created from it and the result is always
        // 1, whereas MFC's CDialog::Create builds the window from the named dialog template and
        // returns 0 when that fails.
        int hWnd = CreateStandInWindow("#32770", 0, 0, pParentWnd == (CWnd*)0 ? 0 : WindowOf(pParentWnd), null);
        *(int*)((nint)p + 32) = hWnd;
        Windows[hWnd].Cwnd = (int)p;
        SendMessageW(hWnd, 272, 0, 0);
        return 1;
    }

    // ATL: CenterWindow and ExecuteDlgInit (there is no geometry and no DLGINIT data), UnsubclassWindow.
    internal static unsafe int CenterWindow(CDialogImplBaseT* p, HWND__* hWndCenter) => 1;
    internal static unsafe int ExecuteDlgInit(CDialogImplBaseT* p, int nIDDlgInit) => 1;
    /// <summary>
    /// bForce is ignored and the window procedure is set to null rather than restored, so the
    /// window is always detached; ATL's UnsubclassWindow restores the original procedure and,
    /// without bForce, returns null when another procedure has replaced its own.
    /// </summary>
    internal static unsafe IUnknown* UnsubclassWindow(CWindowImplBaseT* p, HWND__* bForce) {
        int hWnd = *(int*)((nint)p + 4);
        Windows[hWnd].Proc = null;
        (*(int*)((nint)p + 4), *(int*)((nint)p + 32)) = (0, 0);
        return (IUnknown*)hWnd;
    }
    /// <summary>CAxHostWindow's members released: the option key path and the external dispatch.</summary>
    internal static unsafe void ReleaseAll(CAxHostWindow* p) {
        Assign((CComBSTR*)((nint)p + 44 + 156), (char*)0);
        Assign((CComPtr*)((nint)p + 44 + 8), (IDispatch*)0);
    }
}
