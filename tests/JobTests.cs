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
    /// <summary>
    /// A unique folder for each test instance, so no test sees another test's notes.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "cloudnotes-test-" + Guid.NewGuid().ToString("N"));
    private CConnector* connector;
    private readonly int owner = ConnectorModule.CreateStandInWindow("HostFrame", 0, 0, 0, null);

    public JobTests() {
        // The folders become the data: Work is the only notebook, and Budget and Minutes are its
        // notes. note.enml gives Budget its content, and the other files become its attachments.
        Directory.CreateDirectory(Path.Combine(root, "Work", "Budget"));
        Directory.CreateDirectory(Path.Combine(root, "Work", "Minutes"));
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "note.enml"), "<en-note>budget</en-note>");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "Budget.pdf"), "%PDF budget");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "_scan"), "nameless");
        File.WriteAllText(Path.Combine(root, "Work", "Minutes", "minutes.txt"), "minutes");
        Environment.SetEnvironmentVariable("NOTE_SERVICE_FOLDER", root);
        // UserInput is static, so input that an earlier test's dialog left unread would otherwise
        // feed the first modal loop of this test.
        ConnectorModule.UserInput.Clear();
        void* unknown;
        // A zero first argument succeeds with 0 and hands back the new connector through unknown.
        Assert.Equal(0, ConnectorModule.CreateInstance((void*)0, IUnknown(), &unknown));
        connector = (CConnector*)unknown;
    }

    public void Dispose() {
        // This releases the connector the test holds. CloseDeletesTheLocalCopyOnRelease puts in a
        // fresh connector after its own release, so this call never meets a connector that is
        // already released.
        ConnectorModule.ConnectorRelease(connector);
        Directory.Delete(root, true);
    }

    internal static _GUID* IUnknown() {
        byte* iid = (byte*)ConnectorModule.malloc(16);
        (iid[8], iid[15]) = (0xC0, 0x46);
        return (_GUID*)iid;
    }

    /// <summary>
    /// The wrapper is fetched again through the connector on each access. Its offset 8 holds the
    /// managed NoteStoreWrapper that Target unwraps.
    /// </summary>
    private CEvernoteWrapper* Wrapper => ConnectorModule.NoteStore(connector, (uint)owner);

    private static uint CString(string text) {
        // SetCString fills a 4-byte block. Its address goes out as a uint, the form GetNote takes
        // a note path in.
        ATL.CStringT* p = (ATL.CStringT*)ConnectorModule.malloc(4);
        ConnectorModule.SetCString(p, text);
        return (uint)p;
    }

    /// <summary>
    /// The input is queued first, because RunCommand runs the modal loop at once. A success returns
    /// the new document id, and a failure returns "hr " plus the code, so asserts compare either
    /// one as a string.
    /// </summary>
    private string Open(params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            ConnectorModule.UserInput.Enqueue(step);
        }
        char* docId = (char*)0;
        int hr = ConnectorModule.RunCommand(connector, ConnectorModule.OpenCommand, (uint)owner, (char*)0, &docId);
        return hr == 0 ? new string(docId) : "hr " + hr;
    }

    [Fact]
    public void CreateConnector() {
        char* name;
        Assert.Equal(0, ConnectorModule.GetName(connector, &name));
        Assert.Equal("Cloud Notes", new string(name));
        void* other;
        // CreateInstance refuses a non-null first argument, a null out pointer, and a freshly
        // allocated id that IUnknown() did not fill.
        Assert.Equal(-2147221232, ConnectorModule.CreateInstance((void*)1, IUnknown(), &other));
        Assert.Equal(-2147467261, ConnectorModule.CreateInstance((void*)0, IUnknown(), (void**)0));
        Assert.Equal(-2147467262, ConnectorModule.CreateInstance((void*)0, (_GUID*)ConnectorModule.malloc(16), &other));
    }

    [Fact]
    public void RegisterAndUnregister() {
        Assert.Equal(0, ConnectorModule.UpdateRegistry(1));
        string clsid = @"HKCR\CLSID\{6C1B3F2E-8A4D-4E7B-9B1C-2D5E7F9A0B34}";
        // Registration writes the assembly path as the default value (@) of InprocServer32, next
        // to the threading model.
        Assert.Equal(typeof(ConnectorModule).Assembly.Location, ConnectorModule.Registry[clsid + @"\InprocServer32"]["@"]);
        Assert.Equal("Apartment", ConnectorModule.Registry[clsid + @"\InprocServer32"]["ThreadingModel"]);
        // Substring(11) cuts off the HKCR\CLSID\ prefix. What remains is the braced class id that
        // the ProgID's CLSID key names.
        Assert.Equal(clsid.Substring(11), ConnectorModule.Registry[@"HKCR\CloudNotes.Connector\CLSID"]["@"]);
        Assert.Equal(0, ConnectorModule.UpdateRegistry(0));
        // After unregistering, only the HKCR\CLSID parent key is left, and the class and ProgID
        // trees are gone.
        Assert.Equal(new[] { @"HKCR\CLSID" }, ConnectorModule.Registry.Keys);
    }

    [Fact]
    public void NameAndMenu() {
        int count, id;
        char* title, text, tooltip;
        short toolbar, enabledWithoutDoc;
        DMSConnector.CallbackType type;
        uint big, small;
        Assert.Equal(0, ConnectorModule.GetMenu(connector, &count, &title));
        Assert.Equal((2, "Cloud Notes"), (count, new string(title)));
        // Index 1 is the Save command, with toolbar -1 and enabledWithoutDoc 0. An index past the
        // end and a negative index get the same failure code.
        Assert.Equal(0, ConnectorModule.GetMenuItem(connector, 1, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
        Assert.Equal((ConnectorModule.SaveCommand, "Save to Cloud Notes...", "Saves the document as a new note", (short)-1, (short)0), (id, new string(text), new string(tooltip), toolbar, enabledWithoutDoc));
        Assert.Equal(-2147467259, ConnectorModule.GetMenuItem(connector, 2, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
        Assert.Equal(-2147467259, ConnectorModule.GetMenuItem(connector, -1, &id, &text, &tooltip, &toolbar, &type, &big, &small, &enabledWithoutDoc));
    }

    [Fact]
    public void SettingsPage() {
        uint page = ConnectorModule.CreateSettingsPage(connector, (uint)owner);
        // The page window's user data points to an object whose int at offset 4 is the page handle
        // itself.
        Assert.Equal(page, (uint)*(int*)(ConnectorModule.GetWindowLongW(page, -21) + 4));
        Assert.Equal(1, ConnectorModule.SendMessageW((int)page, 272, 0, 0));
        Assert.Equal((0, 0, 0), (ConnectorModule.ValidatePage(connector, page), ConnectorModule.ApplyPage(connector, page), ConnectorModule.CancelPage(connector, page)));
        // The page callbacks answer 0 even for a window that is not the page.
        Assert.Equal((0, 0, 0), (ConnectorModule.ValidatePage(connector, (uint)owner), ConnectorModule.ApplyPage(connector, (uint)owner), ConnectorModule.CancelPage(connector, (uint)owner)));
    }

    [Fact]
    public void SignInAndListNotes() {
        // At this point only the Work folder exists, so exactly one notebook is listed.
        Notebook work = ConnectorModule.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).ListNotebooks().Single();
        Assert.Equal(new[] { "Budget", "Minutes" }, ConnectorModule.GetAllNotes(Wrapper, work).Select(n => n.Title));
        Note budget = ConnectorModule.GetNote(Wrapper, CString("Work/Budget"), true);
        Assert.Equal("<en-note>budget</en-note>", budget.Content);
        // Lookup by file name ignores case. The resource's Guid is its path below the root folder.
        Assert.Equal("Work/Budget/Budget.pdf", ConnectorModule.FindResourceByName(Wrapper, budget, "BUDGET.PDF").Guid);
        Assert.Null(ConnectorModule.FindResourceByName(Wrapper, budget, "missing.pdf"));
        // The bare name _scan finds nothing. The full path finds the resource, and its body is the
        // file's bytes.
        Assert.Null(ConnectorModule.FindResourceByName(Wrapper, budget, "_scan"));
        Assert.Equal("nameless", System.Text.Encoding.UTF8.GetString(ConnectorModule.FindResourceByName(Wrapper, budget, "Work/Budget/_scan").Data.Body));
    }

    [Fact]
    public void ListingPagesUntilTheTotal() {
        // The notes are named note00 to note59, and D2 makes their name order the same as their
        // number order.
        for (int note = 0; note < 60; note++) {
            Directory.CreateDirectory(Path.Combine(root, "Many", "note" + note.ToString("D2")));
        }
        Notebook many = ConnectorModule.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).ListNotebooks().First(n => n.Name == "Many");
        // The listing has to return all 60 notes in order.
        Assert.Equal(Enumerable.Range(0, 60).Select(n => "note" + n.ToString("D2")), ConnectorModule.GetAllNotes(Wrapper, many).Select(n => n.Title));
    }

    private (int Result, int Row, string Box, int Start, int End) Browse(params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            ConnectorModule.UserInput.Enqueue(step);
        }
        BrowseDialog* dialog = ConnectorModule.RunBrowseDialog(Wrapper, owner);
        // The file-name box's handle is at offset 32 of the control that dialog offset 172 points
        // to. Every field is read here because FreeBrowseDialog frees the dialog.
        StandInWindow box = ConnectorModule.Windows[*(int*)(*(int*)((nint)dialog + 172) + 32)];
        // Offset 160 holds the modal result and offset 176 holds the picked row.
        var seen = (*(int*)((nint)dialog + 160), *(int*)((nint)dialog + 176), box.Text, box.SelectionStart, box.SelectionEnd);
        ConnectorModule.FreeBrowseDialog(dialog);
        return seen;
    }

    [Fact]
    public void BrowseAndPick() {
        // A double click selects row 1 through the default procedure, which reflects NM_DBLCLK to
        // the list. The dialog then ends with 1 and that row's name in the box.
        var doubleClick = Browse((1001, 515u, 1u, null));
        Assert.Equal((1, 1, "minutes.txt"), (doubleClick.Result, doubleClick.Row, doubleClick.Box));
        // The click selects row 0 and focuses the list. Enter to the list becomes IDOK, because
        // its WM_GETDLGCODE answer 0x81 lacks the 4 bit.
        var enter = Browse((1001, 513u, 0u, null), (0, 256u, 13u, null));
        Assert.Equal((1, 0, "Budget.pdf"), (enter.Result, enter.Row, enter.Box));
        // WM_COMMAND 2 ends the dialog with 2, and no row is picked (-1).
        var cancel = Browse((0, 273u, 2u, null));
        Assert.Equal((2, -1), (cancel.Result, cancel.Row));
        // With no input queued, the loop sends only WM_INITDIALOG and returns -1. The dialog
        // window stays alive, and its handle is at offset 4.
        BrowseDialog* dialog = ConnectorModule.RunBrowseDialog(Wrapper, owner);
        Assert.Equal(1, ConnectorModule.SendMessageW(*(int*)((nint)dialog + 4), 2, 0, 0)); // WM_DESTROY is handled
        ConnectorModule.FreeBrowseDialog(dialog);
    }

    [Fact]
    public void FileNameBoxSelectsAllOnTheFirstClickOnly() {
        // Typed text followed by one click selects all 10 characters (0 to 10). A second click
        // reaches the default procedure, which moves the caret to the end (10 to 10).
        var once = Browse((1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Assert.Equal((0, 10), (once.Start, once.End));
        var twice = Browse((1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Assert.Equal((10, 10), (twice.Start, twice.End));
    }

    [Fact]
    public void FileNameBoxTakesEnterUnlessReadOnly() {
        uint command = 0;
        // The dialog procedure keeps the wParam of the last WM_COMMAND in command.
        int dialog = ConnectorModule.CreateStandInWindow("#32770", 0, 0, owner, (h, msg, wParam, lParam) => (int)(command = msg == 273 ? wParam : command));
        FileNameEdit* box = (FileNameEdit*)ConnectorModule.malloc(36);
        ConnectorModule.AttachControl((CWnd*)box, ConnectorModule.CreateStandInWindow("Edit", 1002, 0x800, dialog, null), ConnectorModule.GetMessageMap(box));
        int* enter = (int*)ConnectorModule.malloc(28);
        (enter[0], enter[1], enter[2]) = (*(int*)((nint)box + 32), 256, 13);
        Assert.Equal((0, 0u), (ConnectorModule.PreTranslateMessage(box, (tagMSG*)enter), command));
        ConnectorModule.Windows[enter[0]].Style = 0;
        // Once the bit is clear, the box takes Enter itself, returns 1 and sends IDOK (1) to the
        // dialog.
        Assert.Equal((1, 1u), (ConnectorModule.PreTranslateMessage(box, (tagMSG*)enter), command));
    }

    [Fact]
    public void WildcardsBecomeAnchoredPatterns() {
        // * becomes .* and ? becomes ., every other character is escaped, and ^ and $ anchor the
        // whole name.
        Assert.Equal(@"^a.*\.txt$", ConnectorModule.WildcardToRegex("a*.txt"));
        Assert.Equal("^.*.$", ConnectorModule.WildcardToRegex("*?"));
        Assert.Equal(@"^\(1\)\+\ x$", ConnectorModule.WildcardToRegex("(1)+ x"));
        // An empty pattern matches only the empty string.
        Assert.Equal("^$", ConnectorModule.WildcardToRegex(""));
    }

    [Fact]
    public void OpenAnAttachment() {
        char* title, file;
        DMSConnector.OpenMode mode;
        // Double-clicking row 0 opens Budget.pdf. The title is the note's name, Budget, and the
        // local copy holds the attachment's bytes.
        fixed (char* id = Open((1001, 515u, 0u, null)), unknown = "{none}") {
            Assert.Equal((0, "Budget"), (ConnectorModule.GetDocumentTitle(connector, id, &title), new string(title)));
            Assert.Equal(0, ConnectorModule.GetLocalFile(connector, id, &file));
            Assert.Equal("%PDF budget", File.ReadAllText(ConnectorModule.LocalPath(file)));
            Assert.Equal((0, 0), (ConnectorModule.GetOpenMode(connector, id, &mode), (int)mode));
            // An unknown id gets the same error from GetDocumentTitle and CloseDocument, and a
            // local file path is not accepted as a document id.
            Assert.Equal(-2147024809, ConnectorModule.GetDocumentTitle(connector, unknown, &title));
            Assert.Equal(-2147024809, ConnectorModule.CloseDocument(connector, unknown));
            Assert.Equal(-2147467263, ConnectorModule.GetDocumentId(connector, file, &title));
        }
        // A typed name picks the attachment regardless of case, and the returned id starts with a
        // brace. A different extension or a name that is in no row fails with one code, and a
        // cancel returns 1.
        Assert.StartsWith("{", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "BUDGET.pdf"), (0, 273u, 1u, null)));
        Assert.Equal("hr -2147467259", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "Budget.exe"), (0, 273u, 1u, null)));
        Assert.Equal("hr -2147467259", Open((1001, 513u, 0u, null), (1002, 0u, 0u, "other.pdf"), (0, 273u, 1u, null)));
        Assert.Equal("hr 1", Open((0, 273u, 2u, null)));
    }

    [Fact]
    public void CloseDeletesTheLocalCopyOnRelease() {
        char* closedFile, keptFile;
        // Rows 0 and 1 are opened as two separate documents.
        fixed (char* closed = Open((1001, 515u, 0u, null)), kept = Open((1001, 515u, 1u, null))) {
            ConnectorModule.GetLocalFile(connector, closed, &closedFile);
            ConnectorModule.GetLocalFile(connector, kept, &keptFile);
            Assert.Equal(0, ConnectorModule.CloseDocument(connector, closed));
        }
        // Release deletes the folder of the closed document's copy and keeps the copy of the
        // document that was never closed. The test removes the kept copy by hand.
        ConnectorModule.ConnectorRelease(connector);
        Assert.False(Directory.Exists(Path.GetDirectoryName(ConnectorModule.LocalPath(closedFile))));
        Assert.True(File.Exists(ConnectorModule.LocalPath(keptFile)));
        Directory.Delete(Path.GetDirectoryName(ConnectorModule.LocalPath(keptFile)), true);
        void* unknown;
        ConnectorModule.CreateInstance((void*)0, IUnknown(), &unknown);
        connector = (CConnector*)unknown;
        // A Document whose CString at offset 16 is empty. DeleteLocalCopy must cope with the empty
        // path and leave it empty.
        Document* empty = (Document*)ConnectorModule.malloc(32);
        ConnectorModule.SetCString((ATL.CStringT*)((nint)empty + 16), "");
        ConnectorModule.DeleteLocalCopy(empty);
        Assert.True(ConnectorModule.IsEmpty((ATL.CSimpleStringT*)((nint)empty + 16)));
    }

    [Fact]
    public void SaveAsANewNote() {
        fixed (char* id = Open((1001, 515u, 0u, null))) {
            // Control 1000 gets the new note's name and OK saves it. The second run cancels and
            // returns 1, and the unknown command id 3 is an argument error.
            ConnectorModule.UserInput.Enqueue((1000, 0u, 0u, "Copy"));
            ConnectorModule.UserInput.Enqueue((0, 273u, 1u, null));
            Assert.Equal(0, ConnectorModule.RunCommand(connector, ConnectorModule.SaveCommand, (uint)owner, id, (char**)0));
            ConnectorModule.UserInput.Enqueue((0, 273u, 2u, null));
            Assert.Equal(1, ConnectorModule.RunCommand(connector, ConnectorModule.SaveCommand, (uint)owner, id, (char**)0));
            Assert.Equal(-2147024809, ConnectorModule.RunCommand(connector, 3, (uint)owner, id, (char**)0));
        }
        Resource stored = ConnectorModule.Target((gcroot<NoteStoreWrapper>*)((nint)Wrapper + 8)).GetNote("Work/Copy", true).Resources.Single();
        Assert.Equal(("Budget.pdf", "application/pdf", "%PDF budget"), (stored.Attributes.FileName, stored.Mime, System.Text.Encoding.UTF8.GetString(stored.Data.Body)));
        // Three folders (Budget, Minutes, Copy) show that the cancelled save made no note.
        Assert.Equal(3, Directory.GetDirectories(Path.Combine(root, "Work")).Length);
        // Extension lookup ignores case, and an unknown extension falls back to
        // application/octet-stream.
        Assert.Equal("text/plain", ConnectorModule.GetMimeType(ConnectorModule.GetMimeTypes(), ".TXT"));
        Assert.Equal("application/octet-stream", ConnectorModule.GetMimeType(ConnectorModule.GetMimeTypes(), ".xyz"));
    }

    [Fact]
    public void PreviewANote() {
        ConnectorModule.BrowserControlProperties.Clear();
        // The answers come in a fixed order. Entries 5 and 9 are not checked.
        var answers = ConnectorModule.PreviewNote(Wrapper, CString("Work/Budget"), owner);
        Assert.Equal("may show UI: 0, -1; with no out pointer: -2147467261", answers[0]);
        Assert.Equal("option key path: 0, Software\\NotePreview", answers[1]);
        Assert.Equal(new[] { "extent 2540x1270 HIMETRIC: 96x48 px", "back: 2540x1270 HIMETRIC" }, answers.Skip(3).Take(2));
        Assert.Equal(new[] { "capture off: 1", "focus on: 0", "focus off: 1" }, answers.Skip(6).Take(3));
        Assert.Equal(new[] { "lock in container: 128", "unlock: 0", "properties forwarded: -517 = <en-note>budget</en-note>" }, answers.Skip(10));
        // The second field of answer 2 is the host window's handle, which is gone from Windows
        // after the preview.
        Assert.DoesNotContain(int.Parse(answers[2].Split(',', ';')[1]), ConnectorModule.Windows.Keys); // the host window is destroyed
    }

    [Fact]
    public void SiteFlagsKeepTheOtherBits() {
        ATL.CAxHostWindow* site = (ATL.CAxHostWindow*)ConnectorModule.malloc(256);
        (*(int*)((nint)site + 100), *(int*)((nint)site + 108)) = (-1, -1);
        ConnectorModule.SetFocus(site, 0);
        ConnectorModule.SetCapture(site, 0);
        ConnectorModule.LockContainer(site, 0);
        Assert.Equal((~128, ~48), (*(int*)((nint)site + 100), *(int*)((nint)site + 108)));
        Assert.Equal((1, 1), (ConnectorModule.GetCapture(site), ConnectorModule.GetFocus(site)));
        // A null size pointer makes the conversion throw a COMException.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => ConnectorModule.AtlHiMetricToPixel((tagSIZE*)0, (tagSIZE*)site));
    }
}
