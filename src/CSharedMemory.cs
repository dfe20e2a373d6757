/*
 * Gives managed code access to a named shared memory block through native functions in
 * Inklude.dll. The constructor first obtains a native instance handle and then asks the native
 * side to create the block with the given name and size. Every later read, write and newly-written
 * query passes that same handle, so these calls rely on the constructor having run.
 */
using System.Runtime.InteropServices;

namespace velririo
{
    // ----------------------------------------------------------------
    //  SHARED MEMORY CLR exposed 클래스     
    // ----------------------------------------------------------------
    public class CSharedMemory
    {
        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true )]
        static extern System.IntPtr _inklude_createInstance();

        /// <summary>
        /// The name is marshalled as a null-terminated UTF-16 string (LPWStr), and the size is
        /// passed as an unsigned count.
        /// </summary>
        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool _inklude_createMemory(System.IntPtr pMem, [MarshalAs(UnmanagedType.LPWStr)] string memName, uint memSize);

        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool _inklude_readMemory(System.IntPtr pMem, [MarshalAs(UnmanagedType.LPArray)] byte[] buffer, uint readSize, uint offSet);

        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool _inklude_writeMemory(System.IntPtr pMem, [MarshalAs(UnmanagedType.LPArray), In] byte[] buffer, uint writeSize, uint offSet);

        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool _isNewlyWritten(System.IntPtr pMem);


        /// <summary>
        /// Opaque native instance handle from _inklude_createInstance; it is kept for the object's
        /// lifetime and is the first argument of every native call.
        /// </summary>
        System.IntPtr pMemory;

        // ----------------------------------------------------------------
        //  생성자 및 소멸자
        // ----------------------------------------------------------------
        public CSharedMemory(ref string MemoryName, uint MemorySize)
        {
            pMemory = _inklude_createInstance();

            // 생성자 래퍼 클래스에서 래퍼공유 메모리 생성
            _inklude_createMemory(pMemory, MemoryName, MemorySize);
        }

        /// <summary>
        /// Passes Buffer as a pointer to its first element, together with ReadSize and OffSet, and
        /// returns the native bool result unchanged; Buffer's length is not checked against
        /// ReadSize on the managed side.
        /// </summary>
        public bool ReadMemory(byte[] Buffer, uint ReadSize, uint OffSet)
        {
            return _inklude_readMemory(pMemory, Buffer, ReadSize, OffSet);
        }

        public bool WriteMemory(byte[] Buffer, uint WriteSize, uint OffSet)
        {
            return _inklude_writeMemory(pMemory, Buffer, WriteSize, OffSet);
        }

        public bool IsNewlyWritten()
        {
            return _isNewlyWritten(pMemory);
        }


    };

}
