/*
 * Builds, runs and frees the browse dialog through which the user picks an attachment.
 * RunBrowseDialog allocates the 196-byte record, creates the dialog window with its tree, list and
 * box controls, and blocks in a modal loop. During that loop BrowseDialogProc fills the dialog on
 * WM_INITDIALOG and ends it on a row pick or a command. FillBrowseDialog builds the filter list
 * before it asks MatchesFilters which attachments become rows, so the filters must exist first.
 * The caller reads the result, the picked row and the box text from the record, and must then call
 * FreeBrowseDialog.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using ATL;
using Evernote.EDAM.Type;
using EvernoteSharp;

/// <summary>
/// The browse dialog: +4 its window, +160 its result, +164 the owner it centers on, +168 the list
/// (ListCtrlEx), +172 the file-name box (FileNameEdit), +176 the row picked through
/// RowPickedMessage, +180 the first node of its filter list (next, previous, Filter: pattern
/// CString), +184 one record a row (note guid CString, attachment name CString), +188 the row
/// count, +192 the notebook tree. The controls are MFC objects of 36 bytes, m_hWnd at +32.
/// </summary>
internal partial class ConnectorModule
{
    /// <summary>
    /// RegisterWindowMessageW gives the same id for the same string within a session, so any code
    /// that registers this name posts a message the dialog procedure recognizes.
    /// </summary>
    internal static readonly uint RowPickedMessage = RegisterWindowMessageW("ListCtrlEx row picked");
    private static unsafe AFX_MSGMAP* listCtrlExMessageMap, fileNameEditMessageMap;

    /// <summary>
    /// GetNextItem from -1 with flag 2 (LVNI_SELECTED) searches from the top, giving the first
    /// selected row, or -1 when none is selected.
    /// </summary>
    internal static unsafe int GetSelectedRow(ListCtrlEx* p) => GetNextItem((CListCtrl*)p, -1, 2);

    /// <summary>Enter in the file-name box accepts the dialog as its OK button does.</summary>
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static unsafe bool OnEnterKey(FileNameEdit* p) {
        // Starts from the box's m_hWnd at +32, takes its parent window, wraps it with FromHandle
        // and reads that object's m_hWnd. It then sends WM_COMMAND with IDOK, which reaches
        // OnCloseCmd just as the OK button would. Returning true marks the key as consumed.
        SendMessageW((HWND__*)*(int*)((nint)FromHandle(GetParent((HWND__*)*(int*)((nint)p + 32))) + 32), 273u, 1u, 0);
        return true;
    }

    /// <summary>
    /// Built on first use and cached in the static field. Each entry is a triple of message, code
    /// and handler: a reflected notification with code -3, then WM_GETDLGCODE (135) and WM_KEYDOWN
    /// (256), so that the list itself receives keys such as Enter.
    /// </summary>
    internal static unsafe AFX_MSGMAP* GetListCtrlExMessageMap() => listCtrlExMessageMap != (AFX_MSGMAP*)0 ? listCtrlExMessageMap : listCtrlExMessageMap = MessageMap(
        48206, -3, (nint)(delegate*<ListCtrlEx*, tagNMHDR*, int*, void>)&OnDoubleClick,
        135, 0, (nint)(delegate*<ListCtrlEx*, uint>)&OnGetDlgCode,
        256, 0, (nint)(delegate*<ListCtrlEx*, uint, uint, uint, void>)&OnKeyDown);

    internal static unsafe AFX_MSGMAP* GetFileNameEditMessageMap() => fileNameEditMessageMap != (AFX_MSGMAP*)0 ? fileNameEditMessageMap : fileNameEditMessageMap = MessageMap(
        513, 0, (nint)(delegate*<FileNameEdit*, uint, CPoint, void>)&OnLButtonDown,
        0, 0, (nint)(delegate*<FileNameEdit*, tagMSG*, int>)&PreTranslateMessage);

    /// <summary>Creates the dialog and its controls and runs it; the caller reads the result and frees it.</summary>
    internal static unsafe BrowseDialog* RunBrowseDialog(CEvernoteWrapper* wrapper, int hWndOwner) {
        // 196 bytes covers every field up to the tree pointer at +192. The picked row starts at
        // -1, meaning none, which OpenAttachment tests before it falls back to the list selection.
        BrowseDialog* p = (BrowseDialog*)malloc(196);
        int hDlg = CreateStandInWindow("#32770", 0, 0, hWndOwner, (h, msg, wParam, lParam) => BrowseDialogProc(p, wrapper, h, msg, wParam, lParam));
        (*(int*)((nint)p + 4), *(int*)((nint)p + 164), *(int*)((nint)p + 176)) = (hDlg, hWndOwner, -1);
        int* tree = (int*)malloc(36), list = (int*)malloc(36), box = (int*)malloc(36);
        // tree[8] is byte +32, the m_hWnd slot of a 36-byte control. The tree is given no message
        // map, unlike the list and the box.
        tree[8] = CreateStandInWindow("SysTreeView32", 1000, 0, hDlg, null);
        // Control ids 1001 for the list and 1002 for the box are the ids that queued user input
        // addresses.
        AttachControl((CWnd*)list, CreateStandInWindow("SysListView32", 1001, 0, hDlg, null), GetMessageMap((ListCtrlEx*)list));
        AttachControl((CWnd*)box, CreateStandInWindow("Edit", 1002, 0, hDlg, null), GetMessageMap((FileNameEdit*)box));
        (*(int*)((nint)p + 168), *(int*)((nint)p + 172), *(int*)((nint)p + 192)) = ((int)list, (int)box, (int)tree);
        *(int*)((nint)p + 160) = RunModalLoop(hDlg);
        return p;
    }

    private static unsafe int BrowseDialogProc(BrowseDialog* p, CEvernoteWrapper* wrapper, int hWnd, uint msg, uint wParam, int lParam) {
        int result = 0;
        // 272 is WM_INITDIALOG, the point at which the filters, tree and rows are filled.
        if (msg == 272) {
            FillBrowseDialog(p, wrapper);
        } else if (msg == RowPickedMessage) {
            *(int*)((nint)p + 176) = (int)wParam;
            // wParam is the row index, and each record is 8 bytes with the name CString at +4. For
            // example, row 1 copies the CString at records + 12 into the box, and the dialog then
            // ends with 1.
            SetText((FileNameEdit*)*(int*)((nint)p + 172), (CStringT*)(*(int*)((nint)p + 184) + wParam * 8 + 4));
            return EndDialog((CDialogImpl*)p, 1);
        } else if (msg == 273) {
            // For WM_COMMAND (273), the low word of wParam is the command id, such as IDOK or
            // IDCANCEL.
            return OnCloseCmd(p, 0, (ushort)wParam, (HWND__*)0, &result);
        }
        // Any other message goes to the ATL message map; a message it leaves unhandled returns 0.
        return ProcessWindowMessage((CDialogImpl*)p, (HWND__*)hWnd, msg, wParam, lParam, &result, 0) != 0 ? result : 0;
    }

    /// <summary>Filters from the MIME table; the notebooks in the tree; a row for each attachment whose name matches a filter.</summary>
    private static unsafe void FillBrowseDialog(BrowseDialog* p, CEvernoteWrapper* wrapper) {
        // Each node is prepended, so the list runs in the reverse of the dictionary's order. A
        // node holds next at +0 and the pattern CString at +8, for example "*.pdf".
        foreach (string extension in Target((gcroot<Dictionary<string, string>>*)GetMimeTypes()).Keys) {
            int* node = (int*)malloc(12);
            (node[0], *(int*)((nint)p + 180)) = (*(int*)((nint)p + 180), (int)node);
            SetCString((CStringT*)(node + 2), "*" + extension);
        }
        List<(string Note, string Name)> rows = new List<(string, string)>();
        foreach (Notebook notebook in Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).ListNotebooks()) {
            List<Note> notes = GetAllNotes(wrapper, notebook);
            fixed (char* name = notebook.Name) {
                char* text = SysAllocString(name);
                // Every notebook is inserted at the root and last in order (TVI_ROOT, TVI_LAST),
                // and its item data is the count of its notes.
                SetItemData((CTreeCtrl*)*(int*)((nint)p + 192), InsertItem((CTreeCtrl*)*(int*)((nint)p + 192), text, 0, 0, (_TREEITEM*)0xFFFF0000, (_TREEITEM*)0xFFFF0002), (uint)notes.Count);
                SysFreeString((int)text);
            }
            foreach (Note note in notes) {
                foreach (Resource resource in note.Resources) {
                    string name = GetResourceName(wrapper, resource);
                    // Attachments whose names match no filter get no row, so they cannot be picked
                    // from the list.
                    if (MatchesFilters(p, name)) {
                        rows.Add((note.Guid, name));
                    }
                }
            }
        }
        // Each record holds two CStrings: the note guid and the attachment name. When there are no
        // rows the allocation has size 0 and the loop below does nothing.
        int records = (int)malloc((uint)rows.Count * 8);
        (*(int*)((nint)p + 184), *(int*)((nint)p + 188)) = (records, rows.Count);
        for (int row = 0; row < rows.Count; row++) {
            SetCString((CStringT*)(records + row * 8), rows[row].Note);
            SetCString((CStringT*)(records + row * 8 + 4), rows[row].Name);
            // The list's text is the name CString's own character buffer; the item data is the
            // record's address, which is also the guid CString.
            InsertItem((CListCtrl*)*(int*)((nint)p + 168), row, (char*)*(int*)(records + row * 8 + 4), 0);
            SetItemData((CListCtrl*)*(int*)((nint)p + 168), row, (uint)(records + row * 8));
        }
    }

    /// <summary>Whether a file name matches one of the dialog's wildcard filters, in any case.</summary>
    internal static unsafe bool MatchesFilters(BrowseDialog* p, string name) {
        // The first int stays unset; Dereference reads the pattern of the node held in the second
        // int.
        int* position = stackalloc int[2]; // the list, the node
        for (position[1] = *(int*)((nint)p + 180); position[1] != 0; position[1] = *(int*)position[1]) {
            // The wildcard becomes a regex matched case-insensitively, so "budget.PDF" matches
            // "*.pdf".
            if (Regex.IsMatch(name, WildcardToRegex(CStringText((CStringT*)Dereference((FilterListIterator*)position))), RegexOptions.IgnoreCase)) {
                return true;
            }
        }
        return false;
    }

    internal static unsafe void FreeBrowseDialog(BrowseDialog* p) {
        // The loop reads the row count from the record at +188, the same count FillBrowseDialog
        // stored beside the records.
        int records = *(int*)((nint)p + 184);
        for (int row = 0; row < *(int*)((nint)p + 188); row++) {
            Destruct((CStringT*)(records + row * 8));
            Destruct((CStringT*)(records + row * 8 + 4));
        }
        free(records);
        // Each node's next pointer is saved before the node is freed, because the node's memory is
        // gone after free.
        for (int node = *(int*)((nint)p + 180), next; node != 0; node = next) {
            next = *(int*)node;
            Destruct((CStringT*)(node + 8));
            free(node);
        }
        // The control objects are destructed before the dialog window is destroyed; their memory
        // is freed afterwards.
        Destruct((ListCtrlEx*)*(int*)((nint)p + 168));
        Destruct((FileNameEdit*)*(int*)((nint)p + 172));
        Destruct((CWnd*)*(int*)((nint)p + 192));
        DestroyWindow((HWND__*)*(int*)((nint)p + 4));
        free(*(int*)((nint)p + 168));
        free(*(int*)((nint)p + 172));
        free(*(int*)((nint)p + 192));
        free(p);
    }
}
