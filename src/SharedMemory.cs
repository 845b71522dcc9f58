/*
 * Creates two named shared-memory sections backed by the paging file, a 256-byte one for speech
 * commands and a 1024-byte one for skeleton values, each paired with a named mutex. The private
 * constructor runs once through the static field initializer, creating or opening each section and
 * mapping a read-write view, and throws with the Win32 error code if either step fails. Each write
 * method takes its section's mutex, increments that section's counter, builds a space-separated
 * text message and copies its UTF-16 characters to the start of the view before releasing the
 * mutex. Dispose unmaps both views and closes every handle.
 */
namespace Jack_Kinect
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;

    public class SharedMemory : IDisposable
    {
        public struct SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public bool bInheritHandle;
        }
        /// <summary>
        /// Values are the Win32 page protection constants PAGE_READONLY and PAGE_READWRITE that
        /// CreateFileMapping expects.
        /// </summary>
        [Flags]
        private enum FileProtection : uint
        {
            ReadOnly = 0x2,
            ReadWrite = 0x04
        }

        /// <summary>
        /// Values are the Win32 FILE_MAP_READ and FILE_MAP_WRITE access bits, so ReadWrite is 0x06.
        /// </summary>
        [Flags]
        private enum FileRights : uint
        {
            Read = 0x04,
            Write = 0x02,
            ReadWrite = Read | Write
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateFileMapping(IntPtr hFile, int lpAttributes,
            FileProtection flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenFileMapping(FileRights dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject,
          FileRights dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);

        [DllImport("Kernel32.dll")]
        private static extern bool UnmapViewOfFile(IntPtr map);

        [DllImport("kernel32.dll")]
        private static extern int CloseHandle(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr CreateMutex(IntPtr lpSecurityAttributes, bool initialOwner, string name);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr ReleaseMutex(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, int
            dwMilliseconds);

        /// <summary>
        /// A file handle of -1 is INVALID_HANDLE_VALUE, which makes CreateFileMapping back the
        /// section with the system paging file instead of a disk file.
        /// </summary>
        private static readonly IntPtr NoFileHandle = new IntPtr(-1);
        /// <summary>
        /// Built by the static initializer on first use of the class; if the constructor throws,
        /// the runtime wraps the exception in a TypeInitializationException.
        /// </summary>
        private static SharedMemory s_sharedMemory = new SharedMemory();

        public static SharedMemory Instance { get { return s_sharedMemory; } }

        private IntPtr speechFileHandle;
        private IntPtr speechFileMap;
        private IntPtr speechMutexHandle;
        private IntPtr skelDataFileHandle;
        private IntPtr skelDataFileMap;
        private IntPtr skelDataMutexHandle;
        /// <summary>
        /// Each counter is incremented only while its mutex is held; as a uint it wraps to 0 after
        /// 4294967295.
        /// </summary>
        private uint speechCount = 0;
        private uint skelCount = 0;

        private SharedMemory()
        {
            // Sizes are in bytes, and the write methods copy 2-byte UTF-16 characters, so the
            // speech view holds 128 characters and the skeleton view holds 512.
            uint speechSize = 256;
            String speechName = "Local\\Jack_Speech";
            String speechMutexName = "JackKinectSpeechMutex";

            uint skelDataSize = 1024;
            String skelDataName = "Local\\Jack_SkelData";
            String skelDataMutexName = "JackKinectSkelDataMutex";

            // Create the section object to be shared between processes
            speechFileHandle = SharedMemory.CreateFileMapping(NoFileHandle,
            0, FileProtection.ReadWrite, 0, speechSize, speechName);

            // If a section with this name already exists, CreateFileMapping returns a handle to
            // that section rather than failing, so whichever process starts first creates it.
            if (speechFileHandle == IntPtr.Zero)
            {
                throw new System.Exception("SpeechFileHandle Open/Create error: " +
                Marshal.GetLastWin32Error());
            }

            // Create the mutex
            speechMutexHandle = SharedMemory.CreateMutex(IntPtr.Zero, false, speechMutexName); 

            // Map the section object into our process memory
            speechFileMap = SharedMemory.MapViewOfFile(speechFileHandle,
             FileRights.ReadWrite, 0, 0, speechSize);

            if (speechFileMap == IntPtr.Zero)
            {
                throw new System.Exception("SpeechFileMap error: " +
                 Marshal.GetLastWin32Error());
            }

            // Create the section object to be shared between processes
            skelDataFileHandle = SharedMemory.CreateFileMapping(NoFileHandle,
            0, FileProtection.ReadWrite, 0, skelDataSize, skelDataName);

            if (skelDataFileHandle == IntPtr.Zero)
            {
                throw new System.Exception("SkelDataFileHandle Open/Create error: " +
                Marshal.GetLastWin32Error());
            }

            // Create the mutex
            skelDataMutexHandle = SharedMemory.CreateMutex(IntPtr.Zero, false, skelDataMutexName); 

            // Map the section object into our process memory
            skelDataFileMap = SharedMemory.MapViewOfFile(skelDataFileHandle,
             FileRights.ReadWrite, 0, 0, skelDataSize);

            if (skelDataFileMap == IntPtr.Zero)
            {
                throw new System.Exception("SkelDataFileMap error: " +
                 Marshal.GetLastWin32Error());
            }
        }

        public void Dispose()
        {
            // Each view is unmapped before the handle of its section is closed.
            if (speechFileMap != IntPtr.Zero)
            {
                SharedMemory.UnmapViewOfFile(speechFileMap);
            }

            if (speechFileHandle != IntPtr.Zero)
            {
                SharedMemory.CloseHandle(speechFileHandle);
            }

            if (speechMutexHandle != IntPtr.Zero)
            {
                SharedMemory.CloseHandle(speechMutexHandle);
            }

            // Zeroing the handles makes a second Dispose call skip every unmap and close.
            speechFileMap = speechFileHandle = speechMutexHandle = IntPtr.Zero;


            if (skelDataFileMap != IntPtr.Zero)
            {
                SharedMemory.UnmapViewOfFile(skelDataFileMap);
            }

            if (skelDataFileHandle != IntPtr.Zero)
            {
                SharedMemory.CloseHandle(skelDataFileHandle);
            }

            if (skelDataMutexHandle != IntPtr.Zero)
            {
                SharedMemory.CloseHandle(skelDataMutexHandle);
            }

            skelDataFileMap = skelDataFileHandle = skelDataMutexHandle = IntPtr.Zero;
        }

        public void WriteSpeechCommand(int command)
        {
            WaitForSingleObject(speechMutexHandle, -1); // Wait indefinitely.
            // The count changes on every write, so two identical commands in a row still produce
            // different text in the view.
            speechCount++;
            // For example, count 9 and command 42 give "9 42" plus seven spaces, 11 characters or
            // 22 bytes. No terminator is written, so the padding overwrites up to seven leftover
            // characters of a longer earlier message.
            string s = speechCount.ToString() + " " + command.ToString() + "       ";
            Marshal.Copy(s.ToCharArray(), 0, this.speechFileMap, s.Length);
            ReleaseMutex(speechMutexHandle);
        }


        public void WriteSkeletonData(float[] data)
        {
            WaitForSingleObject(skelDataMutexHandle, -1); // Wait indefinitely.
            skelCount++;
            // For example, count 3 and data {0.5, 1} give "3 2 0.5 1 ", where the second number
            // tells how many values follow. There is no padding, so text from a longer earlier
            // message can remain after the new one.
            string s = skelCount.ToString() + " " + data.Count().ToString() + " ";
            foreach (var value in data)
            {
                // float.ToString uses the current culture, so the decimal separator may be a comma
                // instead of a point.
                s += value.ToString() + " ";
            }

            // Writes 2 * s.Length bytes into a 1024-byte view, and every float adds its text plus
            // a space. A message is only fully written while its length stays within 512
            // characters; a longer one is cut at 512, so nothing is written past the view.
            Marshal.Copy(s.ToCharArray(), 0, this.skelDataFileMap, Math.Min(s.Length, 512));
            // The mutex is released only after the copy completes, so a process holding the same
            // named mutex never sees a half-written message.
            ReleaseMutex(skelDataMutexHandle);
        }

    }
}
