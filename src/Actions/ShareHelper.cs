/*
 * Shares a list of paths through the Windows share sheet. It creates a hidden owner window, gets
 * the DataTransferManager bound to that window's handle through COM interop, and registers a
 * DataRequested handler. The handler turns each path into a storage folder or file only when the
 * sheet asks for data, so the captured list must still hold then. A timer closes the owner a
 * minute later.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wheel.Core;
using WinRT;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Wheel.Actions;

/// <summary>
/// Opens the Windows share sheet with the given files. The sheet is owned by
/// an invisible helper window and is shown through the raw
/// IDataTransferManagerInterop.ShowShareUIForWindow.
/// </summary>
public static class ShareHelper
{
    /// <summary>
    /// Interface ID passed as riid to GetForWindow.
    /// </summary>
    private static readonly Guid DataTransferManagerId = new(0xA5CAEE9B, 0x8708, 0x49D1, 0x8D, 0x36, 0x67, 0xD2, 0x5A, 0x8D, 0xA0, 0x0C);

    /// <summary>
    /// Method order must match the native vtable order.
    /// </summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        IntPtr GetForWindow([In] IntPtr appWindow, [In] ref Guid riid);
        void ShowShareUIForWindow(IntPtr appWindow);
    }

    public static void Share(IReadOnlyList<string> paths)
    {
        var owner = HelperWindow.Create();
        var hwnd = new WindowInteropHelper(owner).Handle;

        // Close the helper window after a minute.
        var closeLater = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Stopping first makes the timer fire only once.
        closeLater.Tick += (_, _) => { closeLater.Stop(); owner.Close(); };
        closeLater.Start();

        var interop = DataTransferManager.As<IDataTransferManagerInterop>();
        var dtmId = DataTransferManagerId;
        var manager = MarshalInterface<DataTransferManager>.FromAbi(interop.GetForWindow(hwnd, ref dtmId));
        manager.DataRequested += async (_, args) =>
        {
            // The deferral keeps the request open across the awaits, and completing it in finally
            // stops the sheet from waiting forever on failure.
            var deferral = args.Request.GetDeferral();
            try
            {
                var items = new List<IStorageItem>();
                foreach (var path in paths)
                    items.Add(Directory.Exists(path)
                        ? await StorageFolder.GetFolderFromPathAsync(path)
                        : await StorageFile.GetFileFromPathAsync(path));
                // For example, "C:\Docs\Report\" loses its trailing backslash and gives "Report",
                // and three paths give "3 items".
                args.Request.Data.Properties.Title =
                    paths.Count == 1 ? Path.GetFileName(paths[0].TrimEnd('\\')) : $"{paths.Count} items";
                args.Request.Data.SetStorageItems(items);
            }
            catch (Exception ex)
            {
                Log.Write($"Share failed: {ex}");
                args.Request.FailWithDisplayText("Braremex couldn't prepare these files for sharing.");
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The handler must already be attached before the sheet is shown.
        interop.ShowShareUIForWindow(hwnd);
    }
}
