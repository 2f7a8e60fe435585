// Stand-in for the web browser control, a host program that can't be had here: once hosted it
// makes the calls that a hosted control makes on its site, and records what each answered.
// COleControlSite::InvokeHelperV (cdm) hands a property to it.
using System.Collections.Generic;
using ATL;

internal partial class Module1
{
    internal static readonly List<string> BrowserControlProperties = new List<string>();

    internal static unsafe void cdm(COleControlSite* p, int dwDispID, ushort wFlags, ushort vtRet, void* pvRet, byte* pbParamInfo, sbyte* argList) =>
        BrowserControlProperties.Add(dwDispID + (pbParamInfo[0] == 8 ? " = " + new string(*(char**)argList) : ""));

    internal static unsafe List<string> HostStandInBrowserControl(CAxHostWindow* site, CHtmlControlSite* htmlSite, string content) {
        List<string> answers = new List<string>();
        short allow;
        answers.Add($"may show UI: {axf(site, &allow)}, {allow}; with no out pointer: {axf(site, (short*)0)}");
        char* keyPath;
        fixed (char* path = "Software\\NotePreview") {
            axg(site, path);
        }
        answers.Add($"option key path: {axh(site, &keyPath)}, {new string(keyPath)}");
        cch((int)keyPath);
        HWND__* window;
        answers.Add($"window: {axq(site, &window)}, {(int)window}; with no out pointer: {axq(site, (HWND__**)0)}");
        int* extent = stackalloc int[] { 2540, 1270, 0, 0 };
        baj((tagSIZE*)extent, (tagSIZE*)(extent + 2));
        answers.Add($"extent 2540x1270 HIMETRIC: {extent[2]}x{extent[3]} px");
        bak((tagSIZE*)(extent + 2), (tagSIZE*)extent);
        answers.Add($"back: {extent[0]}x{extent[1]} HIMETRIC");
        ayh(site, 1);
        answers.Add($"capture on: {ayg(site)} (window {CaptureWindow})");
        ayh(site, 0);
        answers.Add($"capture off: {ayg(site)}");
        ayj(site, 1);
        answers.Add($"focus on: {ayi(site)}");
        ayj(site, 0);
        answers.Add($"focus off: {ayi(site)}");
        answers.Add($"invalidate: {aym(site, (tagRECT*)0, 1)}, {ayn(site, (HRGN__*)0, 1)} ({InvalidatedCount} so far)");
        aze(site, 1);
        answers.Add($"lock in container: {*(int*)((nint)site + 100) & 128}");
        aze(site, 0);
        answers.Add($"unlock: {*(int*)((nint)site + 100) & 128}");
        byte* bstrParameter = stackalloc byte[] { 8, 0 };
        fixed (char* text = content) {
            foreach (int dispatchId in new[] { -516, -518, -517 }) {
                bty(htmlSite, dispatchId, 4, 0, (void*)0, bstrParameter, (sbyte*)&text);
            }
        }
        answers.Add("properties forwarded: " + string.Join("; ", BrowserControlProperties));
        return answers;
    }
}
