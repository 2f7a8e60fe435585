/*
 * Implements the COM connector that the host drives. CreateConnector allocates the 100-byte
 * object, names it, adds the Open and Save menu items and hands it out through
 * ConnectorQueryInterface, which answers only for IUnknown. Each RunCommand first passes through
 * NoteStore, which signs in once per connector and updates the owner window. Open runs the browse
 * dialog, writes the chosen attachment to a new temp folder and records a Document under a new
 * braced guid in the map at +96. Save looks up that Document and uploads its file as a new note
 * with an MD5 hash. The last ConnectorRelease frees the documents, the note store handles, the
 * menu items and the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ATL;
using Evernote.EDAM.Type;
using EvernoteSharp;
using std;

/// <summary>
/// The connector object, CComObject&lt;CConnector&gt;: +4 reference count, +8 name, +16 flag byte,
/// +20 menu items (first, last, end), +32 CEvernoteWrapper (+4 StoreFactory, +8 NoteStoreWrapper,
/// +12 MD5 provider), +96 DocumentMap. A Document: +0 open mode, +4 local file, +12 title, +16 the
/// path that DeleteLocalCopy removes, +28 closed flag.
/// </summary>
internal partial class ConnectorModule
{
    internal static unsafe void* AtlModule; // ATL's module object: the registrar reads nothing from it here
    internal static uint ResourceIdOffset;
    internal static unsafe MimeTypes* MimeTypesInstance;
    /// <summary>
    /// These ids are stored in the menu items and are the ids the host passes back to RunCommand.
    /// </summary>
    internal const int OpenCommand = 1, SaveCommand = 2;

    internal static unsafe int CreateConnector(int pv, _GUID* riid, void** ppv) {
        // The out pointer is checked first and answered with E_POINTER, so a null pointer is never
        // written.
        if (ppv == (void**)0) {
            return -2147467261;
        }
        *ppv = (void*)0;
        // Any outer object is refused with CLASS_E_NOAGGREGATION, which leaves *ppv null, because
        // aggregation is not supported.
        if (pv != 0) {
            return -2147221232;
        }
        CConnector* p = (CConnector*)malloc(100);
        SetCString((CStringT*)((nint)p + 8), "Cloud Notes");
        // Open is enabled without a document (-1); Save is not (0), because RunCommand's Save
        // needs a document id to look up.
        AddMenuItem(p, OpenCommand, "Open from Cloud Notes...", "Opens an attachment of a note", -1);
        AddMenuItem(p, SaveCommand, "Save to Cloud Notes...", "Saves the document as a new note", 0);
        int hr = ConnectorQueryInterface(p, riid, ppv);
        // On failure the count is forced to 1, so that ConnectorRelease drops it to 0 and frees
        // the object and everything it holds.
        if (hr < 0) {
            *(int*)((nint)p + 4) = 1;
            ConnectorRelease(p);
        }
        return hr;
    }

    private static unsafe void AddMenuItem(CConnector* p, int id, string text, string tooltip, short enabledWithoutDoc) {
        // 8 ints make the 32-byte item the vector uses: id, text, tooltip, toolbar flag -1,
        // callback type 0, big icon 200+id, small icon 100+id, and the enabled flag. For example,
        // Open gets icons 201 and 101.
        int* item = stackalloc int[8] { id, 0, 0, -1, 0, 200 + id, 100 + id, enabledWithoutDoc };
        SetCString((CStringT*)(item + 1), text);
        SetCString((CStringT*)(item + 2), tooltip);
        // PushBack copies the item through Construct, which raises both CStrings' reference
        // counts, so destructing the local copies leaves the vector's copies alive.
        PushBack((MenuItemVector*)((nint)p + 20), (MenuItem*)item);
        Destruct((CStringT*)(item + 1));
        Destruct((CStringT*)(item + 2));
    }

    /// <summary>The connector answers for IUnknown ({00000000-0000-0000-C000-000000000046}).</summary>
    internal static unsafe int ConnectorQueryInterface(CConnector* p, _GUID* riid, void** ppv) {
        byte* unknown = stackalloc byte[16];
        (unknown[8], unknown[15]) = (0xC0, 0x46);
        // A GUID other than IUnknown gives E_NOINTERFACE with *ppv null.
        if (IsEqualGUID(riid, (_GUID*)unknown) == 0) {
            *ppv = (void*)0;
            return -2147467262;
        }
        // The count is raised before the pointer is handed out, so every successful query must be
        // matched by a ConnectorRelease.
        ++*(int*)((nint)p + 4);
        *ppv = p;
        return 0;
    }

    /// <summary>On the last release the local copies of closed documents are deleted.</summary>
    internal static unsafe uint ConnectorRelease(CConnector* p) {
        int references = --*(int*)((nint)p + 4);
        // Any remaining reference returns the new count and frees nothing.
        if (references > 0) {
            return (uint)references;
        }
        foreach (int slot in StringToPtrMap((CMapStringToPtr*)((nint)p + 96)).Values) {
            Document* document = (Document*)*(int*)slot;
            // Only documents whose closed flag at +28 is set lose their local copy; every
            // document's strings and memory are freed either way.
            if (*((byte*)document + 28) != 0) {
                DeleteLocalCopy(document);
            }
            Destruct((CStringT*)((nint)document + 4));
            Destruct((CStringT*)((nint)document + 12));
            Destruct((CStringT*)((nint)document + 16));
            free(document);
            free(slot);
        }
        ((GCHandle)(IntPtr)(*(int*)((nint)p + 96))).Free();
        // +36 is the wrapper's StoreFactory handle. It is nonzero only if NoteStore signed in, so
        // a connector that never signed in skips these three handles.
        if (*(int*)((nint)p + 36) != 0) {
            Destruct((gcroot<StoreFactory>*)((nint)p + 36));
            Destruct((gcroot<NoteStoreWrapper>*)((nint)p + 40));
            Destruct((gcroot<MD5CryptoServiceProvider>*)((nint)p + 44));
        }
        Destruct((MenuItemList*)((nint)p + 20));
        Destruct((CStringT*)((nint)p + 8));
        free(p);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool GetMenuItem(MenuItemList* p, int num, int* menuItemId, char** text, char** tooltip, short* isPartOfToolbar, DMSConnector.CallbackType* cbType, uint* hIconBig, uint* hIconSmall, short* enabledWithoutDoc) {
        // Valid indexes run from 0 to count - 1. Out of range, the method returns false and leaves
        // every out value untouched.
        if (num < 0 || num >= GetCount(p)) {
            return false;
        }
        // Items are 32 bytes from the vector's first pointer. The text and tooltip are new BSTRs
        // that the caller must free.
        int* item = (int*)(*(int*)p + num * 32);
        *menuItemId = item[0];
        *(int*)text = AllocSysString((CStringT*)(item + 1));
        *(int*)tooltip = AllocSysString((CStringT*)(item + 2));
        *isPartOfToolbar = (short)item[3];
        *(int*)cbType = item[4];
        (*hIconBig, *hIconSmall) = ((uint)item[5], (uint)item[6]);
        *enabledWithoutDoc = (short)item[7];
        return true;
    }

    /// <summary>Grows the menu item vector to hold at least count more items.</summary>
    internal static unsafe void Grow(MenuItemVector* p, uint count) {
        int first = *(int*)p, size = (*(int*)((nint)p + 4) - first) / 32, capacity = (*(int*)((nint)p + 8) - first) / 32;
        // The capacity grows by half, or to exactly what is needed if that is more. For example,
        // capacity 2 with size 2 and count 1 gives max(3, 3) = 3; an empty vector with count 1
        // gives 1.
        int newCapacity = Math.Max(capacity + capacity / 2, size + (int)count);
        int storage = (int)Allocate((uint)newCapacity, 32u, true);
        // The raw copy moves the items without touching their CString counts, so the old block is
        // only deallocated and is not destructed.
        Buffer.MemoryCopy((void*)first, (void*)storage, size * 32, size * 32);
        if (first != 0) {
            Deallocate((void*)first, (uint)capacity, 32u);
        }
        (*(int*)p, *(int*)((nint)p + 4), *(int*)((nint)p + 8)) = (storage, storage + size * 32, storage + newCapacity * 32);
    }

    /// <summary>Copies a MenuItem; its text and tooltip CStrings are shared by reference count.</summary>
    internal static unsafe void Construct(MenuItem* target, MenuItem* source) {
        Buffer.MemoryCopy(source, target, 32, 32);
        // The int just before a CString's character buffer is its reference count.
        ++*(int*)(*(int*)((nint)target + 4) - 4);
        ++*(int*)(*(int*)((nint)target + 8) - 4);
    }

    /// <summary>
    /// Destructs both CStrings of every item, releases the storage and zeroes all three pointers,
    /// which leaves an empty vector that can be reused.
    /// </summary>
    internal static unsafe void Tidy(MenuItemVector* p) {
        int first = *(int*)p;
        for (int item = first; item < *(int*)((nint)p + 4); item += 32) {
            Destruct((CStringT*)(item + 4));
            Destruct((CStringT*)(item + 8));
        }
        if (first != 0) {
            Deallocate((void*)first, (uint)((*(int*)((nint)p + 8) - first) / 32), 32u);
        }
        (*(int*)p, *(int*)((nint)p + 4), *(int*)((nint)p + 8)) = (0, 0, 0);
    }

    /// <summary>
    /// RunCommand treats a null result as an unknown document id.
    /// </summary>
    internal static unsafe Document* FindDocument(DocumentMap* p, char* docId) => (Document*)LookupStringToPtr((CMapStringToPtr*)p, docId);

    /// <summary>The file types the connector handles.</summary>
    internal static unsafe MimeTypes* Construct(MimeTypes* p) {
        Construct((gcroot<Dictionary<string, string>>*)p);
        // OrdinalIgnoreCase lets ".PDF" find ".pdf". The keys also become the browse dialog's "*"
        // + extension filters, so this table also limits which attachments can be opened.
        Assign((gcroot<Dictionary<string, string>>*)p, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            { ".pdf", "application/pdf" }, { ".txt", "text/plain" }, { ".rtf", "application/rtf" },
            { ".doc", "application/msword" }, { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
        });
        return p;
    }

    /// <summary>The settings page: a CPropPageDlg (+4 its window) that the page window's user data points at.</summary>
    internal static unsafe uint CreateSettingsPage(CConnector* p, uint hWndParent) {
        // 8 bytes are enough for the window handle at +4.
        CPropPageDlg* page = (CPropPageDlg*)malloc(8);
        int hWnd = CreateStandInWindow("#32770", 0, 0, (int)hWndParent, (h, msg, wParam, lParam) => {
            int handled = 0;
            return msg == 272 ? OnInitDialog(page, msg, wParam, lParam, &handled) : 0;
        });
        *(int*)((nint)page + 4) = hWnd;
        // -21 is GWL_USERDATA, which links the page window to its CPropPageDlg.
        SetWindowLongW(hWnd, -21, (int)page);
        // WM_INITDIALOG is sent only after the window handle and user data are in place, so
        // OnInitDialog sees a complete page.
        SendMessageW(hWnd, 272, 0, 0);
        return (uint)hWnd;
    }

    /// <summary>Signs in on first use and keeps the note store in the connector's CEvernoteWrapper.</summary>
    internal static unsafe CEvernoteWrapper* NoteStore(CConnector* p, uint hWndOwner) {
        CEvernoteWrapper* wrapper = (CEvernoteWrapper*)((nint)p + 32);
        // Zero at the StoreFactory slot means no sign-in yet, so the handles are built and SignIn
        // runs once per connector.
        if (*(int*)((nint)wrapper + 4) == 0) {
            Construct((gcroot<StoreFactory>*)((nint)wrapper + 4));
            Construct((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8));
            *(int*)((nint)wrapper + 12) = (int)(IntPtr)GCHandle.Alloc(new MD5CryptoServiceProvider());
            Initialize(wrapper, 0);
            Assign((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8), Target((gcroot<StoreFactory>*)((nint)wrapper + 4)).SignIn());
        }
        // The owner is updated on every call, even after the first sign-in.
        SetOwnerWindow(wrapper, (HWND__*)hWndOwner);
        return wrapper;
    }

    /// <summary>The host runs a menu item by its id: Open returns the new document's id, Save saves document docId as a new note.</summary>
    internal static unsafe int RunCommand(CConnector* p, int menuItemId, uint hWnd, char* docId, char** openedDocId) {
        CEvernoteWrapper* wrapper = NoteStore(p, hWnd);
        if (menuItemId == OpenCommand) {
            BrowseDialog* dialog = RunBrowseDialog(wrapper, (int)hWnd);
            // Only an OK result (1) opens a document; any other result returns 1 (S_FALSE) with no
            // id. The dialog is freed in both cases.
            int hr = *(int*)((nint)dialog + 160) == 1 ? OpenAttachment(p, wrapper, dialog, openedDocId) : 1;
            FreeBrowseDialog(dialog);
            return hr;
        }
        Document* document = FindDocument((DocumentMap*)((nint)p + 96), docId);
        // A document id the map does not know, or a command other than Open or Save, gives
        // E_INVALIDARG.
        if (menuItemId != SaveCommand || document == (Document*)0) {
            return -2147024809;
        }
        return SaveAsNewNote(wrapper, document, (int)hWnd);
    }

    /// <summary>Writes the attachment named in the dialog's box, of the note of the picked (or selected) row, to a folder of its own.</summary>
    private static unsafe int OpenAttachment(CConnector* p, CEvernoteWrapper* wrapper, BrowseDialog* dialog, char** docId) {
        // A row picked by double-click or Enter wins over the list selection. If neither exists,
        // the row is -1 and the open fails with E_FAIL.
        int row = *(int*)((nint)dialog + 176) >= 0 ? *(int*)((nint)dialog + 176) : GetSelectedRow((ListCtrlEx*)*(int*)((nint)dialog + 168));
        string name = Windows[*(int*)(*(int*)((nint)dialog + 172) + 32)].Text;
        if (row < 0 || !MatchesFilters(dialog, name)) {
            return -2147467259;
        }
        // The record of the row begins with the note guid CString, and its address is what GetNote
        // receives.
        Note note = GetNote(wrapper, (uint)(*(int*)((nint)dialog + 184) + row * 8), true);
        Resource resource = FindResourceByName(wrapper, note, name);
        if (resource == null) {
            return -2147467259;
        }
        // A new folder for each open keeps two attachments of the same name from overwriting each
        // other.
        string folder = Path.GetTempPath() + "cloudnotes-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(folder);
        string fileName = GetResourceName(wrapper, resource), file = folder + "\\" + fileName;
        File.WriteAllBytes(Path.Combine(folder, fileName), resource.Data.Body);
        Document* document = (Document*)malloc(32);
        SetCString((CStringT*)((nint)document + 4), file);
        SetCString((CStringT*)((nint)document + 12), note.Title);
        // Both +4 and +16 hold the file path; +16 is the one DeleteLocalCopy later removes.
        SetCString((CStringT*)((nint)document + 16), file);
        // The "B" format gives a braced guid, which is both the map key and the BSTR returned to
        // the host, which must free it.
        fixed (char* id = Guid.NewGuid().ToString("B")) {
            SetAt((CMapStringToPtr*)((nint)p + 96), id, document);
            *docId = SysAllocString(id);
        }
        return 0;
    }

    /// <summary>Asks the title with NewNoteDialog (+4 its window), then stores the document's file as the new note's attachment.</summary>
    private static unsafe int SaveAsNewNote(CEvernoteWrapper* wrapper, Document* document, int hWndOwner) {
        NewNoteDialog* dialog = (NewNoteDialog*)malloc(8);
        int hDlg = CreateStandInWindow("#32770", 0, 0, hWndOwner, (h, msg, wParam, lParam) => {
            int handled = 0;
            return msg == 273 ? OnCloseCmd(dialog, 0, (ushort)wParam, (HWND__*)0, &handled) : 0;
        });
        *(int*)((nint)dialog + 4) = hDlg;
        int titleBox = CreateStandInWindow("Edit", 1000, 0, hDlg, null);
        // Only an OK result reads the title box, id 1000; Cancel gives null.
        string title = RunModalLoop(hDlg) == 1 ? Windows[titleBox].Text : null;
        DestroyWindow((HWND__*)hDlg);
        free(dialog);
        // An empty or cancelled title returns 1 (S_FALSE) and stores no note.
        if (string.IsNullOrEmpty(title)) {
            return 1;
        }
        char* file = GetString((CSimpleStringT*)((nint)document + 4));
        byte[] body = File.ReadAllBytes(LocalPath(file));
        Note note = new Note { Title = title };
        note.Resources.Add(new Resource {
            Mime = GetMimeType(GetMimeTypes(), new string(FindExtension(file))),
            Data = new Data { Body = body, BodyHash = Target((gcroot<MD5CryptoServiceProvider>*)((nint)wrapper + 12)).ComputeHash(body) },
            Attributes = { FileName = new string(file + GetFileNameOffset(file)) }
        });
        Target((gcroot<NoteStoreWrapper>*)((nint)wrapper + 8)).CreateNote(note);
        return 0;
    }
}
