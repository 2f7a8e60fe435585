// Stand-in for user32, gdi32, kernel32, advapi32 and shlwapi: a table of windows keyed by small
// handles, with the state of the list, tree and edit controls; a modal loop that takes the
// user's input from a queue the caller fills; an in-memory registry; the file calls on real
// files. It is no window system: nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal delegate int WindowProc(int hWnd, uint msg, uint wParam, int lParam);

/// <summary>One window of the stand-in.</summary>
internal sealed class StandInWindow
{
    internal string Class, Text = "";
    internal int Parent, Id, Style, UserData, Cwnd, SelectionStart, SelectionEnd, Result = -1;
    internal bool Ended;
    internal WindowProc Proc;
    internal unsafe AFX_MSGMAP* MessageMap;
    internal readonly List<(string Text, int State, int Data)> Items = new List<(string, int, int)>();
}

internal partial class ConnectorModule
{
    internal static readonly Dictionary<int, StandInWindow> Windows = new Dictionary<int, StandInWindow>();
    /// <summary>The user's input for the next modal loop: control id (0: the focused window), message, wParam, text.</summary>
    internal static readonly Queue<(int Control, uint Message, uint WParam, string Text)> UserInput = new Queue<(int, uint, uint, string)>();
    internal static int FocusWindow, CaptureWindow, InvalidatedCount;
    private static int nextWindowHandle = 0x100;
    private static List<string> registeredMessages; // made on first use: RowPickedMessage is registered while the class starts

    internal static int CreateStandInWindow(string className, int id, int style, int parent, WindowProc proc) {
        Windows[++nextWindowHandle] = new StandInWindow { Class = className, Id = id, Style = style, Parent = parent, Proc = proc };
        return nextWindowHandle;
    }
    internal static int GetDlgItem(int hDlg, int id) => Windows.First(w => w.Value.Parent == hDlg && w.Value.Id == id).Key;
    internal static uint RegisterWindowMessageW(string name) {
        if (!(registeredMessages = registeredMessages ?? new List<string>()).Contains(name)) {
            registeredMessages.Add(name);
        }
        return (uint)(0xC000 + registeredMessages.IndexOf(name));
    }

    internal static unsafe int SendMessageW(HWND__* hWnd, uint msg, uint wParam, int lParam) {
        StandInWindow w = Windows[(int)hWnd];
        int* item = (int*)lParam;
        switch (msg) {
            case 12: // WM_SETTEXT
                w.Text = new string((char*)lParam);
                return 1;
            case 177: // EM_SETSEL
                w.SelectionStart = (int)wParam;
                w.SelectionEnd = lParam < 0 ? w.Text.Length : lParam;
                return 1;
            case 183: // EM_SCROLLCARET
                return 1;
            case 207: // EM_SETREADONLY
                w.Style = wParam != 0 ? w.Style | 0x800 : w.Style & ~0x800;
                return 1;
            case 4108: // LVM_GETNEXTITEM: the next row after wParam with all the state bits of lParam
                for (int row = (int)wParam + 1; row < w.Items.Count; row++) {
                    if ((w.Items[row].State & lParam) == lParam) {
                        return row;
                    }
                }
                return -1;
            case 4173: // LVM_INSERTITEMW (LVITEM: mask, row, subitem, state...)
                w.Items.Insert(Math.Min(item[1], w.Items.Count), (null, 0, 0));
                return SetItem(w, Math.Min(item[1], w.Items.Count - 1), item[0], item + 3, 5);
            case 4402: // TVM_INSERTITEMW (parent, insert after, TVITEM: mask, item, state...); the handle is the row plus one
                w.Items.Add((null, 0, 0));
                return SetItem(w, w.Items.Count - 1, item[2], item + 4, 7) + 1;
            case 4172: // LVM_SETITEMW
                return SetItem(w, item[1], item[0], item + 3, 5) >= 0 ? 1 : 0;
            case 4415: // TVM_SETITEMW
                return SetItem(w, item[1] - 1, item[0], item + 2, 7) >= 0 ? 1 : 0;
        }
        return w.Proc != null ? w.Proc((int)hWnd, msg, wParam, lParam) : CallWindowProcW((void*)0, hWnd, msg, wParam, lParam);
    }
    internal static unsafe int SendMessageW(int hWnd, uint msg, uint wParam, int lParam) => SendMessageW((HWND__*)hWnd, msg, wParam, lParam);

    /// <summary>Sets a row from LVITEM or TVITEM: state, state mask and text follow each other; the data lies dataIndex ints after the state.</summary>
    private static unsafe int SetItem(StandInWindow w, int row, int mask, int* state, int dataIndex) {
        (string text, int oldState, int data) = w.Items[row];
        w.Items[row] = ((mask & 1) != 0 ? new string((char*)state[2]) : text, (mask & 8) != 0 ? (oldState & ~state[1]) | (state[0] & state[1]) : oldState,
            (mask & 4) != 0 ? state[dataIndex] : data);
        return row;
    }

    /// <summary>The only window procedure a number can name here is the default one of the window's class.</summary>
    internal static unsafe int CallWindowProcW(void* proc, HWND__* hWnd, uint msg, uint wParam, int lParam) {
        StandInWindow w = Windows[(int)hWnd];
        switch (msg) {
            case 135: // WM_GETDLGCODE: edits and lists want arrows and characters, not Enter
                return 0x81;
            case 513: // WM_LBUTTONDOWN: focus; a list row (wParam) is selected, an edit's caret goes to the end
            case 515: // WM_LBUTTONDBLCLK: the same, then the list tells its parent (reflected to itself)
                FocusWindow = (int)hWnd;
                w.SelectionStart = w.SelectionEnd = w.Text.Length;
                for (int row = 0; row < w.Items.Count; row++) {
                    w.Items[row] = (w.Items[row].Text, row == wParam ? 3 : 0, w.Items[row].Data);
                }
                if (msg == 515 && w.Class == "SysListView32") {
                    int* header = (int*)malloc(12); // NMHDR: from, id, NM_DBLCLK
                    (header[0], header[1], header[2]) = ((int)hWnd, w.Id, -3);
                    SendMessageW(hWnd, 48206, (uint)w.Id, (int)header);
                    free(header);
                }
                return 0;
        }
        return 0;
    }

    internal static unsafe HWND__* GetParent(HWND__* hWnd) => (HWND__*)Windows[(int)hWnd].Parent;
    internal static int GetFocus() => FocusWindow;
    internal static unsafe int SetCapture(HWND__* hWnd) => CaptureWindow = (int)hWnd;
    internal static int ReleaseCapture() => CaptureWindow = 0;
    internal static unsafe int InvalidateRect(HWND__* hWnd, tagRECT* rect, int erase) => ++InvalidatedCount;
    internal static unsafe int InvalidateRgn(HWND__* hWnd, HRGN__* region, int erase) => ++InvalidatedCount;
    internal static unsafe int DestroyWindow(HWND__* hWnd) {
        foreach (int child in Windows.Where(w => w.Value.Parent == (int)hWnd).Select(w => w.Key).ToList()) {
            DestroyWindow((HWND__*)child);
        }
        return Windows.Remove((int)hWnd) ? 1 : 0;
    }
    internal static unsafe int GetWindowLongW(uint hWnd, int index) => Windows.TryGetValue((int)hWnd, out StandInWindow w) ? w.UserData : 0;
    internal static int SetWindowLongW(int hWnd, int index, int value) => Windows[hWnd].UserData = value;
    internal static int EndDialog(int hDlg, int result) {
        Windows[hDlg].Ended = true;
        Windows[hDlg].Result = result;
        return 1;
    }
    internal static unsafe int EndDialog(HWND__* hDlg, int result) => EndDialog((int)hDlg, result);

    /// <summary>
    /// Runs a dialog until it ends or the user's input runs out (then -1): WM_INITDIALOG, then each
    /// input through the target's PreTranslateMessage and, for Enter and Escape, the dialog
    /// manager: a control that does not want all keys (WM_GETDLGCODE) turns them into IDOK/IDCANCEL.
    /// </summary>
    internal static unsafe int RunModalLoop(int hDlg) {
        FocusWindow = Windows.FirstOrDefault(w => w.Value.Parent == hDlg).Key;
        SendMessageW(hDlg, 272, 0, 0);
        int* msg = (int*)malloc(28);
        while (!Windows[hDlg].Ended && UserInput.Count > 0) {
            (int control, uint message, uint wParam, string text) = UserInput.Dequeue();
            int target = message == 273 ? hDlg : control == 0 ? FocusWindow : GetDlgItem(hDlg, control);
            (msg[0], msg[1], msg[2]) = (target, (int)message, (int)wParam);
            if (text != null) {
                Windows[target].Text = text;
            } else if (PreTranslate(target, (tagMSG*)msg) == 0) {
                if (message == 256 && (wParam == 13 || wParam == 27) && (SendMessageW(target, 135, wParam, (int)msg) & 4) == 0) {
                    SendMessageW(hDlg, 273, wParam == 13 ? 1u : 2u, 0);
                } else {
                    SendMessageW(target, message, wParam, 0);
                }
            }
        }
        free(msg);
        return Windows[hDlg].Ended ? Windows[hDlg].Result : -1;
    }

    internal static unsafe HDC__* GetDC(HWND__* hWnd) => (HDC__*)1;
    internal static unsafe int ReleaseDC(HWND__* hWnd, HDC__* dc) => 1;
    internal static unsafe int GetDeviceCaps(HDC__* dc, int index) => 96;
    internal static int MulDiv(int number, int numerator, int denominator) =>
        denominator == 0 ? -1 : (int)Math.Round((double)number * numerator / denominator, MidpointRounding.AwayFromZero);
    internal static unsafe char* CharNextW(char* p) => *p == '\0' ? p : char.IsHighSurrogate(*p) && char.IsLowSurrogate(p[1]) ? p + 2 : p + 1;
    internal static unsafe char* PathFindExtensionW(char* path) => FindExtension(path);
    internal static unsafe int PathRemoveExtensionW(char* path) {
        *PathFindExtensionW(path) = '\0';
        return 1;
    }
    internal static unsafe string LocalPath(char* path) => new string(path).Replace('\\', Path.DirectorySeparatorChar);
    internal static unsafe int DeleteFileW(char* path) {
        File.Delete(LocalPath(path));
        return 1;
    }
    internal static unsafe int RemoveDirectoryW(char* path) {
        Directory.Delete(LocalPath(path));
        return 1;
    }

    // The registry: each key's path (from its root, case-insensitive) with its named values.
    internal static readonly SortedDictionary<string, SortedDictionary<string, object>> Registry =
        new SortedDictionary<string, SortedDictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    internal const int HKEY_CLASSES_ROOT = unchecked((int)0x80000000);
    private static readonly Dictionary<int, string> openKeys = new Dictionary<int, string> { { HKEY_CLASSES_ROOT, "HKCR" } };
    internal static unsafe int RegCreateKeyW(int hKey, char* subKey, int* result) {
        string path = openKeys[hKey] + "\\" + new string(subKey);
        if (!Registry.ContainsKey(path)) {
            Registry[path] = new SortedDictionary<string, object>();
        }
        openKeys[*result = openKeys.Keys.Max() + 1] = path;
        return 0;
    }
    internal static unsafe int RegDeleteTreeW(int hKey, char* subKey) {
        string path = openKeys[hKey] + "\\" + new string(subKey);
        foreach (string key in Registry.Keys.Where(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)).ToList()) {
            Registry.Remove(key);
        }
        return 0;
    }
    internal static unsafe int RegSetValueExW(int hKey, char* name, uint reserved, uint type, byte* data, uint size) {
        byte[] bytes = new byte[size];
        System.Runtime.InteropServices.Marshal.Copy((IntPtr)data, bytes, 0, (int)size);
        object value = bytes;
        if (type == 1 || type == 7) { // REG_SZ, REG_MULTI_SZ
            value = new string((char*)data, 0, (int)size / 2 - 1).TrimEnd('\0').Replace('\0', '|');
        }
        Registry[openKeys[hKey]][name == (char*)0 ? "@" : new string(name)] = value;
        return 0;
    }
    internal static int RegCloseKey(uint hKey) => openKeys.Remove((int)hKey) ? 0 : 6;
}
