using System.Collections.Generic;
using ATL;
using Evernote.EDAM.Type;

internal partial class ConnectorModule
{
    /// <summary>
    /// Previews a note in the web browser control: CWebBrowser2 on a CHtmlControlSite, inside an
    /// ATL host window of 256 bytes (+4 its window, +32 the previous window procedure, +44 the
    /// CAxHostWindow site whose flags lie at +100, +104, +108 and +124 from it, its option key
    /// path at +156 from it, which is the host's +200 that DestroyOrDetachWindow reads as flags).
    /// Returns what the hosted control's calls on its site answered.
    /// </summary>
    internal static unsafe List<string> PreviewNote(CEvernoteWrapper* wrapper, uint cachedNote, int hWndParent) {
        Note note = GetNote(wrapper, cachedNote, true);
        int host = (int)malloc(256), browser = (int)malloc(36), htmlSite = (int)malloc(64);
        *(int*)(host + 4) = CreateStandInWindow("AtlAxWin", 0, 0, hWndParent, null);
        *(int*)(host + 44 + 124) = 64; // the control may show its UI
        *(int*)(browser + 32) = CreateStandInWindow("Shell Embedding", 0, 0, *(int*)(host + 4), null);
        List<string> answers = HostStandInBrowserControl((CAxHostWindow*)(host + 44), (CHtmlControlSite*)htmlSite, note.Content);
        Destruct((CWebBrowser2*)browser);
        FinalRelease((eg*)host); // first: the option key path at +200 would read as DestroyOrDetachWindow's flags
        DestroyOrDetachWindow((CAxHostWindow*)host);
        Destruct((bn*)host);
        free(host);
        free(browser);
        free(htmlSite);
        return answers;
    }
}
