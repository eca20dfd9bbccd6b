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
        if (_visual  != IntPtr.Zero) { Marshal.Release(_visual);  _visual  = IntPtr.Zero; }
        if (_target  != IntPtr.Zero) { Marshal.Release(_target);  _target  = IntPtr.Zero; }
        if (_device  != IntPtr.Zero) { Marshal.Release(_device);  _device  = IntPtr.Zero; }
    }

    /// <summary>
    /// Binds a DirectComposition desktop device to the window: a target for it and a root visual set on the target.
    /// </summary>
    public static unsafe CompositionSurface Create(IntPtr hwnd)
    {
        ThrowIfFailed(CreateDevice(0, IidDesktopDevice, out var device), "DCompositionCreateDevice2");
        var methods = *(nint**)device;
        // IDCompositionDesktopDevice::CreateTargetForHwnd (slot 24), IDCompositionDevice2::CreateVisual (slot 6)
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<nint, nint, int, out nint, int>)methods[24])(device, hwnd, 1, out var target), "CreateTargetForHwnd");
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<nint, out nint, int>)methods[6])(device, out var visual), "CreateVisual");
        // IDCompositionTarget::SetRoot (slot 3)
        ThrowIfFailed(((delegate* unmanaged[Stdcall]<nint, nint, int>)(*(nint**)target)[3])(target, visual), "SetRoot");
        return new CompositionSurface(device, target, visual);
    }

    /// <summary>Commits the changes made to the visual tree (IDCompositionDevice2::Commit, slot 3).</summary>
    public unsafe void Commit() => ThrowIfFailed(((delegate* unmanaged[Stdcall]<nint, int>)(*(nint**)_device)[3])(_device), "Commit");

    static void ThrowIfFailed(int hr, string operation)
    {
        // Any negative HRESULT is a failure; zero and positive success codes pass through.
        if (hr < 0)
            throw new COMException($"{operation} γ HRESULT 0x{hr:X8}", hr);
    }

    [DllImport("dcomp.dll", EntryPoint = "DCompositionCreateDevice2")]
    static extern int CreateDevice(nint renderingDevice, in Guid iid, out nint device);
}
