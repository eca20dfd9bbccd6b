using System;
using System.Runtime.InteropServices;

namespace Pip.Util;

/// <summary>
/// Manages a DirectComposition desktop device, target, and root visual.
/// Releases all COM resources on Dispose.
/// </summary>
internal sealed class CompositionSurface : IDisposable
{
    nint _device;   // IDCompositionDevice2*
    nint _target;   // IDCompositionTarget*
    nint _visual;   // IDCompositionVisual2*

    // IID_IDCompositionDesktopDevice (created via DCompositionCreateDevice2)
    static readonly Guid IidDesktopDevice = new("5F4633FE-1E08-4CB8-8459-4BC2B40ABF8B");

    /// <summary>Runtime-callable wrapper for the root visual.</summary>
    public object RootVisual { get; }

    CompositionSurface(nint device, nint target, nint visual)
    {
        _device   = device;
        _target   = target;
        _visual   = visual;
        RootVisual = Marshal.GetObjectForIUnknown(visual);
    }

    public void Dispose()
    {
        // Releasing the wrapper first drops the runtime's reference before the raw pointers go; a
        // failure there must not stop the native releases below.
        try { Marshal.ReleaseComObject(RootVisual); } catch { }
        // Children are released before parents, visual then target then device, and each field is
        // zeroed so a second Dispose releases nothing twice.
        if (_visual  != nint.Zero) { Marshal.Release(_visual);  _visual  = nint.Zero; }
        if (_target  != nint.Zero) { Marshal.Release(_target);  _target  = nint.Zero; }
        if (_device  != nint.Zero) { Marshal.Release(_device);  _device  = nint.Zero; }
    }

    static void ThrowIfFailed(int hr, string operation)
    {
        // Any negative HRESULT is a failure; zero and positive success codes pass through.
        if (hr < 0)
            throw new COMException($"{operation} γ HRESULT 0x{hr:X8}", hr);
    }

    [DllImport("dcomp.dll", EntryPoint = "DCompositionCreateDevice2")]
    static extern int CreateDevice(nint renderingDevice, in Guid iid, out nint device);
}
