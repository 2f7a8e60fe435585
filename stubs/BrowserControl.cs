// Stand-in for the web browser control, a host program that can't be had here: once hosted it
// makes the calls that a hosted control makes on its site, and records what each answered.
// COleControlSite::InvokeHelperV hands a property to it.
using System.Collections.Generic;
using ATL;

internal partial class ConnectorModule
{
    internal static readonly List<string> BrowserControlProperties = new List<string>();

    /// <summary>
    /// Unlike MFC's COleControlSite::InvokeHelperV, which calls the control's IDispatch::Invoke and
    /// writes any result to pvRet, this stub only records the dispatch id, plus the string when the
    /// first parameter type is 8 (VT_BSTR); wFlags, vtRet and pvRet are ignored.
    /// </summary>
    internal static unsafe void InvokeHelperV(COleControlSite* p, int dwDispID, ushort wFlags, ushort vtRet, void* pvRet, byte* pbParamInfo, sbyte* argList) =>
        BrowserControlProperties.Add(dwDispID + (pbParamInfo[0] == 8 ? " = " + new string(*(char**)argList) : ""));

    internal static unsafe List<string> HostStandInBrowserControl(CAxHostWindow* site, CHtmlControlSite* htmlSite, string content) {
        List<string> answers = new List<string>();
        short allow;
        answers.Add($"may show UI: {get_AllowShowUI(site, &allow)}, {allow}; with no out pointer: {get_AllowShowUI(site, (short*)0)}");
        char* keyPath;
        fixed (char* path = "Software\\NotePreview") {
            put_OptionKeyPath(site, path);
        }
        answers.Add($"option key path: {get_OptionKeyPath(site, &keyPath)}, {new string(keyPath)}");
        SysFreeString((int)keyPath);
        HWND__* window;
        answers.Add($"window: {GetWindow(site, &window)}, {(int)window}; with no out pointer: {GetWindow(site, (HWND__**)0)}");
        int* extent = stackalloc int[] { 2540, 1270, 0, 0 };
        AtlHiMetricToPixel((tagSIZE*)extent, (tagSIZE*)(extent + 2));
        answers.Add($"extent 2540x1270 HIMETRIC: {extent[2]}x{extent[3]} px");
        AtlPixelToHiMetric((tagSIZE*)(extent + 2), (tagSIZE*)extent);
        answers.Add($"back: {extent[0]}x{extent[1]} HIMETRIC");
        SetCapture(site, 1);
        answers.Add($"capture on: {GetCapture(site)} (window {CaptureWindow})");
        SetCapture(site, 0);
        answers.Add($"capture off: {GetCapture(site)}");
        SetFocus(site, 1);
        answers.Add($"focus on: {GetFocus(site)}");
        SetFocus(site, 0);
        answers.Add($"focus off: {GetFocus(site)}");
        answers.Add($"invalidate: {InvalidateRect(site, (tagRECT*)0, 1)}, {InvalidateRgn(site, (HRGN__*)0, 1)} ({InvalidatedCount} so far)");
        LockContainer(site, 1);
        answers.Add($"lock in container: {*(int*)((nint)site + 100) & 128}");
        LockContainer(site, 0);
        answers.Add($"unlock: {*(int*)((nint)site + 100) & 128}");
        byte* bstrParameter = stackalloc byte[] { 8, 0 };
        fixed (char* text = content) {
            foreach (int dispatchId in new[] { -516, -518, -517 }) {
                InvokeHelperV(htmlSite, dispatchId, 4, 0, (void*)0, bstrParameter, (sbyte*)&text);
            }
        }
        answers.Add("properties forwarded: " + string.Join("; ", BrowserControlProperties));
        return answers;
    }
}
