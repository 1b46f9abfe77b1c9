// Stand-in for the mshtml interop types (not served here): the document, selection and text range
// interfaces that the product information search calls. They carry the Windows interface ids and
// are called through IDispatch by member name, so they work on the WebBrowser's document.
using System.Runtime.InteropServices;

namespace mshtml
{
    [ComImport]
    [Guid("332C4425-26CB-11D0-B483-00C04FD90119")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLDocument2
    {
        IHTMLSelectionObject selection { get; }
    }

    [ComImport]
    [Guid("3050F25A-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLSelectionObject
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object createRange();
    }

    [ComImport]
    [Guid("3050F220-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IHTMLTxtRange
    {
        void collapse(bool Start = true);

        bool findText(string String, int count = 1, int Flags = 0);

        void select();
    }
}
