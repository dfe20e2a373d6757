/*
 * Wraps a native TCP client from Inklude.dll in a managed class. The constructor obtains the
 * native instance handle. Each method forwards its arguments, with that handle, to the matching
 * native function: Initialize takes a receive port, SetDestination a remote address and port, and
 * Send and Receive a buffer and a byte count. Send and Receive return the native uint result
 * unchanged, while Initialize and SetDestination return nothing, so any failure in those two does
 * not reach the caller.
 */
using System.Runtime.InteropServices;


namespace velririo
{
    // ----------------------------------------------------------------
    //  TCP 서버 클라이언트 매니저용 CLR exposed 클래스     
    // ----------------------------------------------------------------
    public class uzCTcpClient
    {
        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern System.IntPtr _inklude_tcp_client_create_instance();

        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern void _inklude_tcp_client_initialize(System.IntPtr _ptr, uint nRecvPort);

        /// <summary>
        /// Address is marshalled as a null-terminated UTF-16 string (LPWStr).
        /// </summary>
        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern void _inklude_tcp_client_set_distination(System.IntPtr _ptr, [MarshalAs(UnmanagedType.LPWStr)] string Address, uint nPort);

        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint _inklude_tcp_client_send(System.IntPtr _ptr, [MarshalAs(UnmanagedType.LPArray), In] byte[] buffer, uint sendSize);

        /// <summary>
        /// Only the array pointer and recvSize are passed, so buffer's length is not checked
        /// against recvSize on the managed side; Out marks buffer as filled by the native call.
        /// </summary>
        [DllImport("Inklude.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern uint _inklude_tcp_client_receive(System.IntPtr _ptr, [MarshalAs(UnmanagedType.LPArray), Out] byte[] buffer, uint recvSize);

        /// <summary>
        /// Native handle from _inklude_tcp_client_create_instance, shared by every call this object
        /// makes.
        /// </summary>
        System.IntPtr pInstance;

        // ----------------------------------------------------------------
        //  생성자 및 소멸자
        // ----------------------------------------------------------------
        public uzCTcpClient()
        { 
            pInstance = _inklude_tcp_client_create_instance();
        }

        public void Initialize(uint nRecvPort)
        {
            _inklude_tcp_client_initialize(pInstance, nRecvPort);
        }

        public void SetDestination(string RemoteAddress, uint nRemotePort)
        {
            _inklude_tcp_client_set_distination(pInstance, RemoteAddress, nRemotePort);
        }

        public uint Send(byte[] buffer, uint sendSize)
        {
            return _inklude_tcp_client_send(pInstance, buffer, sendSize);
        }

        public uint Receive(byte[] buffer, uint recvSize)
        {
            return _inklude_tcp_client_receive(pInstance, buffer, recvSize);
        }
    }
}
