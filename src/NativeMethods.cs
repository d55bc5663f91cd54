/*
 * Imports Win32 SendMessage from user32.dll, passing a RECT by reference as lParam so the window
 * can read or fill the rectangle.
 */
namespace MusicNowPlaying
{
    internal static class NativeMethods
    {
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref RECT lParam);

        /// <summary>
        /// Right and Bottom are edge coordinates, not width and height.
        /// </summary>
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
