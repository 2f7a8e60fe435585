// The host application's part (and the user's at each dialog): loads the connector through its
// class factory and runs every job on a notebook folder it makes.
using System;
using System.IO;
using System.Linq;
using Evernote.EDAM.Type;
using EvernoteSharp;

internal static unsafe class Program
{
    /// <summary>
    /// A negative HRESULT prints as its two's complement, for example -2147467259 gives 0x80004005.
    /// </summary>
    private static string Hr(int hr) => "0x" + hr.ToString("X8");
    /// <summary>
    /// A null pointer prints as "(null)"; any other pointer is read up to its terminating null
    /// character.
    /// </summary>
    private static string Bstr(char* bstr) => bstr == (char*)0 ? "(null)" : new string(bstr);

    private static void Main() {
        // The folder is deleted and rebuilt so that each run starts from the same notes. The guids
        // used below, Work/Budget and Work/Budget/_scan1, are paths in this tree.
        string root = Path.Combine(Path.GetTempPath(), "cloudnotes-example");
        if (Directory.Exists(root)) {
            Directory.Delete(root, true);
        }
        Directory.CreateDirectory(Path.Combine(root, "Work", "Budget"));
        Directory.CreateDirectory(Path.Combine(root, "Work", "Minutes"));
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "note.enml"), "<en-note>Budget for 2027</en-note>");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "Budget.pdf"), "%PDF-1.4 budget");
        File.WriteAllText(Path.Combine(root, "Work", "Budget", "_scan1"), "a scan without a file name");
        File.WriteAllText(Path.Combine(root, "Work", "Minutes", "minutes.txt"), "minutes of the meeting");
        // The variable is set after the tree is built and before the connector first signs in.
        Environment.SetEnvironmentVariable("NOTE_SERVICE_FOLDER", root);

        Console.WriteLine("== 1. create the connector");
        // C# zero-fills stackalloc by default, so setting only bytes 8 and 15 gives the IUnknown
        // GUID.
        byte* iid = stackalloc byte[16];
        (iid[8], iid[15]) = (0xC0, 0x46); // IID_IUnknown
        void* unknown;
        // The outer object and the null out pointer probe the two inputs CreateConnector refuses,
        // CLASS_E_NOAGGREGATION and E_POINTER; only the third call gives an object.
        Console.WriteLine("with an outer object: " + Hr(ConnectorModule.CreateInstance((void*)1, (_GUID*)iid, &unknown)));
        Console.WriteLine("with a null out pointer: " + Hr(ConnectorModule.CreateInstance((void*)0, (_GUID*)iid, (void**)0)));
        Console.WriteLine("created: " + Hr(ConnectorModule.CreateInstance((void*)0, (_GUID*)iid, &unknown)));
        // ConnectorQueryInterface hands out the object itself, so the IUnknown pointer is the
        // CConnector.
        CConnector* connector = (CConnector*)unknown;
        char* text, tooltip;
        ConnectorModule.GetName(connector, &text);
        Console.WriteLine("name: " + Bstr(text));

        Console.WriteLine("== 2. register and unregister");
        Console.WriteLine("UpdateRegistry(1): " + Hr(ConnectorModule.UpdateRegistry(1)));
        foreach (var key in ConnectorModule.Registry) {
            Console.WriteLine("  " + key.Key + string.Concat(key.Value.Select(v => $"  [{v.Key} = {v.Value}]")));
        }
        Console.WriteLine("UpdateRegistry(0): " + Hr(ConnectorModule.UpdateRegistry(0)) + ", keys left: " + string.Join(", ", ConnectorModule.Registry.Keys));

        Console.WriteLine("== 3. name and menu");
        int count, id;
        short toolbar, enabledWithoutDoc;
        DMSConnector.CallbackType callbackType;
        uint bigIcon, smallIcon;
        ConnectorModule.GetMenu(connector, &count, &text);
        Console.WriteLine($"{count} items, title {Bstr(text)}");
        // The loop runs one past the last item, so the final call shows the answer for an
        // out-of-range index.
        for (int item = 0; item <= count; item++) {
            int hr = ConnectorModule.GetMenuItem(connector, item, &id, &text, &tooltip, &toolbar, &callbackType, &bigIcon, &smallIcon, &enabledWithoutDoc);
            Console.WriteLine(hr != 0 ? $"item {item}: {Hr(hr)}" : $"item {item}: id {id}, '{Bstr(text)}', '{Bstr(tooltip)}', toolbar {toolbar}, callback {(int)callbackType}, icons {bigIcon}/{smallIcon}, enabled without a document {enabledWithoutDoc}");
        }

        Console.WriteLine("== 4. settings page");
        // This window owns the settings page and every dialog below; it has no page in its user
        // data.
        int owner = ConnectorModule.CreateStandInWindow("HostFrame", 0, 0, 0, null);
        uint page = ConnectorModule.CreateSettingsPage(connector, (uint)owner);
        Console.WriteLine($"page window {page}: validate {Hr(ConnectorModule.ValidatePage(connector, page))}, apply {Hr(ConnectorModule.ApplyPage(connector, page))}, cancel {Hr(ConnectorModule.CancelPage(connector, page))}");
        // The owner window has no CPropPageDlg in its GWL_USERDATA, unlike the page window, so
        // these calls show the answers for a window without a page.
        Console.WriteLine($"window without a page: validate {Hr(ConnectorModule.ValidatePage(connector, (uint)owner))}, apply {Hr(ConnectorModule.ApplyPage(connector, (uint)owner))}, cancel {Hr(ConnectorModule.CancelPage(connector, (uint)owner))}");

        Console.WriteLine("== 5. sign in and list a notebook's notes");
        // NoteStore signs in on this first call; later calls reuse the same store.
        CEvernoteWrapper* wrapper = ConnectorModule.NoteStore(connector, (uint)owner);
        // +8 in the wrapper is the NoteStoreWrapper handle.
        Notebook work = ConnectorModule.Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).ListNotebooks()[0];
        Console.WriteLine($"notes of {work.Name}: " + string.Join(", ", ConnectorModule.GetAllNotes(wrapper, work).Select(n => n.Title + " (" + n.Guid + ")")));
        // GetNote takes the address of a CString that holds a guid, as the browse rows do. This
        // one stays allocated and is used again for the preview.
        ATL.CStringT* guid = (ATL.CStringT*)ConnectorModule.malloc(4);
        ConnectorModule.SetCString(guid, "Work/Budget");
        Note budget = ConnectorModule.GetNote(wrapper, (uint)guid, true);
        Console.WriteLine($"GetNote: {budget.Title}, content {budget.Content}, attachments " + string.Join(", ", budget.Resources.Select(r => ConnectorModule.GetResourceName(wrapper, r))));
        Console.WriteLine("FindResourceByName BUDGET.PDF: " + ConnectorModule.FindResourceByName(wrapper, budget, "BUDGET.PDF")?.Guid);
        Console.WriteLine("FindResourceByName missing.pdf: " + (ConnectorModule.FindResourceByName(wrapper, budget, "missing.pdf")?.Guid ?? "(none)"));
        Console.WriteLine("FindResourceByName by guid of the nameless one: " + ConnectorModule.FindResourceByName(wrapper, budget, "Work/Budget/_scan1")?.Guid);

        Console.WriteLine("== 6. browse and pick");
        // Each step is (control id, message, wParam, text): 1001 is the list, 1002 the box and 0
        // the dialog. 515 is a double-click, 513 a click, 256 with 13 is Enter, and 273 with 1 or
        // 2 is OK or Cancel. Steps with message 0 carry the text typed into the box.
        Browse(wrapper, owner, "double-click row 1", (1001, 515u, 1u, null));
        Browse(wrapper, owner, "click row 0, Enter in the list", (1001, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "select row 0, type, click the box, Enter", (1001, 513u, 0u, null), (1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "type, click the box twice, Cancel", (1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Browse(wrapper, owner, "read-only box, Enter", (1002, 0u, 0u, "Budget.pdf"), (1002, 207u, 1u, null), (1002, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "type a name no filter matches, OK", (1002, 0u, 0u, "notes.exe"), (0, 273u, 1u, null));
        Browse(wrapper, owner, "Cancel", (0, 273u, 2u, null));

        Console.WriteLine("== 7. open an attachment as a document");
        // The double-click is queued before RunCommand because the browse dialog's modal loop
        // consumes the queue. Picking row 0 ends the dialog with OK, so OpenAttachment runs.
        ConnectorModule.UserInput.Enqueue((1001, 515u, 0u, null));
        char* docId;
        Console.WriteLine("open: " + Hr(ConnectorModule.RunCommand(connector, ConnectorModule.OpenCommand, (uint)owner, (char*)0, &docId)) + ", doc id " + Bstr(docId));
        DMSConnector.OpenMode mode;
        char* localFile;
        Console.WriteLine($"title {Hr(ConnectorModule.GetDocumentTitle(connector, docId, &text))} {Bstr(text)}; mode {Hr(ConnectorModule.GetOpenMode(connector, docId, &mode))} {(int)mode}");
        Console.WriteLine($"local file {Hr(ConnectorModule.GetLocalFile(connector, docId, &localFile))} {Bstr(localFile)}, exists {File.Exists(ConnectorModule.LocalPath(localFile))}");
        fixed (char* unknownId = "{no such document}") {
            Console.WriteLine($"unknown doc id: title {Hr(ConnectorModule.GetDocumentTitle(connector, unknownId, &text))}, close {Hr(ConnectorModule.CloseDocument(connector, unknownId))}; GetDocumentId {Hr(ConnectorModule.GetDocumentId(connector, localFile, &text))}");
        }

        Console.WriteLine("== 9. save the document as a new note");
        // The title goes into box 1000 of the new-note dialog, and OK then makes SaveAsNewNote
        // read it.
        ConnectorModule.UserInput.Enqueue((1000, 0u, 0u, "Budget copy"));
        ConnectorModule.UserInput.Enqueue((0, 273u, 1u, null));
        // Save runs before the close and the release because it reads the document's local file.
        Console.WriteLine("save: " + Hr(ConnectorModule.RunCommand(connector, ConnectorModule.SaveCommand, (uint)owner, docId, (char**)0)));
        Note stored = ConnectorModule.Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).GetNote("Work/Budget copy", true);
        // The hash was computed by SaveAsNewNote over the same bytes that were stored.
        Console.WriteLine($"stored: {stored.Title}, " + string.Join(", ", stored.Resources.Select(r => $"{r.Attributes.FileName} {r.Mime}, {r.Data.Body.Length} bytes, MD5 {BitConverter.ToString(r.Data.BodyHash)} (the service refuses one that does not match)")));
        Console.WriteLine("MIME type of an extension the table lacks (.xyz): " + ConnectorModule.GetMimeType(ConnectorModule.GetMimeTypes(), ".xyz"));

        Console.WriteLine("== 10. preview a note in the web browser control");
        foreach (string answer in ConnectorModule.PreviewNote(wrapper, (uint)guid, owner)) {
            Console.WriteLine("  " + answer);
        }

        // The close runs last among the document calls, after the save and the preview have used
        // the document.
        Console.WriteLine("== 8. close the document");
        Console.WriteLine("close: " + Hr(ConnectorModule.CloseDocument(connector, docId)));
        string file = ConnectorModule.LocalPath(localFile);
        // Once the count reaches 0, ConnectorRelease deletes the local copies of closed documents
        // and frees the connector, so the next line checks what is left on disk.
        Console.WriteLine("connector released: " + ConnectorModule.ConnectorRelease(connector));
        Console.WriteLine($"local file exists {File.Exists(file)}, its folder exists {Directory.Exists(Path.GetDirectoryName(file))}");
    }

    /// <summary>
    /// Queues every step before the dialog starts, because its modal loop reads them while it runs;
    /// then reads the result, the row and the box, and frees the dialog.
    /// </summary>
    private static void Browse(CEvernoteWrapper* wrapper, int owner, string what, params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            ConnectorModule.UserInput.Enqueue(step);
        }
        BrowseDialog* dialog = ConnectorModule.RunBrowseDialog(wrapper, owner);
        // +172 points at the box control; its m_hWnd at +32 indexes the window table.
        StandInWindow box = ConnectorModule.Windows[*(int*)(*(int*)((nint)dialog + 172) + 32)];
        // The row is -1 unless a row was picked by double-click or Enter.
        Console.WriteLine($"{what}: result {*(int*)((nint)dialog + 160)}, row {*(int*)((nint)dialog + 176)}, box '{box.Text}' selected {box.SelectionStart}..{box.SelectionEnd}, matches a filter {ConnectorModule.MatchesFilters(dialog, box.Text)}");
        ConnectorModule.FreeBrowseDialog(dialog);
    }
}
