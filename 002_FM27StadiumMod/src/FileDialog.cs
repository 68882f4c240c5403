/*
 * Shows the Windows open-file dialog on a new STA background thread and hands the chosen path, or
 * null, to a callback, allowing only one dialog at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;

namespace FM27StadiumMod;

/// <summary>
/// GetOpenFileName needs an STA thread and its own message loop while it's
/// open, so it runs on a throwaway one with the game's window as owner.
/// </summary>
internal static class FileDialog
{
    /// <summary>
    /// Standard open-dialog flags: the picked file and its folder must exist, the process working
    /// directory is left unchanged, and the Explorer-style dialog is used.
    /// </summary>
    private const int OFN_FILEMUSTEXIST = 0x1000, OFN_PATHMUSTEXIST = 0x0800, OFN_NOCHANGEDIR = 0x0008, OFN_EXPLORER = 0x80000;

    /// <summary>
    /// Field order and types follow the Win32 OPENFILENAMEW structure; lpstrFile is a raw pointer
    /// because the dialog writes the chosen path into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int lStructSize;
        public nint hwndOwner, hInstance;
        public string? lpstrFilter, lpstrCustomFilter;
        public int nMaxCustFilter, nFilterIndex;
        public nint lpstrFile;
        public int nMaxFile;
        public string? lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir, lpstrTitle;
        public int Flags;
        public short nFileOffset, nFileExtension;
        public string? lpstrDefExt;
        public nint lCustData, lpfnHook;
        public string? lpTemplateName;
        public nint pvReserved;
        public int dwReserved, FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileNameW(ref OpenFileName ofn);

    [DllImport("user32.dll")]
    private static extern nint GetActiveWindow();

    /// <summary>
    /// 1 while a dialog is open and 0 otherwise; changed only through Interlocked.
    /// </summary>
    private static int _busy;

    /// <summary>Filter is NUL-separated pairs, "All picture files\0*.png;*.gif\0".</summary>
    public static bool Open(string title, string filter, Action<string?> onDone)
    {
        // Exchange returns the old value, so a second call while a dialog is open returns false
        // and does nothing.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return false;
        // Read on the calling thread, because GetActiveWindow reports only windows of the thread
        // that calls it.
        var owner = GetActiveWindow();
        var t = new Thread(() =>
        {
            string? path = null;
            // Path buffer of 1024 UTF-16 characters; nMaxFile is given in characters, not bytes.
            var buf = Marshal.AllocHGlobal(1024 * 2);
            try
            {
                // An empty string at the start means the dialog opens with no file name filled in.
                Marshal.WriteInt16(buf, 0);
                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    hwndOwner = owner,
                    lpstrFilter = filter,
                    lpstrFile = buf,
                    nMaxFile = 1024,
                    lpstrTitle = title,
                    Flags = OFN_FILEMUSTEXIST | OFN_PATHMUSTEXIST | OFN_NOCHANGEDIR | OFN_EXPLORER
                };
                // False on cancel or error, leaving path null.
                if (GetOpenFileNameW(ref ofn))
                    path = Marshal.PtrToStringUni(buf);
            }
            catch (Exception e) { Plugin.Logger.LogError($"File dialog: {e.Message}"); }
            finally
            {
                Marshal.FreeHGlobal(buf);
                // The flag is cleared before onDone, so the callback may open another dialog;
                // onDone runs on this dialog thread, not the caller's, and gets null after an
                // exception too.
                Interlocked.Exchange(ref _busy, 0);
                onDone(path);
            }
        }) { IsBackground = true, Name = "FM27StadiumMod file dialog" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return true;
    }
}
