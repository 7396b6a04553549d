/* Stand-in for Word's automation (ProgID Word.Application), for running the helper under Wine, where
 * Word can't be had. An in-process COM server whose IDispatch objects (the application, its Documents,
 * a document and its Content) hold only the members that WordClipboardCaptureService calls.
 * Content.Paste() takes the clipboard's CF_UNICODETEXT; Content.WordOpenXML answers what was pasted as
 * a flat-OPC package, one paragraph a line, or an empty string when nothing was pasted.
 * Built and registered by stubs/wine/start. */
#include <windows.h>
#include <oleauto.h>
#include <stdlib.h>
#include <wchar.h>

/* {0ffd1e77-d137-498e-abf1-f04821407b75}, as registered by stubs/wine/start */
static const CLSID CLSID_WordApplication =
    {0x0ffd1e77, 0xd137, 0x498e, {0xab, 0xf1, 0xf0, 0x48, 0x21, 0x40, 0x7b, 0x75}};

enum kind { APPLICATION, DOCUMENTS, DOCUMENT, CONTENT };
enum member { VISIBLE = 1, DISPLAY_ALERTS, GET_DOCUMENTS, QUIT, ADD, GET_CONTENT, CLOSE, PASTE, WORD_OPEN_XML };
static const struct { const WCHAR *name; enum kind owner; } members[] = {
    [VISIBLE] = {L"Visible", APPLICATION},
    [DISPLAY_ALERTS] = {L"DisplayAlerts", APPLICATION},
    [GET_DOCUMENTS] = {L"Documents", APPLICATION},
    [QUIT] = {L"Quit", APPLICATION},
    [ADD] = {L"Add", DOCUMENTS},
    [GET_CONTENT] = {L"Content", DOCUMENT},
    [CLOSE] = {L"Close", DOCUMENT},
    [PASTE] = {L"Paste", CONTENT},
    [WORD_OPEN_XML] = {L"WordOpenXML", CONTENT},
};

typedef struct object {
    IDispatch iface;
    LONG refs;
    enum kind kind;
    struct object *content; /* a document's Content */
    WCHAR *text;            /* what Content.Paste() took */
} object;

static const IDispatchVtbl object_vtbl;

static object *new_object(enum kind kind)
{
    object *o = calloc(1, sizeof *o);
    if (o) {
        o->iface.lpVtbl = (IDispatchVtbl *)&object_vtbl;
        o->refs = 1;
        o->kind = kind;
    }
    return o;
}

static HRESULT STDMETHODCALLTYPE object_QueryInterface(IDispatch *This, REFIID riid, void **ppv)
{
    if (!IsEqualIID(riid, &IID_IUnknown) && !IsEqualIID(riid, &IID_IDispatch)) {
        *ppv = NULL;
        return E_NOINTERFACE;
    }
    *ppv = This;
    This->lpVtbl->AddRef(This);
    return S_OK;
}

static ULONG STDMETHODCALLTYPE object_AddRef(IDispatch *This)
{
    return InterlockedIncrement(&((object *)This)->refs);
}

static ULONG STDMETHODCALLTYPE object_Release(IDispatch *This)
{
    object *o = (object *)This;
    LONG refs = InterlockedDecrement(&o->refs);
    if (!refs) {
        if (o->content) o->content->iface.lpVtbl->Release(&o->content->iface);
        free(o->text);
        free(o);
    }
    return refs;
}

static HRESULT STDMETHODCALLTYPE object_GetTypeInfoCount(IDispatch *This, UINT *count)
{
    *count = 0;
    return S_OK;
}

static HRESULT STDMETHODCALLTYPE object_GetTypeInfo(IDispatch *This, UINT index, LCID lcid, ITypeInfo **info)
{
    *info = NULL;
    return DISP_E_BADINDEX;
}

static HRESULT STDMETHODCALLTYPE object_GetIDsOfNames(IDispatch *This, REFIID riid, LPOLESTR *names, UINT count,
                                                      LCID lcid, DISPID *ids)
{
    for (UINT i = 0; i < count; i++) ids[i] = DISPID_UNKNOWN;
    for (int m = VISIBLE; m <= WORD_OPEN_XML; m++) {
        if (members[m].owner == ((object *)This)->kind && !_wcsicmp(members[m].name, names[0])) {
            ids[0] = m;
            return count == 1 ? S_OK : DISP_E_UNKNOWNNAME;
        }
    }
    return DISP_E_UNKNOWNNAME;
}

static HRESULT paste(object *content)
{
    HANDLE handle;
    const WCHAR *text;

    if (!OpenClipboard(NULL)) return HRESULT_FROM_WIN32(GetLastError());
    free(content->text);
    content->text = NULL;
    if ((handle = GetClipboardData(CF_UNICODETEXT)) && (text = GlobalLock(handle))) {
        if (*text) content->text = _wcsdup(text);
        GlobalUnlock(handle);
    }
    CloseClipboard();
    return S_OK;
}

static BSTR word_open_xml(const WCHAR *text)
{
    static const WCHAR head[] =
        L"<?xml version=\"1.0\" standalone=\"yes\"?>"
        L"<pkg:package xmlns:pkg=\"http://schemas.microsoft.com/office/2006/xmlPackage\">"
        L"<pkg:part pkg:name=\"/_rels/.rels\" pkg:contentType=\"application/vnd.openxmlformats-package.relationships+xml\">"
        L"<pkg:xmlData><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
        L"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\""
        L" Target=\"word/document.xml\"/></Relationships></pkg:xmlData></pkg:part>"
        L"<pkg:part pkg:name=\"/word/document.xml\""
        L" pkg:contentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\">"
        L"<pkg:xmlData><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
        L"<w:p><w:r><w:t xml:space=\"preserve\">";
    static const WCHAR next_paragraph[] = L"</w:t></w:r></w:p><w:p><w:r><w:t xml:space=\"preserve\">";
    static const WCHAR tail[] = L"</w:t></w:r></w:p></w:body></w:document></pkg:xmlData></pkg:part></pkg:package>";
    WCHAR *xml, *end;
    BSTR result;

    if (!text) return SysAllocString(L"");
    /* no character grows beyond a paragraph break */
    if (!(xml = malloc((wcslen(head) + wcslen(text) * wcslen(next_paragraph) + wcslen(tail) + 1) * sizeof *xml)))
        return NULL;
    end = wcscpy(xml, head) + wcslen(head);
    for (const WCHAR *c = text; *c; c++) {
        const WCHAR *piece = *c == '&' ? L"&amp;" : *c == '<' ? L"&lt;" : *c == '>' ? L"&gt;"
                           : *c == '\r' || *c == '\n' ? next_paragraph : NULL;
        if (*c == '\n' && c > text && c[-1] == '\r') continue;
        if (!piece) *end++ = *c;
        else end = wcscpy(end, piece) + wcslen(piece);
    }
    wcscpy(end, tail);
    result = SysAllocString(xml);
    free(xml);
    return result;
}

static HRESULT STDMETHODCALLTYPE object_Invoke(IDispatch *This, DISPID id, REFIID riid, LCID lcid, WORD flags,
                                               DISPPARAMS *params, VARIANT *result, EXCEPINFO *excep, UINT *arg_err)
{
    object *o = (object *)This, *child = NULL;

    if (id < VISIBLE || id > WORD_OPEN_XML || members[id].owner != o->kind) return DISP_E_MEMBERNOTFOUND;
    switch (id) {
    case GET_DOCUMENTS:
        child = new_object(DOCUMENTS);
        break;
    case ADD:
        child = new_object(DOCUMENT);
        break;
    case GET_CONTENT:
        if (!o->content && !(o->content = new_object(CONTENT))) return E_OUTOFMEMORY;
        child = o->content;
        child->iface.lpVtbl->AddRef(&child->iface);
        break;
    case PASTE:
        return paste(o);
    case WORD_OPEN_XML:
        if (result) {
            V_VT(result) = VT_BSTR;
            if (!(V_BSTR(result) = word_open_xml(o->text))) return E_OUTOFMEMORY;
        }
        return S_OK;
    default: /* Visible, DisplayAlerts, Close, Quit: nothing to show, save or end */
        return S_OK;
    }
    if (!child) return E_OUTOFMEMORY;
    if (!result) {
        child->iface.lpVtbl->Release(&child->iface);
        return S_OK;
    }
    V_VT(result) = VT_DISPATCH;
    V_DISPATCH(result) = &child->iface;
    return S_OK;
}

static const IDispatchVtbl object_vtbl = {
    object_QueryInterface, object_AddRef, object_Release, object_GetTypeInfoCount,
    object_GetTypeInfo, object_GetIDsOfNames, object_Invoke,
};

static HRESULT STDMETHODCALLTYPE factory_QueryInterface(IClassFactory *This, REFIID riid, void **ppv)
{
    if (!IsEqualIID(riid, &IID_IUnknown) && !IsEqualIID(riid, &IID_IClassFactory)) {
        *ppv = NULL;
        return E_NOINTERFACE;
    }
    *ppv = This;
    return S_OK;
}

static ULONG STDMETHODCALLTYPE factory_AddRef(IClassFactory *This) { return 2; }

static ULONG STDMETHODCALLTYPE factory_Release(IClassFactory *This) { return 1; }

static HRESULT STDMETHODCALLTYPE factory_CreateInstance(IClassFactory *This, IUnknown *outer, REFIID riid, void **ppv)
{
    object *application;
    HRESULT hr;

    *ppv = NULL;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (!(application = new_object(APPLICATION))) return E_OUTOFMEMORY;
    hr = object_QueryInterface(&application->iface, riid, ppv);
    object_Release(&application->iface);
    return hr;
}

static HRESULT STDMETHODCALLTYPE factory_LockServer(IClassFactory *This, BOOL lock) { return S_OK; }

static const IClassFactoryVtbl factory_vtbl = {
    factory_QueryInterface, factory_AddRef, factory_Release, factory_CreateInstance, factory_LockServer,
};
static IClassFactory factory = {(IClassFactoryVtbl *)&factory_vtbl};

__declspec(dllexport) HRESULT WINAPI DllGetClassObject(REFCLSID rclsid, REFIID riid, void **ppv)
{
    if (!IsEqualCLSID(rclsid, &CLSID_WordApplication)) {
        *ppv = NULL;
        return CLASS_E_CLASSNOTAVAILABLE;
    }
    return factory_QueryInterface(&factory, riid, ppv);
}

__declspec(dllexport) HRESULT WINAPI DllCanUnloadNow(void) { return S_FALSE; }
