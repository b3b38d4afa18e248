// Stand-in for DirectShow's filters and the video capture devices: a camera that draws its own
// frames on its own thread, its device moniker, and the sample grabber. They run inside the stand-in
// filter graph (FilterGraph.cs) and reach src/ as COM objects through ComHost.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DShowNET.StandIn
{
	/// <summary>
	/// フレームを受け取る入力ピン
	/// </summary>
	internal interface IFrameSink
	{
		/// <summary>
		/// 上流のフォーマットで接続する (HRESULT を返す)
		/// </summary>
		int Connect(VideoInfoHeader format);

		/// <summary>
		/// フレーム (下→上の RGB24) を受け取る
		/// </summary>
		void Receive(VideoInfoHeader format, byte[] frame, double time);
	}

	/// <summary>
	/// 代役ホストのフィルタ
	/// </summary>
	internal abstract class StandInFilter : IBaseFilter
	{
		public FilterGraph Graph;

		public virtual void Run()
		{
		}

		public virtual int Stop()
		{
			return 0;
		}
	}

	/// <summary>
	/// 自分のスレッドでフレームを送るソースフィルタ
	/// </summary>
	internal abstract class StandInSource : StandInFilter
	{
		protected readonly ManualResetEvent stopEvent = new ManualResetEvent(false);
		private Thread thread;

		public override void Run()
		{
			if(thread != null) return;
			stopEvent.Reset();
			thread = new Thread(new ThreadStart(Deliver));
			thread.IsBackground = true;
			thread.Start();
		}

		public override int Stop()
		{
			if(thread != null){
				stopEvent.Set();
				thread.Join();
				thread = null;
			}
			return 0;
		}

		/// <summary>
		/// stopEvent が立つまでフレームを送る
		/// </summary>
		protected abstract void Deliver();

		/// <summary>
		/// 次のフレームまで待つ (止められたら false)
		/// </summary>
		protected bool WaitFrame(VideoInfoHeader format)
		{
			return !stopEvent.WaitOne((int)(format.AvgTimePerFrame / 10000));
		}
	}

	/// <summary>
	/// 代役カメラ：640x480 RGB24 のフレームを毎秒約15枚，キャプチャピンとプレビューピンに送る
	/// </summary>
	internal class Camera : StandInSource, ISpecifyPropertyPages
	{
		public const int Count = 2;
		private static readonly Guid[] pageIds = {
			new Guid("5f1d0c80-6b2e-4d1a-9c3e-2a71d40b8e61"), new Guid("5f1d0c81-6b2e-4d1a-9c3e-2a71d40b8e61") };
		private readonly int number;
		private readonly VideoInfoHeader format = new VideoInfoHeader();
		private IFrameSink captureSink, previewSink;

		public static string NameOf(int num)
		{
			return "Stand-in Camera " + num;
		}

		public static Guid ClsidOf(int num)
		{
			return new Guid(0x5f1d0c40 + num, 0x6b2e, 0x4d1a, 0x9c, 0x3e, 0x2a, 0x71, 0xd4, 0x0b, 0x8e, 0x61);
		}

		public Camera(int num)
		{
			number = num;
			format.AvgTimePerFrame = 666666;
			format.BmiHeader.Size = 40;
			format.BmiHeader.Width = 640;
			format.BmiHeader.Height = 480;
			format.BmiHeader.Planes = 1;
			format.BmiHeader.BitCount = 24;
			format.BmiHeader.ImageSize = 640 * 480 * 3;
		}

		public override string ToString()
		{
			return NameOf(number);
		}

		/// <summary>
		/// ピンを下流につなぐ
		/// </summary>
		public int Connect(Guid category, IFrameSink sink)
		{
			int hr = sink.Connect(format);
			if(hr < 0) return hr;
			if(category == PinCategory.Capture) captureSink = sink; else previewSink = sink;
			return 0;
		}

		/// <summary>
		/// キャプチャピンのストリームフォーマット
		/// </summary>
		public string[] CapturePinLines()
		{
			return new string[] {
				ToString(),
				"サイズ: " + format.BmiHeader.Width + " x " + format.BmiHeader.Height,
				"ビット数: " + format.BmiHeader.BitCount,
				"フレームレート: " + (10000000.0 / format.AvgTimePerFrame).ToString("0.00") + " fps" };
		}

		public int GetPages(out DsCAUUID pPages)
		{
			pPages.cElems = pageIds.Length;
			pPages.pElems = Marshal.AllocCoTaskMem(16 * pageIds.Length);
			for(int i = 0; i < pageIds.Length; i++){
				Marshal.Copy(pageIds[i].ToByteArray(), 0, new IntPtr(pPages.pElems.ToInt64() + 16 * i), 16);
			}
			return 0;
		}

		protected override void Deliver()
		{
			int count = 0;
			do{
				byte[] frame = Picture(count);
				double time = count * format.AvgTimePerFrame / 10000000.0;
				IFrameSink sink = captureSink;
				if(sink != null) sink.Receive(format, frame, time);
				sink = previewSink;
				if(sink != null) sink.Receive(format, frame, time);
				count++;
			}while(WaitFrame(format));
		}

		/// <summary>
		/// カメラ番号の色の背景の上半分を，白い棒がフレームごとに横へ動く絵 (下→上) を描く
		/// </summary>
		private byte[] Picture(int count)
		{
			int width = format.BmiHeader.Width, height = format.BmiHeader.Height, stride = width * 3;
			byte[] background = new byte[stride], bar = new byte[stride];
			int barLeft = (count * 16) % width;
			for(int x = 0; x < width; x++){
				byte blue = (byte)(number == 0 ? 200 : 40), green = (byte)(number == 0 ? 60 : 170), red = (byte)(40 + x / 8);
				bool inBar = x >= barLeft && x < barLeft + 48;
				background[x * 3] = blue; background[x * 3 + 1] = green; background[x * 3 + 2] = red;
				bar[x * 3] = inBar ? (byte)255 : blue;
				bar[x * 3 + 1] = inBar ? (byte)255 : green;
				bar[x * 3 + 2] = inBar ? (byte)255 : red;
			}
			byte[] frame = new byte[format.BmiHeader.ImageSize];
			for(int y = 0; y < height; y++){
				Buffer.BlockCopy(y < height / 2 ? background : bar, 0, frame, y * stride, stride);
			}
			return frame;
		}
	}

	/// <summary>
	/// 代役カメラのデバイスモニカ：BindToObject がカメラを COM で作る
	/// </summary>
	internal class CameraMoniker : UCOMIMoniker
	{
		private readonly int number;

		public CameraMoniker(int num)
		{
			number = num;
		}

		public void BindToObject(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
		{
			// The bind context and riidResult are ignored, and the camera is returned as created;
			// a DirectShow device moniker returns the object queried for the requested interface.
			ppvResult = Activator.CreateInstance(Type.GetTypeFromCLSID(Camera.ClsidOf(number)));
		}

		/// <summary>
		/// Every member except BindToObject throws, unlike a system device moniker. Reading the
		/// FriendlyName through BindToStorage with IPropertyBag, as device enumeration code usually
		/// does, therefore fails in this stub.
		/// </summary>
		public void GetClassID(out Guid pClassID) { throw new NotImplementedException(); }
		public int IsDirty() { throw new NotImplementedException(); }
		public void Load(UCOMIStream pStm) { throw new NotImplementedException(); }
		public void Save(UCOMIStream pStm, bool fClearDirty) { throw new NotImplementedException(); }
		public void GetSizeMax(out long pcbSize) { throw new NotImplementedException(); }
		public void BindToStorage(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, ref Guid riid, out object ppvObj) { throw new NotImplementedException(); }
		public void Reduce(UCOMIBindCtx pbc, int dwReduceHowFar, ref UCOMIMoniker ppmkToLeft, out UCOMIMoniker ppmkReduced) { throw new NotImplementedException(); }
		public void ComposeWith(UCOMIMoniker pmkRight, bool fOnlyIfNotGeneric, out UCOMIMoniker ppmkComposite) { throw new NotImplementedException(); }
		public void Enum(bool fForward, out UCOMIEnumMoniker ppenumMoniker) { throw new NotImplementedException(); }
		public void IsEqual(UCOMIMoniker pmkOtherMoniker) { throw new NotImplementedException(); }
		public void Hash(out int pdwHash) { throw new NotImplementedException(); }
		public void IsRunning(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, UCOMIMoniker pmkNewlyRunning) { throw new NotImplementedException(); }
		public void GetTimeOfLastChange(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, out FILETIME pFileTime) { throw new NotImplementedException(); }
		public void Inverse(out UCOMIMoniker ppmk) { throw new NotImplementedException(); }
		public void CommonPrefixWith(UCOMIMoniker pmkOther, out UCOMIMoniker ppmkPrefix) { throw new NotImplementedException(); }
		public void RelativePathTo(UCOMIMoniker pmkOther, out UCOMIMoniker ppmkRelPath) { throw new NotImplementedException(); }
		public void GetDisplayName(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, out string ppszDisplayName) { throw new NotImplementedException(); }
		public void ParseDisplayName(UCOMIBindCtx pbc, UCOMIMoniker pmkToLeft, string pszDisplayName, out int pchEaten, out UCOMIMoniker ppmkOut) { throw new NotImplementedException(); }
		public void IsSystemMoniker(out int pdwMksys) { throw new NotImplementedException(); }
	}

	/// <summary>
	/// 代役サンプルグラバー：接続したフレームをコールバックに渡す
	/// </summary>
	internal class SampleGrabber : StandInFilter, ISampleGrabber, IFrameSink
	{
		private const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
		private const int VFW_E_TYPE_NOT_ACCEPTED = unchecked((int)0x8004022A);
		private Guid askedMajorType = MediaType.Video, askedSubType = MediaSubType.RGB24;
		private VideoInfoHeader connected;
		private ISampleGrabberCB callback;
		private int whichMethod;
		private bool oneShot;

		public int SetOneShot(bool OneShot)
		{
			oneShot = OneShot;
			return 0;
		}

		public int SetMediaType(AMMediaType pmt)
		{
			askedMajorType = pmt.majorType;
			askedSubType = pmt.subType;
			return 0;
		}

		public int GetConnectedMediaType(AMMediaType pmt)
		{
			if(connected == null) return VFW_E_NOT_CONNECTED;
			pmt.majorType = MediaType.Video;
			pmt.subType = MediaSubType.RGB24;
			pmt.formatType = FormatType.VideoInfo;
			pmt.formatPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(VideoInfoHeader)));
			Marshal.StructureToPtr(connected, pmt.formatPtr, false);
			return 0;
		}

		/// <summary>
		/// The argument is ignored and nothing is buffered; in DirectShow, true makes the grabber
		/// keep a copy of each sample for GetCurrentBuffer.
		/// </summary>
		public int SetBufferSamples(bool BufferThem)
		{
			return 0;
		}

		public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
		{
			whichMethod = WhichMethodToCallback;
			callback = pCallback;
			return 0;
		}

		public int Connect(VideoInfoHeader format)
		{
			if(askedMajorType != MediaType.Video || askedSubType != MediaSubType.RGB24) return VFW_E_TYPE_NOT_ACCEPTED;
			connected = format;
			return 0;
		}

		public void Receive(VideoInfoHeader format, byte[] frame, double time)
		{
			ISampleGrabberCB cb = callback;
			// Only BufferCB (method 1) is called here; DirectShow calls SampleCB when the method
			// is 0, while this stub then delivers nothing.
			if(cb == null || whichMethod != 1) return;
			// One-shot only drops the callback here, and the camera keeps streaming; in
			// DirectShow, one-shot mode halts the graph after the first sample.
			if(oneShot) callback = null;
			GCHandle handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
			try{
				cb.BufferCB(time, handle.AddrOfPinnedObject(), frame.Length);
			}
			finally{
				handle.Free();
			}
		}
	}
}
