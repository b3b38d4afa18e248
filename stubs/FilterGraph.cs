// Stand-in for DirectShow's filter graph manager, its video renderer and the capture graph builder.
// The renderer's video window is a child control of the owner window that paints each frame it gets,
// scaled to its size.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DShowNET.StandIn
{
	/// <summary>
	/// 代役フィルタグラフ (ビデオレンダラーを含む)
	/// </summary>
	internal class FilterGraph : IGraphBuilder, IMediaControl, IVideoWindow, IMediaEventEx, IFrameSink
	{
		private const int E_ABORT = unchecked((int)0x80004004);
		private readonly List<StandInFilter> filters = new List<StandInFilter>();
		private readonly Queue<DsEvCode> events = new Queue<DsEvCode>();
		private readonly ManualResetEvent completed = new ManualResetEvent(false);
		// ビデオウィンドウ
		private PictureBox window;

		public int AddFilter(IBaseFilter pFilter, string pName)
		{
			StandInFilter filter = (StandInFilter)pFilter;
			filter.Graph = this;
			lock(filters) filters.Add(filter);
			return 0;
		}

		public int RenderFile(string lpcwstrFile, string lpcwstrPlayList)
		{
			AviSource source;
			int hr = AviSource.Open(lpcwstrFile, out source);
			if(hr < 0) return hr;
			AddFilter(source, lpcwstrFile);
			return source.Connect(this);
		}

		public int Run()
		{
			completed.Reset();
			foreach(StandInFilter filter in Filters()) filter.Run();
			return 0;
		}

		public int Stop()
		{
			foreach(StandInFilter filter in Filters()) filter.Stop();
			return 0;
		}

		private StandInFilter[] Filters()
		{
			lock(filters) return filters.ToArray();
		}

		/// <summary>
		/// イベントをキューに入れる
		/// </summary>
		public void Notify(DsEvCode code)
		{
			lock(events) events.Enqueue(code);
			if(code == DsEvCode.Complete) completed.Set();
		}

		public int GetEvent(out DsEvCode lEventCode, out int lParam1, out int lParam2, int msTimeout)
		{
			lParam1 = lParam2 = 0;
			lock(events){
				lEventCode = events.Count > 0 ? events.Dequeue() : DsEvCode.None;
			}
			// msTimeout is ignored: an empty queue returns E_ABORT at once, whereas DirectShow's
			// GetEvent waits up to the timeout first.
			return lEventCode == DsEvCode.None ? E_ABORT : 0;
		}

		public int WaitForCompletion(int msTimeout, out int pEvCode)
		{
			pEvCode = completed.WaitOne(msTimeout) ? (int)DsEvCode.Complete : 0;
			return pEvCode == 0 ? E_ABORT : 0;
		}

		public int FreeEventParams(DsEvCode lEventCode, int lParam1, int lParam2)
		{
			return 0;
		}

		public int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData)
		{
			// No window message is ever posted, unlike DirectShow, which posts lMsg to hwnd
			// whenever events are queued.
			return 0;
		}

		public int put_WindowStyle(int windowStyle)
		{
			// The style is ignored and the video window stays a plain child PictureBox, whereas
			// DirectShow's renderer applies the style to its window.
			return 0;
		}

		public int put_Visible(int visible)
		{
			OnWindow(delegate(PictureBox w){ w.Visible = visible != DsHlp.OAFALSE; });
			return 0;
		}

		public int put_Owner(IntPtr owner)
		{
			OnWindow(delegate(PictureBox w){ w.Dispose(); });
			window = null;
			if(owner != IntPtr.Zero){
				window = new PictureBox();
				window.SizeMode = PictureBoxSizeMode.StretchImage;
				window.BackColor = Color.Black;
				window.Visible = false;
				Control.FromHandle(owner).Controls.Add(window);
			}
			return 0;
		}

		public int SetWindowPosition(int left, int top, int width, int height)
		{
			OnWindow(delegate(PictureBox w){ w.Bounds = new Rectangle(left, top, width, height); });
			return 0;
		}

		/// <summary>
		/// ビデオウィンドウの UI スレッドで処理する
		/// </summary>
		private void OnWindow(Action<PictureBox> action)
		{
			PictureBox w = window;
			if(w == null) return;
			if(w.InvokeRequired) w.BeginInvoke(action, w); else action(w);
		}

		public int Connect(VideoInfoHeader format)
		{
			return 0;
		}

		/// <summary>
		/// レンダラー：フレームをビデオウィンドウに描く
		/// </summary>
		public void Receive(VideoInfoHeader format, byte[] frame, double time)
		{
			PictureBox w = window;
			if(w == null || !w.IsHandleCreated) return;
			int width = format.BmiHeader.Width, height = format.BmiHeader.Height;
			Bitmap picture = new Bitmap(width, height, PixelFormat.Format24bppRgb);
			BitmapData data = picture.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			Marshal.Copy(frame, 0, data.Scan0, Math.Min(frame.Length, data.Stride * height));
			picture.UnlockBits(data);
			picture.RotateFlip(RotateFlipType.RotateNoneFlipY);
			try{
				w.BeginInvoke(new MethodInvoker(delegate{
					Image old = w.Image;
					w.Image = picture;
					if(old != null) old.Dispose();
				}));
			}
			catch(InvalidOperationException){
				picture.Dispose();
			}
		}
	}

	/// <summary>
	/// ICaptureGraphBuilder2 と同じ並びで，out のフィルタを IntPtr (ネイティブのホルダー) で返す
	/// </summary>
	[ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface ICaptureGraphBuilder2Holders
	{
		[PreserveSig] int SetFiltergraph(IGraphBuilder pfg);
		[PreserveSig] int SetOutputFileName(ref Guid pType, [MarshalAs(UnmanagedType.LPWStr)] string lpstrFile, out IntPtr ppbf, out IntPtr ppSink);
		[PreserveSig] int RenderStream(ref Guid pCategory, ref Guid pType, IBaseFilter pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
	}

	/// <summary>
	/// 代役キャプチャグラフビルダー
	/// </summary>
	internal class CaptureGraphBuilder : ICaptureGraphBuilder2Holders
	{
		private const int E_INVALIDARG = unchecked((int)0x80070057);
		private FilterGraph graph;

		public int SetFiltergraph(IGraphBuilder pfg)
		{
			graph = (FilterGraph)pfg;
			return 0;
		}

		public int SetOutputFileName(ref Guid pType, string lpstrFile, out IntPtr ppbf, out IntPtr ppSink)
		{
			ppbf = ppSink = IntPtr.Zero;
			if(pType != MediaSubType.Avi) return E_INVALIDARG;
			FileWriter writer = new FileWriter(lpstrFile);
			AviMux mux = new AviMux(writer);
			graph.AddFilter(mux, "AVI Mux");
			graph.AddFilter(writer, "File writer");
			ppbf = ComHost.Holder(mux);
			ppSink = ComHost.Holder(writer);
			return 0;
		}

		public int RenderStream(ref Guid pCategory, ref Guid pType, IBaseFilter pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer)
		{
			return ((Camera)pSource).Connect(pCategory, pfRenderer == null ? graph : (IFrameSink)pfRenderer);
		}
	}
}
