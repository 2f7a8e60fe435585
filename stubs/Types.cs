// Stand-in for the ATL, MFC and Win32 headers: the types the connector addresses by byte
// offsets only. Each is an empty struct; its layout lives in the code that reads it.
namespace ATL
{
    internal struct CAxHostWindow { } internal struct CComBSTR { } internal struct CComCriticalSection { }
    internal struct CStringData { } internal struct CWndProcThunk { } internal struct _ATL_MSG { }
    internal struct _ATL_CATMAP_ENTRY { } internal struct CRegKey { } internal struct CRegObject { }
    internal struct CRegParser { internal struct CParseBuffer { } } internal struct CExpansionVector { }
    internal struct CStringT { } internal struct CComPtr { } internal struct CSimpleStringT { } internal struct CWindowImplBaseT { } internal struct bn { }
    internal struct IDispatchImpl { } internal struct CPathT { } internal struct CDialogImpl { } internal struct cr { }
    internal struct CComSafeArray { } internal struct da { } internal struct CComEnumImpl { }
    internal struct dc { } internal struct dd { } internal struct de { } internal struct dk { } internal struct CDialogImplBaseT { }
    internal struct dr { } internal struct ds { } internal struct dt { }
    internal struct CSimpleMap { internal struct Wrapper { } } internal struct CSimpleArray { } internal struct ec { }
    internal struct CComEnum { } internal struct eg { } internal struct eh { } internal struct ei { } internal struct CComCritSecLock { }
    internal struct jo { } internal struct jr { } internal struct ju { } internal struct jw { }
    internal struct jy { } internal struct kn { }
}
// The files import std: its vector of menu items.
namespace std { internal struct MenuItemVector { } }

// gcroot<T>: a GCHandle to a T in an int field.
internal struct gcroot<T> { } internal struct FilterListIterator { }
internal struct CWnd { } internal struct CDialog { } internal struct CEdit { } internal struct CListCtrl { }
internal struct CTreeCtrl { } internal struct CMapStringToPtr { } internal struct CRuntimeClass { }
internal struct COleControlSite { } internal struct AFX_MSGMAP { } internal struct CPoint { }
internal struct HWND__ { } internal struct HDC__ { } internal struct HRGN__ { } internal struct tagMSG { }
internal struct tagSIZE { } internal struct tagRECT { } internal struct tagPOINT { } internal struct tagPOINTF { }
internal struct _POINTL { } internal struct tagNMHDR { } internal struct tagCREATESTRUCTW { }
internal struct tagFORMATETC { } internal struct tagSTGMEDIUM { } internal struct _TREEITEM { }
internal struct __POSITION { } internal struct _GUID { } internal struct _RTL_CRITICAL_SECTION { }
internal struct IUnknown { } internal struct IDispatch { } internal struct IMoniker { } internal struct IBindCtx { }
