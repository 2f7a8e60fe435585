// The host application's part (and the user's at each dialog): loads the connector through its
// class factory and runs every job on a notebook folder it makes.
using System;
using System.IO;
using System.Linq;
using Evernote.EDAM.Type;
using EvernoteSharp;

internal static unsafe class Program
{
    private static string Hr(int hr) => "0x" + hr.ToString("X8");
    private static string Bstr(char* bstr) => bstr == (char*)0 ? "(null)" : new string(bstr);

    private static void Main() {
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
        Environment.SetEnvironmentVariable("NOTE_SERVICE_FOLDER", root);

        Console.WriteLine("== 1. create the connector");
        byte* iid = stackalloc byte[16];
        (iid[8], iid[15]) = (0xC0, 0x46); // IID_IUnknown
        void* unknown;
        Console.WriteLine("with an outer object: " + Hr(Module1.CreateInstance((void*)1, (_GUID*)iid, &unknown)));
        Console.WriteLine("with a null out pointer: " + Hr(Module1.CreateInstance((void*)0, (_GUID*)iid, (void**)0)));
        Console.WriteLine("created: " + Hr(Module1.CreateInstance((void*)0, (_GUID*)iid, &unknown)));
        CConnector* connector = (CConnector*)unknown;
        char* text, tooltip;
        Module1.GetName(connector, &text);
        Console.WriteLine("name: " + Bstr(text));

        Console.WriteLine("== 2. register and unregister");
        Console.WriteLine("UpdateRegistry(1): " + Hr(Module1.UpdateRegistry(1)));
        foreach (var key in Module1.Registry) {
            Console.WriteLine("  " + key.Key + string.Concat(key.Value.Select(v => $"  [{v.Key} = {v.Value}]")));
        }
        Console.WriteLine("UpdateRegistry(0): " + Hr(Module1.UpdateRegistry(0)) + ", keys left: " + string.Join(", ", Module1.Registry.Keys));

        Console.WriteLine("== 3. name and menu");
        int count, id;
        short toolbar, enabledWithoutDoc;
        DMSConnector.CallbackType callbackType;
        uint bigIcon, smallIcon;
        Module1.GetMenu(connector, &count, &text);
        Console.WriteLine($"{count} items, title {Bstr(text)}");
        for (int item = 0; item <= count; item++) {
            int hr = Module1.GetMenuItem(connector, item, &id, &text, &tooltip, &toolbar, &callbackType, &bigIcon, &smallIcon, &enabledWithoutDoc);
            Console.WriteLine(hr != 0 ? $"item {item}: {Hr(hr)}" : $"item {item}: id {id}, '{Bstr(text)}', '{Bstr(tooltip)}', toolbar {toolbar}, callback {(int)callbackType}, icons {bigIcon}/{smallIcon}, enabled without a document {enabledWithoutDoc}");
        }

        Console.WriteLine("== 4. settings page");
        int owner = Module1.CreateStandInWindow("HostFrame", 0, 0, 0, null);
        uint page = Module1.CreateSettingsPage(connector, (uint)owner);
        Console.WriteLine($"page window {page}: validate {Hr(Module1.ValidatePage(connector, page))}, apply {Hr(Module1.ApplyPage(connector, page))}, cancel {Hr(Module1.CancelPage(connector, page))}");
        Console.WriteLine($"window without a page: validate {Hr(Module1.ValidatePage(connector, (uint)owner))}, apply {Hr(Module1.ApplyPage(connector, (uint)owner))}, cancel {Hr(Module1.CancelPage(connector, (uint)owner))}");

        Console.WriteLine("== 5. sign in and list a notebook's notes");
        CEvernoteWrapper* wrapper = Module1.NoteStore(connector, (uint)owner);
        Notebook work = Module1.Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).ListNotebooks()[0];
        Console.WriteLine($"notes of {work.Name}: " + string.Join(", ", Module1.GetAllNotes(wrapper, work).Select(n => n.Title + " (" + n.Guid + ")")));
        ATL.CStringT* guid = (ATL.CStringT*)Module1.malloc(4);
        Module1.SetCString(guid, "Work/Budget");
        Note budget = Module1.GetNote(wrapper, (uint)guid, true);
        Console.WriteLine($"GetNote: {budget.Title}, content {budget.Content}, attachments " + string.Join(", ", budget.Resources.Select(r => Module1.GetResourceName(wrapper, r))));
        Console.WriteLine("FindResourceByName BUDGET.PDF: " + Module1.FindResourceByName(wrapper, budget, "BUDGET.PDF")?.Guid);
        Console.WriteLine("FindResourceByName missing.pdf: " + (Module1.FindResourceByName(wrapper, budget, "missing.pdf")?.Guid ?? "(none)"));
        Console.WriteLine("FindResourceByName by guid of the nameless one: " + Module1.FindResourceByName(wrapper, budget, "Work/Budget/_scan1")?.Guid);

        Console.WriteLine("== 6. browse and pick");
        Browse(wrapper, owner, "double-click row 1", (1001, 515u, 1u, null));
        Browse(wrapper, owner, "click row 0, Enter in the list", (1001, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "select row 0, type, click the box, Enter", (1001, 513u, 0u, null), (1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "type, click the box twice, Cancel", (1002, 0u, 0u, "budget.PDF"), (1002, 513u, 0u, null), (1002, 513u, 0u, null), (0, 273u, 2u, null));
        Browse(wrapper, owner, "read-only box, Enter", (1002, 0u, 0u, "Budget.pdf"), (1002, 207u, 1u, null), (1002, 513u, 0u, null), (0, 256u, 13u, null));
        Browse(wrapper, owner, "type a name no filter matches, OK", (1002, 0u, 0u, "notes.exe"), (0, 273u, 1u, null));
        Browse(wrapper, owner, "Cancel", (0, 273u, 2u, null));

        Console.WriteLine("== 7. open an attachment as a document");
        Module1.UserInput.Enqueue((1001, 515u, 0u, null));
        char* docId;
        Console.WriteLine("open: " + Hr(Module1.RunCommand(connector, Module1.OpenCommand, (uint)owner, (char*)0, &docId)) + ", doc id " + Bstr(docId));
        DMSConnector.OpenMode mode;
        char* localFile;
        Console.WriteLine($"title {Hr(Module1.GetDocumentTitle(connector, docId, &text))} {Bstr(text)}; mode {Hr(Module1.GetOpenMode(connector, docId, &mode))} {(int)mode}");
        Console.WriteLine($"local file {Hr(Module1.GetLocalFile(connector, docId, &localFile))} {Bstr(localFile)}, exists {File.Exists(Module1.LocalPath(localFile))}");
        fixed (char* unknownId = "{no such document}") {
            Console.WriteLine($"unknown doc id: title {Hr(Module1.GetDocumentTitle(connector, unknownId, &text))}, close {Hr(Module1.CloseDocument(connector, unknownId))}; GetDocumentId {Hr(Module1.GetDocumentId(connector, localFile, &text))}");
        }

        Console.WriteLine("== 9. save the document as a new note");
        Module1.UserInput.Enqueue((1000, 0u, 0u, "Budget copy"));
        Module1.UserInput.Enqueue((0, 273u, 1u, null));
        Console.WriteLine("save: " + Hr(Module1.RunCommand(connector, Module1.SaveCommand, (uint)owner, docId, (char**)0)));
        Note stored = Module1.Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).GetNote("Work/Budget copy", true);
        Console.WriteLine($"stored: {stored.Title}, " + string.Join(", ", stored.Resources.Select(r => $"{r.Attributes.FileName} {r.Mime}, {r.Data.Body.Length} bytes, MD5 {BitConverter.ToString(r.Data.BodyHash)} (the service refuses one that does not match)")));
        Console.WriteLine("MIME type of an extension the table lacks (.xyz): " + Module1.GetMimeType(Module1.GetMimeTypes(), ".xyz"));

        Console.WriteLine("== 10. preview a note in the web browser control");
        foreach (string answer in Module1.PreviewNote(wrapper, (uint)guid, owner)) {
            Console.WriteLine("  " + answer);
        }

        Console.WriteLine("== 8. close the document");
        Console.WriteLine("close: " + Hr(Module1.CloseDocument(connector, docId)));
        string file = Module1.LocalPath(localFile);
        Console.WriteLine("connector released: " + Module1.ConnectorRelease(connector));
        Console.WriteLine($"local file exists {File.Exists(file)}, its folder exists {Directory.Exists(Path.GetDirectoryName(file))}");
    }

    private static void Browse(CEvernoteWrapper* wrapper, int owner, string what, params (int, uint, uint, string)[] input) {
        foreach (var step in input) {
            Module1.UserInput.Enqueue(step);
        }
        BrowseDialog* dialog = Module1.RunBrowseDialog(wrapper, owner);
        StandInWindow box = Module1.Windows[*(int*)(*(int*)((nint)dialog + 172) + 32)];
        Console.WriteLine($"{what}: result {*(int*)((nint)dialog + 160)}, row {*(int*)((nint)dialog + 176)}, box '{box.Text}' selected {box.SelectionStart}..{box.SelectionEnd}, matches a filter {Module1.MatchesFilters(dialog, box.Text)}");
        Module1.FreeBrowseDialog(dialog);
    }
}
