// Stand-in for DirectShowLib's IAMCameraControl, CameraControlProperty and CameraControlFlags (the library is not
// served by any package registry). These are the Windows DirectShow declarations (strmif.h) with the real IID,
// values and vtable order; they hold only the members this project calls.
namespace DirectShowLib
{
    using System;
    using System.Runtime.InteropServices;

    public enum CameraControlProperty
    {
        Pan = 0,
        Tilt,
        Roll,
        Zoom,
        Exposure,
        Iris,
        Focus
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2
    }

    /// <summary>
    /// The camera control interface of a video capture filter (pan, tilt, zoom and the rest).
    /// </summary>
    [ComImport]
    [Guid("C6E13370-30AC-11d0-A18C-00A0C9118956")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMCameraControl
    {
        [PreserveSig]
        int GetRange(
            [In] CameraControlProperty Property,
            [Out] out int pMin,
            [Out] out int pMax,
            [Out] out int pSteppingDelta,
            [Out] out int pDefault,
            [Out] out CameraControlFlags pCapsFlags);

        [PreserveSig]
        int Set([In] CameraControlProperty Property, [In] int lValue, [In] CameraControlFlags Flags);

        [PreserveSig]
        int Get([In] CameraControlProperty Property, [Out] out int lValue, [Out] out CameraControlFlags Flags);
    }
}
