/*
 * Captures the primary monitor of the default graphics adapter into a caller-supplied byte buffer,
 * using DXGI Desktop Duplication through Vortice. Create builds the D3D11 device, finds output 0
 * and starts duplication, returning null on any failure. The constructor adds a CPU-readable
 * staging texture the size of the desktop. Each Acquire waits for a frame, copies it on the GPU
 * into the staging texture and maps it. It then copies the rows into the buffer and always
 * releases the frame. A Lost result means this instance can no longer be used and a new one has to
 * be created.
 */
using System;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ResultCode = Vortice.DXGI.ResultCode;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Destek.Client.Windows.Services;

/// <summary>
/// DXGI Desktop Duplication. AcquireNextFrame donanım hızlandırmalı masaüstünü
/// GDI'nin aksine gerçekten yakalar.
/// </summary>
public sealed class DxgiCapture : IDisposable
{
    /// <summary>
    /// Frame means the buffer was filled. NoChange means the buffer was left untouched, either
    /// because the wait timed out or only the pointer changed. Lost means duplication failed.
    /// </summary>
    public enum Result { Frame, NoChange, Lost }

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication _dup;
    private readonly ID3D11Texture2D _staging;

    public int Width { get; }
    public int Height { get; }

    private DxgiCapture(ID3D11Device device, ID3D11DeviceContext context,
                        IDXGIOutputDuplication dup, int w, int h)
    {
        _device = device; _context = context; _dup = dup; Width = w; Height = h;
        // A Staging resource with CPU read access is the only kind that Map can read. CopyResource
        // requires it to have the same size and format as the duplicated desktop texture.
        _staging = device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
            BindFlags = BindFlags.None
        });
    }

    /// <summary>
    /// Varsayılan bağdaştırıcının birincil çıkışı (0. çıkış) için çoğaltmayı kurar.
    /// Kurulamazsa (güvenli masaüstü, erişim yok, desteklenmiyor) null döner; nedeni günlüğe yazılır.
    /// </summary>
    public static DxgiCapture? Create()
    {
        ID3D11Device? device = null;
        ID3D11DeviceContext? context = null;
        IDXGIOutputDuplication? dup = null;
        try
        {
            // Tried in order, highest first. The first level the hardware supports is used.
            FeatureLevel[] levels =
            [
                FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0,
                FeatureLevel.Level_9_3, FeatureLevel.Level_9_2, FeatureLevel.Level_9_1,
            ];
            // CheckError throws if creation fails, and the catch then disposes whatever was
            // created.
            D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, levels,
                out device, out context).CheckError();

            using var dxgiDevice = device!.QueryInterface<IDXGIDevice>();
            using var adapter = dxgiDevice.GetAdapter();
            // Only output 0 is captured. Without it the device and context are released here,
            // because the catch is not reached.
            if (adapter.EnumOutputs(0, out IDXGIOutput? output).Failure || output is null)
            {
                AppLog.Warn("Ekran yakalama kurulamadı: birincil çıkış bulunamadı");
                context?.Dispose();
                device.Dispose();
                return null;
            }

            int w, h;
            using (output)
            using (var output1 = output.QueryInterface<IDXGIOutput1>())
            {
                var r = output1.Description.DesktopCoordinates;
                // Size comes from desktop coordinates. For example, Left 0 and Right 1920 give a
                // width of 1920.
                w = r.Right - r.Left;
                h = r.Bottom - r.Top;
                // This throws for cases such as an unsupported system or a secure desktop, and
                // those cases end in the catch.
                dup = output1.DuplicateOutput(device);
            }
            // The new instance takes ownership of the device, context and duplication, and Dispose
            // releases them.
            return new DxgiCapture(device, context!, dup, w, h);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Ekran yakalama kurulamadı: " + ex.Message);
            dup?.Dispose();
            context?.Dispose();
            device?.Dispose();
            return null;
        }
    }

    /// <param name="timeoutMs">Yeni çerçeve gelmezse en fazla bu kadar bekler.</param>
    public Result Acquire(byte[] buffer, int timeoutMs)
    {
        var r = _dup.AcquireNextFrame((uint)timeoutMs, out OutduplFrameInfo info, out IDXGIResource? res);

        // On a timeout no frame was acquired, so ReleaseFrame must not run. That is why this
        // return comes before the try.
        if (r.Code == ResultCode.WaitTimeout.Code) return Result.NoChange;
        if (r.Failure) return Result.Lost;   // erişim kaybı, mod değişimi → yeniden kur

        try
        {
            // A LastPresentTime of zero means no new desktop image arrived, for example only the
            // pointer moved. The finally still releases the frame.
            if (info.LastPresentTime == 0) return Result.NoChange; // imleç biçimi vb.

            using (var tex = res!.QueryInterface<ID3D11Texture2D>())
                _context.CopyResource(_staging, tex);

            var map = _context.Map(_staging, 0, MapMode.Read, MapFlags.None);
            try
            {
                // RowPitch can be larger than Width * 4 because of row padding, so rows are copied
                // one by one into a packed buffer. At 1920×1080 each row is 7680 bytes, and the
                // buffer needs at least 8,294,400 bytes.
                int rowBytes = Width * 4;
                for (int y = 0; y < Height; y++)
                    Marshal.Copy(map.DataPointer + y * (nint)map.RowPitch, buffer, y * rowBytes, rowBytes);
            }
            finally { _context.Unmap(_staging, 0); }
            return Result.Frame;
        }
        catch
        {
            // Any exception during the copy, such as a buffer that is too small, is reported as
            // Lost.
            return Result.Lost;
        }
        finally
        {
            res?.Dispose();
            // An acquired frame has to be released before the next AcquireNextFrame. Errors from
            // the release are ignored so they don't hide the result.
            try { _dup.ReleaseFrame(); } catch { }
        }
    }

    public void Dispose()
    {
        // The objects are released in the reverse order of their creation, with the device last.
        _staging.Dispose();
        _dup.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}
