// Stand-in for DirectShowLib's FilterGraph, IFilterGraph2 and IBaseFilter (the library is not served by any
// package registry). These are the Windows DirectShow declarations (strmif.h) with the real CLSID, IIDs and vtable
// order; they hold only the members this project calls. The IFilterGraph and IGraphBuilder methods before
// AddSourceFilterForMoniker keep their vtable slots; where the project does not call them, pins, enumerators and
// media types are passed as IntPtr.
namespace DirectShowLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// The DirectShow filter graph manager (CLSID_FilterGraph).
    /// </summary>
    [ComImport]
    [Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    /// <summary>
    /// A DirectShow filter. The project only passes it on and casts it to IAMCameraControl, so no method is declared.
    /// </summary>
    [ComImport]
    [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
    }

    [ComImport]
    [Guid("36b73882-c2c8-11cf-8b46-00805f6cef60")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilterGraph2
    {
        #region IFilterGraph

        [PreserveSig]
        int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);

        [PreserveSig]
        int RemoveFilter([In] IBaseFilter pFilter);

        [PreserveSig]
        int EnumFilters([Out] out IntPtr ppEnum);

        [PreserveSig]
        int FindFilterByName([In, MarshalAs(UnmanagedType.LPWStr)] string pName, [Out] out IBaseFilter ppFilter);

        [PreserveSig]
        int ConnectDirect([In] IntPtr ppinOut, [In] IntPtr ppinIn, [In] IntPtr pmt);

        [PreserveSig]
        int Reconnect([In] IntPtr ppin);

        [PreserveSig]
        int Disconnect([In] IntPtr ppin);

        [PreserveSig]
        int SetDefaultSyncSource();

        #endregion

        #region IGraphBuilder

        [PreserveSig]
        int Connect([In] IntPtr ppinOut, [In] IntPtr ppinIn);

        [PreserveSig]
        int Render([In] IntPtr ppinOut);

        [PreserveSig]
        int RenderFile(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);

        [PreserveSig]
        int AddSourceFilter(
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFileName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName,
            [Out] out IBaseFilter ppFilter);

        [PreserveSig]
        int SetLogFile([In] IntPtr hFile);

        [PreserveSig]
        int Abort();

        [PreserveSig]
        int ShouldOperationContinue();

        #endregion

        #region IFilterGraph2

        /// <summary>
        /// Windows declares ReconnectEx and RenderEx after this method. This stub leaves them out,
        /// which keeps every slot above in place, but they cannot be called through this interface.
        /// </summary>
        [PreserveSig]
        int AddSourceFilterForMoniker(
            [In] IMoniker pMoniker,
            [In] IBindCtx pCtx,
            [In, MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFilterName,
            [Out] out IBaseFilter ppFilter);

        #endregion
    }
}
