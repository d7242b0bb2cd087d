using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ObviLix.ShellExtension;

// The shell's own interfaces (shobjidl.h, thumbcache.h, propsys.h), methods in vtable order.

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
public interface IPreviewHandler
{
    void SetWindow(nint hwnd, ref RECT prc);
    void SetRect(ref RECT prc);
    void DoPreview();
    void Unload();
    void SetFocus();
    void QueryFocus(out nint phwnd);
    // Returns the HRESULT itself: S_OK when handled, S_FALSE when not.
    [PreserveSig]
    uint TranslateAccelerator(ref MSG pmsg);
}

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
public interface IInitializeWithFile
{
    void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
}

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("e357fccd-a995-4576-b01f-234630154e96")]
public interface IThumbnailProvider
{
    void GetThumbnail(uint cx, out nint phbmp, out WTS_ALPHATYPE pdwAlpha);
}

[ComVisible(true)]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
public interface IInitializeWithStream
{
    void Initialize(IStream pstream, uint grfMode);
}
