// Stand-in for a Windows named mutex (off Windows only): Windows shares a named mutex between the
// processes of a session, while Mono 6.8 keeps it inside one process, so a second copy of the
// program would not see the first. This one holds an flock() on /tmp/<name>.lock instead; the
// kernel drops the lock when the process ends, as Windows abandons a mutex.
using System.IO;
using System.Runtime.InteropServices;

namespace MusicNowPlaying
{
    internal sealed class Mutex : IDisposable
    {
        private const int O_RDWR_CREAT = 0x2 | 0x40, LOCK_EX_NB = 2 | 4, LOCK_UN = 8;
        private int _fd;

        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags, int mode);
        [DllImport("libc")] private static extern int flock(int fd, int operation);
        [DllImport("libc")] private static extern int close(int fd);

        /// <summary>The program asks for initial ownership, so the lock is taken whenever it is free.</summary>
        public Mutex(bool initiallyOwned, string name, out bool createdNew)
        {
            _fd = open(Path.Combine(Path.GetTempPath(), name + ".lock"), O_RDWR_CREAT, 0x1B6);
            createdNew = _fd >= 0 && flock(_fd, LOCK_EX_NB) == 0;
        }

        public void ReleaseMutex() => flock(_fd, LOCK_UN);

        public void Dispose()
        {
            if (_fd >= 0) close(_fd);
            _fd = -1;
        }
    }
}
