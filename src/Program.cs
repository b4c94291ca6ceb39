using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using ISP;

namespace FwUpdate
{
    /// <summary>
    /// The fields follow the Win32 PROCESS_INFORMATION order, with each handle and ID as a 32-bit
    /// integer.
    /// </summary>
    public struct ProcessInfo
    {
        public Int32 hProcess;
        public Int32 hThread;
        public Int32 ProcessId;
        public Int32 ThreadId;
    }
    /// <summary>
    /// These values are the SW_* codes ShowWindow takes; ShowMaximized and Maximize share 3.
    /// </summary>
    public enum WindowShowStyle : uint
    {
        /// <summary>Hides the window and activates another window.</summary>
        /// <remarks>See SW_HIDE</remarks>
        Hide = 0,
        /// <summary>Activates and displays a window. If the window is minimized 
        /// or maximized, the system restores it to its original size and 
        /// position. An application should specify this flag when displaying 
        /// the window for the first time.</summary>
        /// <remarks>See SW_SHOWNORMAL</remarks>
        ShowNormal = 1,
        /// <summary>Activates the window and displays it as a minimized window.</summary>
        /// <remarks>See SW_SHOWMINIMIZED</remarks>
        ShowMinimized = 2,
        /// <summary>Activates the window and displays it as a maximized window.</summary>
        /// <remarks>See SW_SHOWMAXIMIZED</remarks>
        ShowMaximized = 3,
        /// <summary>Maximizes the specified window.</summary>
        /// <remarks>See SW_MAXIMIZE</remarks>
        Maximize = 3,
        /// <summary>Displays a window in its most recent size and position. 
        /// This value is similar to the <see cref="ShowNormal"/>, except 
        /// the window is not actived.</summary>
        /// <remarks>See SW_SHOWNOACTIVATE</remarks>
        ShowNormalNoActivate = 4,
        /// <summary>Activates the window and displays it in its current size 
        /// and position.</summary>
        /// <remarks>See SW_SHOW</remarks>
        Show = 5,
        /// <summary>Minimizes the specified window and activates the next 
        /// top-level window in the Z order.</summary>
        /// <remarks>See SW_MINIMIZE</remarks>
        Minimize = 6,
        /// <summary>Displays the window as a minimized window. This value is 
        /// similar to <see cref="ShowMinimized"/>, except the 
        /// window is not activated.</summary>
        /// <remarks>See SW_SHOWMINNOACTIVE</remarks>
        ShowMinNoActivate = 7,
        /// <summary>Displays the window in its current size and position. This 
        /// value is similar to <see cref="Show"/>, except the 
        /// window is not activated.</summary>
        /// <remarks>See SW_SHOWNA</remarks>
        ShowNoActivate = 8,
        /// <summary>Activates and displays the window. If the window is 
        /// minimized or maximized, the system restores it to its original size 
        /// and position. An application should specify this flag when restoring 
        /// a minimized window.</summary>
        /// <remarks>See SW_RESTORE</remarks>
        Restore = 9,
        /// <summary>Sets the show state based on the SW_* value specified in the 
        /// STARTUPINFO structure passed to the CreateProcess function by the 
        /// program that started the application.</summary>
        /// <remarks>See SW_SHOWDEFAULT</remarks>
        ShowDefault = 10,
        /// <summary>Windows CE only.
        /// <para>Minimizes a window, even if the thread that owns the window is not 
        /// responding. This flag should only be used when minimizing windows 
        /// from a different thread.</para>
        /// </summary>
        /// <remarks>See SW_FORCEMINIMIZE</remarks>
        ForceMinimized = 11
    }
    static class Program
    {
        /// <summary>
        /// coredll.dll holds the Windows CE versions of these window calls.
        /// </summary>
        [DllImport("coredll.dll")]
        static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);
        [DllImport("coredll.dll")]
        static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);
        /// <summary>
        /// SendMessage returns only after the target window has handled the message, so each
        /// progress step waits on the receiver.
        /// </summary>
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern int SendMessage(IntPtr hwnd, uint msg, uint wParam, uint lParam);

        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [MTAThread]
        static void Main()
        {
            // CodeBase gives the executable's location as a URI, and firmware is looked up in a
            // Firmware folder beside it.
            string appFolder = System.IO.Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
            SystemConfig.SearchPath = appFolder + "\\Firmware";

            // The taskbar is hidden for the whole run and shown again once MainForm closes and Run
            // returns.
            hideTaskBar(true);

            Application.Run(new FwUpdate.MainForm());

            hideTaskBar(false);

        }
        /// <summary>
        /// true hides the shell taskbar (0, SW_HIDE) and false shows it (1, SW_SHOWNORMAL). If no
        /// HHTaskBar window is found, nothing changes. This method always returns 0.
        /// </summary>
        public static int hideTaskBar(bool mode)
        {
            IntPtr hwnd = IntPtr.Zero;

            hwnd = FindWindowW("HHTaskBar", null);
            if (hwnd != IntPtr.Zero)
                if (mode)
                {
                    ShowWindow(hwnd, WindowShowStyle.Hide);
                }
                else
                {
                    ShowWindow(hwnd, WindowShowStyle.ShowNormal);
                }

            return 0;
        }

        public static int SendMessage2AP(UInt32 command)
        {
            IntPtr HWND;
            // The receiver is looked up by the window title "Update" on every call, not by class.
            HWND = FindWindowW(null, "Update");
            // Message 8888 carries the ISP command code in wParam and 1 in lParam.
            SendMessage(HWND, 8888, command, 1);
            return 0;
        }

    }
}
