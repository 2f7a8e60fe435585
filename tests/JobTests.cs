using System;
using System.IO;
using System.Linq;
using Evernote.EDAM.Type;
using EvernoteSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test gets a new connector, created as the host creates it, over a notebook folder of its own.</summary>
public unsafe class JobTests : IDisposable
{
    private readonly string root = Path.Combine(Path.GetTempPath(), "cloudnotes-test-" + Guid.NewGuid().ToString("N"));
    private CConnector* connector;
    private readonly int owner = Module1.CreateStandInWindow("HostFrame", 0, 0, 0, null);

    public JobTests() {
        Directory.CreateDirectory(Path.Combine(root, "Work", "Budget"));
        Directory.CreateDirectory(Path.Combine(root, "Work", "Minutes"));
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "note.enml"), "<en-note>budget</en-note>");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "Budget.pdf"), "%PDF budget");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "_scan"), "nameless");
        File.WriteAllText(Path.Combine(root, "Work", "Minutes", "minutes.txt"), "minutes");
        Environment.SetEnvironmentVariable("NOTE_SERVICE_FOLDER", root);
        Module1.UserInput.Clear();
        void* unknown;
        Assert.Equal(0, Module1.CreateInstance((void*)0, IUnknown(), &unknown));
        connector = (CConnector*)unknown;
    }

    public void Dispose() {
        Module1.ConnectorRelease(connector);
        Directory.Delete(root, true);
    }

    internal static _GUID* IUnknown() {
        byte* iid = (byte*)Module1.malloc(16);
        (iid[8], iid[15]) = (0xC0, 0x46);
        return (_GUID*)iid;
    }

    private CEvernoteWrapper* Wrapper => Module1.NoteStore(connector, (uint)owner);

    private static uint CString(string text) {
        ATL.CStringT* p = (ATL.CStringT*)Module1.malloc(4);
        Module1.SetCString(p, text);
        return (uint)p;
    }

    private string Open(params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            Module1.UserInput.Enqueue(step);
        }
        char* docId = (char*)0;
        int hr = Module1.RunCommand(connector, Module1.OpenCommand, (uint)owner, (char*)0, &docId);
        return hr == 0 ? new string(docId) : "hr " + hr;
    }

    [Fact]
    public void CreateConnector() {
        char* name;
        Assert.Equal(0, Module1.GetName(connector, &name));
        Assert.Equal("Cloud Notes", new string(name));
        void* other;
        Assert.Equal(-2147221232, Module1.CreateInstance((void*)1, IUnknown(), &other));
        Assert.Equal(-2147467261, Module1.CreateInstance((void*)0, IUnknown(), (void**)0));
        Assert.Equal(-2147467262, Module1.CreateInstance((void*)0, (_GUID*)Module1.malloc(16), &other));
    }

    [Fact]
    public void RegisterAndUnregister() {
        Assert.Equal(0, Module1.UpdateRegistry(1));
        string clsid = @"HKCR\CLSID\{6C1B3F2E-8A4D-4E7B-9B1C-2D5E7F9A0B34}";
        Assert.Equal(typeof(Module1).Assembly.Location, Module1.Registry[clsid + @"\InprocServer32"]["@"]);
        Assert.Equal("Apartment", Module1.Registry[clsid + @"\InprocServer32"]["ThreadingModel"]);
        Assert.Equal(clsid.Substring(11), Module1.Registry[@"HKCR\CloudNotes.Connector\CLSID"]["@"]);
        Assert.Equal(0, Module1.UpdateRegistry(0));
        Assert.Equal(new[] { @"HKCR\CLSID" }, Module1.Registry.Keys);
    }

    [Fact]
    public void NameAndMenu() {
        int count, id;
        char* title, text, tooltip;
        short toolbar, enabledWithoutDoc;
        DMSConnector.CallbackType type;
        uint big, small;
        Assert.Equal(0, Module1.GetMenu(connector, &count, &title));
        Assert.Equal((2, "Cloud Notes"), (count, new string(title)));
        Assert.Equal(0, Module1.GetMenuItem(connector, 1, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
        Assert.Equal((Module1.SaveCommand, "Save to Cloud Notes...", "Saves the document as a new note", (short)-1, (short)0), (id, new string(text), new string(tooltip), toolbar, enabledWithoutDoc));
        Assert.Equal(-2147467259, Module1.GetMenuItem(connector, 2, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
        Assert.Equal(-2147467259, Module1.GetMenuItem(connector, -1, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
    }

    [Fact]
    public void SettingsPage() {
        uint page = Module1.CreateSettingsPage(connector, (uint)owner);
        Assert.Equal(page, (uint)*(int*)(Module1.GetWindowLongW(page, -21) + 4));
        Assert.Equal(1, Module1.SendMessageW((int)page, 272, 0, 0));
        Assert.Equal((0, 0, 0), (Module1.ValidatePage(connector, page), Module1.ApplyPage(connector, page), Module1.CancelPage(connector, page)));
        Assert.Equal((0, 0, 0), (Module1.ValidatePage(connector, (uint)owner), Module1.ApplyPage(connector, (uint)owner), Module1.CancelPage(connector, (uint)owner)));
    }

    [Fact]
    public void SignInAndListNotes() {
        Notebook work = Module1.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).ListNotebooks().Single();
        Assert.Equal(new[] { "Budget", "Minutes" }, Module1.GetAllNotes(Wrapper, work).Select(n => n.Title));
        Note budget = Module1.GetNote(Wrapper, CString("Work/Budget"), true);
        Assert.Equal("<en-note>budget</en-note>", budget.Content);
        Assert.Equal("Work/Budget/Budget.pdf", Module1.FindResourceByName(Wrapper, budget, "BUDGET.PDF").Guid);
        Assert.Null(Module1.FindResourceByName(Wrapper, budget, "missing.pdf"));
        Assert.Null(Module1.FindResourceByName(Wrapper, budget, "_scan"));
        Assert.Equal("nameless", System.Text.Encoding.UTF8.GetString(Module1.FindResourceByName(Wrapper, budget, "Work/Budget/_scan").Data.Body));
    }

    [Fact]
    public void ListingPagesUntilTheTotal() {
        for (int note = 0; note < 60; note++) {
            Directory.CreateDirectory(Path.Combine(root, "Many", "note" + note.ToString("D2")));
        }
        Notebook many = Module1.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).ListNotebooks().First(n => n.Name == "Many");
        Assert.Equal(Enumerable.Range(0, 60).Select(n => "note" + n.ToString("D2")), Module1.GetAllNotes(Wrapper, many).Select(n => n.Title));
    }

    private (int Result, int Row, string Box, int Start, int End) Browse(params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            Module1.UserInput.Enqueue(step);
        }
        BrowseDialog* dialog = Module1.RunBrowseDialog(Wrapper, owner);
        StandInWindow box = Module1.Windows[*(int*)(*(int*)((nint)dialog + 172) + 32)];
        var seen = (*(int*)((nint)dialog + 160), *(int*)((nint)dialog + 176), box.Text, box.SelectionStart, box.SelectionEnd);
        Module1.FreeBrowseDialog(dialog);
        return seen;
    }

    [Fact]
    public void BrowseAndPick() {
        var doubleClick = Browse((1001, 515u, 1u, null));
        Assert.Equal((1, 1, "minutes.txt"), (doubleClick.Result, doubleClick.Row, doubleClick.Box));
        var enter = Browse((1001, 513u, 0u, null), (0, 256u, 13u, null));
        Assert.Equal((1, 0, "Budget.pdf"), (enter.Result, enter.Row, enter.Box));
        var cancel = Browse((0, 273u, 2u, null));
        Assert.Equal((2, -1), (cancel.Result, cancel.Row));
        BrowseDialog* dialog = Module1.RunBrowseDialog(Wrapper, owner);
        Assert.Equal(1, Module1.SendMessageW(*(int*)((nint)dialog + 4), 2, 0, 0)); // WM_DESTROY is handled
        Module1.FreeBrowseDialog(dialog);
    }

    [Fact]
    public void FileNameBoxSelectsAllOnTheFirstClickOnly() {
        var once = Browse((1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Assert.Equal((0, 10), (once.Start, once.End));
        var twice = Browse((1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Assert.Equal((10, 10), (twice.Start, twice.End));
    }

    [Fact]
    public void FileNameBoxTakesEnterUnlessReadOnly() {
        uint command = 0;
        int dialog = Module1.CreateStandInWindow("#32770", 0, 0, owner, (h, msg, wParam, lParam) => (int)(command = msg == 273 ? wParam : command));
        FileNameEdit* box = (FileNameEdit*)Module1.malloc(36);
        Module1.AttachControl((CWnd*)box, Module1.CreateStandInWindow("Edit", 1002, 0x800, dialog, null), Module1.GetMessageMap(box));
        int* enter = (int*)Module1.malloc(28);
        (enter[0], enter[1], enter[2]) = (*(int*)((nint)box + 32), 256, 13);
        Assert.Equal((0, 0u), (Module1.PreTranslateMessage(box, (tagMSG*)enter), command));
        Module1.Windows[enter[0]].Style = 0;
        Assert.Equal((1, 1u), (Module1.PreTranslateMessage(box, (tagMSG*)enter), command));
    }

    [Fact]
    public void WildcardsBecomeAnchoredPatterns() {
        Assert.Equal(@"^a.*\.txt$", Module1.WildcardToRegex("a*.txt"));
        Assert.Equal("^.*.$", Module1.WildcardToRegex("*?"));
        Assert.Equal(@"^\(1\)\+\ x$", Module1.WildcardToRegex("(1)+ x"));
        Assert.Equal("^$", Module1.WildcardToRegex(""));
    }

    [Fact]
    public void OpenAnAttachment() {
        char* title, file;
        DMSConnector.OpenMode mode;
        fixed (char* id = Open((1001, 515u, 0u, null)), unknown = "{none}") {
            Assert.Equal((0, "Budget"), (Module1.GetDocumentTitle(connector, id, &title), new string(title)));
            Assert.Equal(0, Module1.GetLocalFile(connector, id, &file));
            Assert.Equal("%PDF budget", File.ReadAllText(Module1.LocalPath(file)));
            Assert.Equal((0, 0), (Module1.GetOpenMode(connector, id, &mode), (int)mode));
            Assert.Equal(-2147024809, Module1.GetDocumentTitle(connector, unknown, &title));
            Assert.Equal(-2147024809, Module1.CloseDocument(connector, unknown));
            Assert.Equal(-2147467263, Module1.GetDocumentId(connector, file, &title));
        }
        Assert.StartsWith("{", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "BUDGET.pdf"), (0, 273u, 1u, null)));
        Assert.Equal("hr -2147467259", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "Budget.exe"), (0, 273u, 1u, null)));
        Assert.Equal("hr -2147467259", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "other.pdf"), (0, 273u, 1u, null)));
        Assert.Equal("hr 1", Open((0, 273u, 2u, null)));
    }

    [Fact]
    public void CloseDeletesTheLocalCopyOnRelease() {
        char* closedFile, keptFile;
        fixed (char* closed = Open((1001, 515u, 0u, null)), kept = Open((1001, 515u, 1u, null))) {
            Module1.GetLocalFile(connector, closed, &closedFile);
            Module1.GetLocalFile(connector, kept, &keptFile);
            Assert.Equal(0, Module1.CloseDocument(connector, closed));
        }
        Module1.ConnectorRelease(connector);
        Assert.False(Directory.Exists(Path.GetDirectoryName(Module1.LocalPath(closedFile))));
        Assert.True(File.Exists(Module1.LocalPath(keptFile)));
        Directory.Delete(Path.GetDirectoryName(Module1.LocalPath(keptFile)), true);
        void* unknown;
        Module1.CreateInstance((void*)0, IUnknown(), &unknown);
        connector = (CConnector*)unknown;
        Document* empty = (Document*)Module1.malloc(32);
        Module1.SetCString((ATL.CStringT*)((nint)empty + 16), "");
        Module1.DeleteLocalCopy(empty);
        Assert.True(Module1.IsEmpty((ATL.CSimpleStringT*)((nint)empty + 16)));
    }

    [Fact]
    public void SaveAsANewNote() {
        fixed (char* id = Open((1001, 515u, 0u, null))) {
            Module1.UserInput.Enqueue((1000, 0u, 0u, "Copy"));
            Module1.UserInput.Enqueue((0, 273u, 1u, null));
            Assert.Equal(0, Module1.RunCommand(connector, Module1.SaveCommand, (uint)owner, id, (char**)0));
            Module1.UserInput.Enqueue((0, 273u, 2u, null));
            Assert.Equal(1, Module1.RunCommand(connector, Module1.SaveCommand, (uint)owner, id, (char**)0));
            Assert.Equal(-2147024809, Module1.RunCommand(connector, 3, (uint)owner, id, (char**)0));
        }
        Resource stored = Module1.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).GetNote("Work/Copy", true).Resources.Single();
        Assert.Equal(("Budget.pdf", "application/pdf", "%PDF budget"), (stored.Attributes.FileName, stored.Mime, System.Text.Encoding.UTF8.GetString(stored.Data.Body)));
        Assert.Equal(3, Directory.GetDirectories(Path.Combine(root, "Work")).Length);
        Assert.Equal("text/plain", Module1.GetMimeType(Module1.GetMimeTypes(), ".TXT"));
        Assert.Equal("application/octet-stream", Module1.GetMimeType(Module1.GetMimeTypes(), ".xyz"));
    }

    [Fact]
    public void PreviewANote() {
        Module1.BrowserControlProperties.Clear();
        var answers = Module1.PreviewNote(Wrapper, CString("Work/Budget"), owner);
        Assert.Equal("may show UI: 0, -1; with no out pointer: -2147467261", answers[0]);
        Assert.Equal("option key path: 0, Software\\NotePreview", answers[1]);
        Assert.Equal(new[] { "extent 2540x1270 HIMETRIC: 96x48 px", "back: 2540x1270 HIMETRIC" }, answers.Skip(3).Take(2));
        Assert.Equal(new[] { "capture off: 1", "focus on: 0", "focus off: 1" }, answers.Skip(6).Take(3));
        Assert.Equal(new[] { "lock in container: 128", "unlock: 0", "properties forwarded: -517 = <en-note>budget</en-note>" }, answers.Skip(10));
        Assert.DoesNotContain(int.Parse(answers[2].Split(',', ';')[1]), Module1.Windows.Keys); // the host window is destroyed
    }

    [Fact]
    public void SiteFlagsKeepTheOtherBits() {
        ATL.CAxHostWindow* site = (ATL.CAxHostWindow*)Module1.malloc(256);
        (*(int*)((nint)site + 100), *(int*)((nint)site + 108)) = (-1, -1);
        Module1.SetFocus(site, 0);
        Module1.SetCapture(site, 0);
        Module1.LockContainer(site, 0);
        Assert.Equal((~128, ~48), (*(int*)((nint)site + 100), *(int*)((nint)site + 108)));
        Assert.Equal((1, 1), (Module1.GetCapture(site), Module1.GetFocus(site)));
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => Module1.AtlHiMetricToPixel((tagSIZE*)0, (tagSIZE*)site));
    }
}
