using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Reflection;

namespace velririo
{
	public class uzCTcpClientAsync
	{
		/// <summary>
		/// Called with the parameter given to BeginReceive once the whole requested byte count has
		/// arrived.
		/// </summary>
		public delegate void EndCallback(object parameter);

		private TcpClient client;
		private int recvSize;
		private int recvOffset;
		/// <summary>
		/// At most one send and one receive can be outstanding at a time; each flag is cleared when
		/// its operation starts and set again when that operation completes.
		/// </summary>
		private bool isSendable = true;
		private bool isReceivable = true;
		private EndCallback recvCallback;
		private object recvParam;

		/// <summary>
		/// Wraps an already connected TcpClient, such as one handed out by uzCTcpListenerAsync,
		/// instead of opening a new connection.
		/// </summary>
		public void RegisterClient(TcpClient Client)
		{
			this.client = Client;
		}

		public void ConnectToServer(String IpAddress, int Port)
		{
			this.client = new TcpClient();
			this.client.Connect(IpAddress, Port);
		}


		/// <summary>
		/// A call made while an earlier send is still outstanding is ignored, not queued, so the
		/// caller must wait for completion before sending again.
		/// </summary>
		public void BeginSend(byte[] Data, int Offset, int Size)
		{
			if (this.isSendable)
			{
				this.isSendable = false;
				this.client.GetStream().BeginWrite(Data, Offset, Size, new AsyncCallback(this._endSend), Offset);
			}
		}

		private void _endSend(IAsyncResult result)
		{
			this.client.GetStream().EndWrite(result);
			this.isSendable = true;
		}

		/// <summary>
		/// Fills exactly Size bytes of Data starting at Offset, possibly over several reads, and
		/// then calls endRecvCallback. A call made while a receive is pending is ignored.
		/// </summary>
		public void BeginReceive(byte[] Data, int Offset, int Size, EndCallback endRecvCallback, object Parameter)
		{
			if (this.isReceivable)
			{
				this.recvSize = Size;
				this.recvOffset = Offset;
				this.recvCallback = endRecvCallback;
				this.recvParam = Parameter;

				this.isReceivable = false;
				this.client.GetStream().BeginRead(Data, Offset, Size, new AsyncCallback(this._endRecv), Data);
			}
		}

		private void _endRecv(IAsyncResult result)
		{
			int p = this.client.GetStream().EndRead(result);

			// A read of 0 bytes means the peer has closed: the read is not reissued and the
			// callback does not run.
			if (0 == p)
			{
				return;
			}

			// A short read is continued from where it stopped. For example, with Size 100 and a
			// first read of 40, the next read targets offset Offset+40 for 60 bytes.
			if (this.recvSize != p)
			{
				byte[] buf = (byte[])result.AsyncState;
				this.recvOffset = this.recvOffset + p;
				this.recvSize = this.recvSize - p;

				this.client.GetStream().BeginRead(buf, this.recvOffset, this.recvSize, new AsyncCallback(this._endRecv), buf);
				return;
			}

			// The flag is cleared before the callback runs, so the callback may start the next
			// receive.
			this.isReceivable = true;
			this.recvCallback(this.recvParam);
		}
	}

	/// <summary>
	/// Lazily creates one shared instance of T through T's own non-public parameterless
	/// constructor, using double-checked locking so only the first caller constructs it.
	/// </summary>
	public class uzSingleton<T> where T : class
	{
		private static object _lock = new object();
		private static T _instance;

		/// <summary>
		/// The private constructor keeps the helper from being created; it is used only through the
		/// static Instance property.
		/// </summary>
		private uzSingleton() {}

		public static T Instance
		{
			get
			{
				if (null == _instance)
				{
					lock (_lock)
					{
						if (null == _instance)
						{
							ConstructorInfo constructorInfo = null;

							try
							{
								constructorInfo = typeof(T).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[0], null);
							}
							catch (Exception e)
							{
								throw new uzException(e);
							}

							// A missing non-public parameterless constructor, or one visible only
							// within the assembly, is rejected, so T cannot be created outside its
							// own code.
							if (null == constructorInfo || true == constructorInfo.IsAssembly)
							{
								throw new uzException(string.Format("A private or protected constructor is missing for '{0}'.", typeof(T).Name));
							}

							_instance = (T)constructorInfo.Invoke(null);
						}
					}
				}

				return _instance;
			}
		}
	}

	public class uzCTcpListenerAsync
	{
		public delegate void EndCallback(object parameter);

		private TcpListener listener;
		private EndCallback endCallback;

		/// <summary>
		/// Listens on all local addresses and returns the port read back from the bound endpoint,
		/// which matters when Port is 0.
		/// </summary>
		public int Open(int Port)
		{
			this.listener = new TcpListener(System.Net.IPAddress.Any, Port);
			this.listener.Start();

			IPEndPoint endPoint = (IPEndPoint)this.listener.LocalEndpoint;
			return endPoint.Port;
		}
		/// <summary>
		/// Accepts a single client. To accept further clients, the caller must call this again,
		/// typically from within the callback.
		/// </summary>
		public void BeginAcceptTcpClient(EndCallback asyncEndCallback)
		{
			this.endCallback = asyncEndCallback;
			this.listener.BeginAcceptTcpClient(new AsyncCallback(this._endAccept), listener);
		}
		private void _endAccept(IAsyncResult result)
		{
			// The accepted socket is wrapped in a uzCTcpClientAsync and passed to the stored
			// callback, which runs on the completion thread.
			TcpClient client = this.listener.EndAcceptTcpClient(result);

			uzCTcpClientAsync asyncClient = new uzCTcpClientAsync();
			asyncClient.RegisterClient(client);

			this.endCallback(asyncClient);
		}
	}

	public class uzCTcpClientSync
	{
		private TcpClient client;

		byte[] DataBuffer;
		/// <summary>
		/// Holds the text of the last IOException seen by SendData.
		/// </summary>
		public string errorMessage;

		public uzCTcpClientSync()
		{
			this.client = null;
		}
		public void RegisterClient(TcpClient Client)
		{
			this.client = Client;
		}
		public void ConnectToServer(String IpAddress, int Port)
		{
			this.client = new TcpClient();
			this.client.Connect(IpAddress, Port);
		}
		/// <summary>
		/// Returns Size on success, and 0 when there is no connection or the write failed.
		/// </summary>
		public int SendData(byte[] Data, int Offset, int Size)
		{
			if (null != this.client)
			{
				try
				{
					this.client.GetStream().Write(Data, Offset, Size);
				}
				catch (System.IO.IOException e)
				{
					// On an IO error the connection is closed and dropped, so this and later sends
					// return 0.
					this.client.Close();
					this.client = null;
					this.errorMessage = e.ToString();
					return 0;
				}
				return Size;
			}

			return 0;
		}

		/// <summary>
		/// Blocks until exactly Size bytes have been stored in Data from Offset. For example, with
		/// Size 10 and 4 bytes available, Read may return 4; Offset then advances by 4 and Size
		/// drops to 6 for the next pass.
		/// </summary>
		public void Receive(byte[] Data, int Offset, int Size)
		{
			Socket socket = this.client.Client;
			System.Net.Sockets.NetworkStream ns = this.client.GetStream();

			// While fewer than Size bytes have arrived, Read blocks until more come; a read of 0
			// bytes means the peer has closed before Size bytes came.
			while (ns.CanRead && Size != 0)
			{
				int availSize = socket.Available;

				// When at least Size bytes are already buffered, a single Read is issued and the
				// loop ends.
				if (availSize < Size)
				{
					availSize = ns.Read(Data, Offset, Size);
					if (0 == availSize)
					{
						throw new EndOfStreamException();
					}
					Offset += availSize;
					Size -= availSize;
				}
				else
				{
					ns.Read(Data, Offset, Size);
					Size = 0;
				}
			}
		}
	}

	public partial class uzException : Exception
	{
		/// <summary>
		/// The message is used as a composite format string filled with p.
		/// </summary>
		public uzException(String message, params object[] p) : base(String.Format(message, p)) {}
	}

	/// <summary>
	/// Wraps a named memory region managed by a native library through a handle created in the
	/// constructor; every method forwards to that handle and returns the native result.
	/// </summary>
	public class uzCSharedMemory
	{
		IntPtr pMemory;

		[DllImport("Inklude.dll", SetLastError = true)] extern static IntPtr _inklude_createInstance();
		[DllImport("Inklude.dll", SetLastError = true)] extern static bool _inklude_createMemory(IntPtr pMem, [MarshalAs(UnmanagedType.LPWStr)] string memName, uint memSize);
		[DllImport("Inklude.dll", SetLastError = true)] extern static bool _inklude_readMemory(IntPtr pMem, byte[] buffer, uint readSize, uint offSet);
		[DllImport("Inklude.dll", SetLastError = true)] extern static bool _inklude_writeMemory(IntPtr pMem, byte[] buffer, uint writeSize, uint offSet);
		[DllImport("Inklude.dll", SetLastError = true)] extern static bool _isNewlyWritten(IntPtr pMem);

		/// <summary>
		/// First creates the native instance, then creates or opens the named region of MemorySize
		/// bytes on it.
		/// </summary>
		public uzCSharedMemory(ref string MemoryName, uint MemorySize)
		{
			this.pMemory = _inklude_createInstance();
			_inklude_createMemory(this.pMemory, MemoryName, MemorySize);
		}

		public bool ReadMemory(byte[] Buffer, uint ReadSize, uint OffSet)
		{
			return _inklude_readMemory(this.pMemory, Buffer, ReadSize, OffSet);
		}

		public bool WriteMemory(byte[] Buffer, uint WriteSize, uint OffSet)
		{
			return _inklude_writeMemory(this.pMemory, Buffer, WriteSize, OffSet);
		}

		public bool IsNewlyWritten()
		{
			return _isNewlyWritten(this.pMemory);
		}
	}

	public class uzCTcpListenerSync
	{
		TcpListener listener;

		public int Open(int Port)
		{
			// With Port 0 the system picks a free port; the method returns the port that was
			// actually bound.
			this.listener = new TcpListener(System.Net.IPAddress.Any, Port);
			this.listener.Start();

			IPEndPoint endPoint = (IPEndPoint)this.listener.LocalEndpoint;
			return endPoint.Port;
		}
		/// <summary>
		/// Blocks until a client connects and returns it wrapped for synchronous sends and
		/// receives.
		/// </summary>
		public uzCTcpClientSync AcceptTcpClient()
		{
			uzCTcpClientSync uzClient = new uzCTcpClientSync();
			TcpClient client = this.listener.AcceptTcpClient();
			uzClient.RegisterClient(client);

			return uzClient;
		}
	}

	/// <summary>
	/// Selects how uzCTcpServer.CheckForNewConnection waits for a client.
	/// </summary>
	public enum VELRIRIO_TCP
	{
		BLOCKING = 0,
		NON_BLOCKING,
	}

	public class CTcpClient
	{
		TcpClient client;

		public CTcpClient(TcpClient nativeClient)
		{
			this.client = nativeClient;
		}

		/// <summary>
		/// Blocks until exactly size bytes have been read. In the loop, t is the total of earlier
		/// reads and r is the latest one. For example, with size 10, a first read of 4 and a second
		/// of 6, t becomes 4 and r+t reaches 10.
		/// </summary>
		public void Read(byte[] buffer, int offset, int size)
		{
			NetworkStream stream = this.client.GetStream();

			int r = stream.Read(buffer, offset, size);
			if(r < size)
			{
				int t = 0;
				while(r + t < size)
				{
					// A read of 0 bytes means the peer has closed before size bytes came.
					if(0 == r)
					{
						throw new EndOfStreamException();
					}
					t += r;
					r = stream.Read(buffer, offset + t, size - t);
				}
			}
		}

		public void Write(byte[] buffer, int offset, int size)
		{
			NetworkStream stream = this.client.GetStream();

			stream.Write(buffer, offset, size);
		}

		AsyncCallback writeCallback = null;
		/// <summary>
		/// Only one write callback is stored, so a second BeginWrite before the first completes
		/// replaces the callback that will be invoked.
		/// </summary>
		public void BeginWrite(byte[] buffer, int offset, int size, AsyncCallback asyncCallback)
		{
			NetworkStream ns = this.client.GetStream();

			this.writeCallback = asyncCallback;
			ns.BeginWrite(buffer, offset, size, new AsyncCallback(this.AsyncWriteCallback), ns);
		}

		AsyncCallback readCallback = null;
		/// <summary>
		/// These fields carry the remaining target across partial completions, so only one
		/// BeginRead can be in progress per instance.
		/// </summary>
		byte[] mReadBuffer;
		int mReadSize;
		int mReadOffset;
		public void BeginRead(byte[] buffer, int offset, int size, AsyncCallback asyncCallback)
		{
			NetworkStream ns = this.client.GetStream();

			this.readCallback = asyncCallback;

			this.mReadBuffer = buffer;
			this.mReadOffset = offset;
			this.mReadSize = size;

			ns.BeginRead(buffer, offset, size, new AsyncCallback(this.AsyncReadCallback), ns);
		}

		void AsyncWriteCallback(IAsyncResult ar)
		{
			NetworkStream ns = (NetworkStream)ar.AsyncState;
			ns.EndWrite(ar);

			// The caller's callback receives the completed write's IAsyncResult, whose AsyncState
			// is the NetworkStream.
			this.writeCallback(ar);
		}

		void AsyncReadCallback(IAsyncResult ar)
		{
			NetworkStream ns = (NetworkStream)ar.AsyncState;
			int r = ns.EndRead(ar);

			// A read of 0 bytes means the peer has closed: the read is not reissued and the
			// callback does not run.
			if(0 == r)
			{
				return;
			}

			if(r < this.mReadSize)
			{
				this.mReadOffset += r;
				this.mReadSize -= r;

				ns.BeginRead(this.mReadBuffer, this.mReadOffset, this.mReadSize, new AsyncCallback(this.AsyncReadCallback), ns);
			}
			else
			{
				// The caller's callback gets the IAsyncResult of the final partial read, not of
				// the first one.
				this.readCallback(ar);
			}
		}
	}


	public class uzCTcpServer
	{
		TcpListener listener;
		/// <summary>
		/// Set by acceptCallback on a pool thread, then handed out and cleared by the next
		/// non-blocking poll.
		/// </summary>
		uzCTcpClientSync client;
		bool isStarted;

		public uzCTcpServer()
		{
			this.client = null;
			this.listener = null;
			this.isStarted = false;
		}

		public void OpenServer(int Port)
		{
			this.listener = new TcpListener(IPAddress.Any, Port);
			this.listener.Start();
		}

		uzCTcpClientSync getClient(TcpClient Client)
		{
			uzCTcpClientSync ret = new uzCTcpClientSync();
			ret.RegisterClient(Client);

			return ret;
		}

		/// <summary>
		/// Returns null when the server has not been opened, and also on a non-blocking poll before
		/// a client has arrived.
		/// </summary>
		public uzCTcpClientSync CheckForNewConnection(VELRIRIO_TCP Mode)
		{
			if (null == this.listener)
			{
				return null;
			}

			if (VELRIRIO_TCP.BLOCKING == Mode)
			{
				TcpClient client = this.listener.AcceptTcpClient();
				return getClient(client);
			}
			else if (VELRIRIO_TCP.NON_BLOCKING == Mode)
			{
				// Only one accept is kept outstanding; isStarted is cleared once its client is handed
				// out, so the next poll starts a new one and no stored client is overwritten.
				if (!this.isStarted)
				{
					this.listener.BeginAcceptTcpClient(new AsyncCallback(this.acceptCallback), this.listener);
					this.isStarted = true;
				}

				if (null != this.client)
				{
					uzCTcpClientSync ret = this.client;
					this.client = null;
					this.isStarted = false;
					return ret;
				}
				else
				{
					return null;
				}
			}
			else
			{
				this.listener.BeginAcceptTcpClient(new AsyncCallback(this.acceptCallback), this.listener);
				return null;
			}
		}

		void acceptCallback(IAsyncResult ar)
		{
			TcpClient client = this.listener.EndAcceptTcpClient(ar);
			this.client = getClient(client);
		}
	}

	/// <summary>
	/// Keeps named series of values, each locked to the exact runtime type of the sample given when
	/// it was added, and writes them as comma-separated columns.
	/// </summary>
	public class uzCDataBase
	{
		Hashtable rowTable;
		Hashtable typeTable;
		List<String> rowNameList;

		public uzCDataBase()
		{
			this.rowTable = new Hashtable();
			this.typeTable = new Hashtable();
			this.rowNameList = new List<string>();
		}

		/// <summary>
		/// Returns false for an existing name, leaving its type and values unchanged.
		/// </summary>
		public bool AddRow(String RowName, object SampleData)
		{
			bool ret = false;
			if(false == this.rowTable.ContainsKey(RowName))
			{
				List<object> li = new List<object>();
				this.rowTable.Add(RowName, li);

				this.typeTable.Add(RowName, SampleData.GetType());
				
				this.rowNameList.Add(RowName);
				ret = true;
			}

			return ret;
		}

		public bool AddColumn(String RowName, int nColumn, object Data)
		{
			bool ret = false;
			if(true == this.rowTable.ContainsKey(RowName))
			{
				System.Type type = (System.Type)this.typeTable[RowName];
				List<object> list = (List<object>)this.rowTable[RowName];

				// The type match is exact, so a value of a derived type is rejected and false is
				// returned.
				if(Data.GetType() == type)
				{
					// Pads with nulls up to index nColumn; the data is always appended at the end.
					if(list.Count < nColumn)
					{
						for(; list.Count < nColumn; ) list.Add(null);
					}

					list.Add(Data);
					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Transposes the series so each becomes a column: the first line holds the names, and line
		/// k holds each series' k-th value. For series A=[1,2] and B=[3], the lines are "A, B, ",
		/// "1, 3, " and "2, , ". It returns true whenever no exception is thrown.
		/// </summary>
		public bool WriteData(String FileName)
		{
			FileInfo f = new System.IO.FileInfo(FileName);
			StreamWriter writer = f.CreateText();

			List<String> lines = new List<string>();
			// An empty cell for each row written so far, to start a line that earlier rows left out.
			string pad = "";
			foreach(String id in this.rowNameList)
			{
				int index = 0;
				while(lines.Count <= index) lines.Add("");
				lines[index] += id;
				lines[index] += ", ";

				List<object> values = (List<object>)this.rowTable[id];
				foreach(object o in values)
				{
					index++;
					while(lines.Count <= index) lines.Add(pad);
					lines[index] += (null == o) ? "" : o.ToString();
					lines[index] += ", ";
				}
				// A row shorter than the others gets empty cells on the lines past its end.
				while(++index < lines.Count) lines[index] += ", ";
				pad += ", ";
			}

			foreach(String s in lines)
			{
				writer.WriteLine(s);
			}

			writer.Close();

			return true;
		}
	}

	/// <summary>
	/// Repeatedly runs a method that a subclass registers through RegisterThreadMethod, which must
	/// be called before Start; each call's return value is discarded.
	/// </summary>
	public class CThread
	{
		public delegate object ThreadMethod(object obj);

		Thread thread;
		ThreadMethod threadMethod;

		object param;

		public CThread()
		{
			this.thread = null;
			this.threadMethod = null;
		}

		public void Start()
		{
			// runApplication loops forever on a thread of its own, so Start returns.
			this.thread = new Thread(new ThreadStart(this.runApplication));
			this.thread.Start();
		}

		/// <summary>
		/// Requires Start to have been called first, since the thread field is null until then.
		/// </summary>
		public void Stop()
		{
			this.thread.Abort();
		}

		public void Suspend()
		{
			if(null != this.thread)
			{
				this.thread.Suspend();
			}
		}

		private void runApplication()
		{
			for(;;)
			{
				// The same param object is passed on every iteration.
				this.threadMethod(this.param);
			}
		}

		protected void RegisterThreadMethod(ThreadMethod method, object obj)
		{
			this.threadMethod = method;
			this.param = obj;
		}
	}
}
