/*
 * Shows the system file and folder pickers for OwnerWindow and returns the chosen path. It returns
 * null when no owner is set or the user cancels. Each picker is tied to the owner's window handle
 * before it is shown, and the pick runs inside a DialogCoordinator scope that is disposed when the
 * method returns.
 */
using MeltaVik.Models;
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MeltaVik.Services
{
    public static class PickerService
    {
        /// <summary>
        /// Only these extensions are offered in the video file filter.
        /// </summary>
        private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".mov", ".avi", ".webm", ".m4v", ".wmv"];

        public static Window? OwnerWindow { get; set; }

        public static async Task<string?> PickVideoFileAsync()
        {
            if (OwnerWindow == null) return null;
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.VideosLibrary
            };
            foreach (var ext in VideoExtensions) picker.FileTypeFilter.Add(ext);
            Initialize(picker);
            using var scope = DialogCoordinator.BeginScope();
            var file = await picker.PickSingleFileAsync();
            return file?.Path;
        }

        public static async Task<string?> PickFolderAsync()
        {
            if (OwnerWindow == null) return null;
            var picker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.Desktop
            };
            // The wildcard filter sets no file-type restriction for the folder picker.
            picker.FileTypeFilter.Add("*");
            Initialize(picker);
            using var scope = DialogCoordinator.BeginScope();
            var folder = await picker.PickSingleFolderAsync();
            return folder?.Path;
        }

        private static void Initialize(object picker)
        {
            // WinRT pickers in a desktop app need an owner window handle. Both callers have
            // already checked OwnerWindow for null.
            var hwnd = WindowNative.GetWindowHandle(OwnerWindow!);
            InitializeWithWindow.Initialize(picker, hwnd);
        }
    }
}
