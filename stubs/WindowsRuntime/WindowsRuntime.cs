// Stand-in for the Windows Runtime on machines that have none (Mono on Linux): only the members that
// src/WindowsCapture.cs calls. It behaves as a Windows without Windows.Graphics.Capture: ApiInformation
// reports the capture members absent, and every other member throws PlatformNotSupportedException.
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

static class Absent {
    internal static Exception Capture() { return new PlatformNotSupportedException("The Windows Runtime is not available on this system"); }
}

namespace Windows.Foundation {
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
    public interface IAsyncAction { }
    public interface IAsyncOperation<TResult> { }
}

namespace Windows.Foundation.Metadata {
    public static class ApiInformation {
        /// <summary>
        /// Always false in this stub, whatever the names; on Windows it reports whether the running
        /// system has that member.
        /// </summary>
        public static bool IsPropertyPresent(string typeName, string propertyName) { return false; }
        public static bool IsMethodPresent(string typeName, string methodName) { return false; }
    }
}

namespace Windows.Graphics {
    public struct SizeInt32 { public int Width; public int Height; }
}

namespace Windows.Graphics.DirectX {
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11 {
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture {
    public enum GraphicsCaptureAccessKind { Borderless = 0 }

    public static class GraphicsCaptureAccess {
        public static IAsyncOperation<Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus> RequestAccessAsync(GraphicsCaptureAccessKind kind) { throw Absent.Capture(); }
    }

    public sealed class GraphicsCaptureItem {
        GraphicsCaptureItem() { }
        public SizeInt32 Size { get { throw Absent.Capture(); } }
    }

    public sealed class GraphicsCaptureSession : IDisposable {
        GraphicsCaptureSession() { }
        /// <summary>
        /// Always false here, unlike Windows, where it reports whether the system supports capture.
        /// </summary>
        public static bool IsSupported() { return false; }
        public bool IsBorderRequired { get { throw Absent.Capture(); } set { throw Absent.Capture(); } }
        public void StartCapture() { throw Absent.Capture(); }
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable {
        Direct3D11CaptureFrame() { }
        public SizeInt32 ContentSize { get { throw Absent.Capture(); } }
        public IDirect3DSurface Surface { get { throw Absent.Capture(); } }
        public TimeSpan SystemRelativeTime { get { throw Absent.Capture(); } }
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable {
        Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) { throw Absent.Capture(); }
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) { throw Absent.Capture(); }
        public event TypedEventHandler<Direct3D11CaptureFramePool, object> FrameArrived { add { throw Absent.Capture(); } remove { throw Absent.Capture(); } }
        public Direct3D11CaptureFrame TryGetNextFrame() { throw Absent.Capture(); }
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat format, int buffers, SizeInt32 size) { throw Absent.Capture(); }
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging {
    public enum BitmapAlphaMode { Premultiplied = 0, Straight = 1, Ignore = 2 }

    public sealed class SoftwareBitmap : IDisposable {
        SoftwareBitmap() { }
        public static IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface, BitmapAlphaMode alpha) { throw Absent.Capture(); }
        public int PixelWidth { get { throw Absent.Capture(); } }
        public int PixelHeight { get { throw Absent.Capture(); } }
        public void CopyToBuffer(IBuffer buffer) { throw Absent.Capture(); }
        public void Dispose() { }
    }

    public sealed class BitmapEncoder {
        BitmapEncoder() { }
        public static Guid PngEncoderId { get { throw Absent.Capture(); } }
        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) { throw Absent.Capture(); }
        public void SetSoftwareBitmap(SoftwareBitmap bitmap) { throw Absent.Capture(); }
        public IAsyncAction FlushAsync() { throw Absent.Capture(); }
    }
}

namespace Windows.Security.Authorization.AppCapabilityAccess {
    public enum AppCapabilityAccessStatus { DeniedBySystem = 0, NotDeclaredByApp = 1, DeniedByUser = 2, UserPromptRequired = 3, Allowed = 4 }
}

namespace Windows.Storage.Streams {
    public interface IBuffer { }
    public interface IRandomAccessStream : IDisposable { void Seek(ulong position); }

    public sealed class InMemoryRandomAccessStream : IRandomAccessStream {
        /// <summary>
        /// Throws on construction in this stub, unlike Windows, where it creates an empty in-memory
        /// stream.
        /// </summary>
        public InMemoryRandomAccessStream() { throw Absent.Capture(); }
        public void Seek(ulong position) { throw Absent.Capture(); }
        public void Dispose() { }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime {
    public static class WindowsRuntimeExtensions {
        public static Task AsTask(this IAsyncAction source) { throw Absent.Capture(); }
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) { throw Absent.Capture(); }
        public static IBuffer AsBuffer(this byte[] source) { throw Absent.Capture(); }
        public static Stream AsStreamForRead(this IRandomAccessStream source) { throw Absent.Capture(); }
    }
}
