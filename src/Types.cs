// The connector's own types, addressed by byte offsets (layouts in the members that read them).
internal struct CConnector { } internal struct Document { } internal struct DocumentMap { }
internal struct MenuItem { } internal struct MenuItemList { } internal struct MimeTypes { }
internal struct CEvernoteWrapper { } internal struct EvernoteEnumerator { } internal struct GeneralReg { }
internal struct LangOffsetStruct { } internal struct Filter { } internal struct ListCtrlEx { }
internal struct FileNameEdit { } internal struct BrowseDialog { } internal struct NewNoteDialog { }
internal struct CPropPageDlg { } internal struct CWebBrowser2 { }
internal struct CHtmlControlSite { internal struct XDocHostUIHandler { } }
internal static class DMSConnector
{
    internal enum CallbackType { }
    internal enum OpenMode { }
}
