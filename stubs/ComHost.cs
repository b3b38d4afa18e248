// Stand-in for the Windows COM runtime's class registry: it answers the CoCreateInstance calls of the
// native stand-in (ole32.c) with the stand-in host's classes (filter graph, capture graph builder,
// sample grabber, cameras) and hands OleCreatePropertyFrame on to the stand-in property frame. Like
// the OLE property frame, that frame opens only on a single-threaded apartment thread.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace DShowNET.StandIn
{
	/// <summary>
	/// 代役ホストの COM 生成
	/// </summary>
	internal static class ComHost
	{
		private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);
		private const int CO_E_NOTINITIALIZED = unchecked((int)0x800401F0);

		private delegate int Factory(ref Guid clsid, ref Guid iid, out IntPtr ppv);
		private delegate int Frame(IntPtr owner, [MarshalAs(UnmanagedType.LPWStr)] string caption, [MarshalAs(UnmanagedType.IUnknown)] object obj, int pages, IntPtr pageIds);

		// ネイティブ側が呼ぶデリゲート (回収されないように保持する)
		private static Factory factory;
		private static Frame frame;

		[DllImport("ole32.dll")]
		private static extern void SetStandInHost(Factory newFactory, Frame newFrame);

		[DllImport("ole32.dll")]
		private static extern IntPtr CreateHolder(IntPtr inner);

		/// <summary>
		/// COM 生成と OLE プロパティフレームを登録する
		/// </summary>
		public static bool Register()
		{
			lock(typeof(ComHost)){
				if(factory == null){
					factory = new Factory(Create);
					frame = new Frame(OpenFrame);
					SetStandInHost(factory, frame);
				}
			}
			return true;
		}

		/// <summary>
		/// COM オブジェクトの実体 (マネージドオブジェクト) を返す
		/// </summary>
		public static object Unwrap(object com)
		{
			IntPtr unk = Marshal.GetIUnknownForObject(com);
			try{
				return Marshal.GetObjectForIUnknown(unk);
			}
			finally{
				Marshal.Release(unk);
			}
		}

		/// <summary>
		/// out 引数で返すフィルタをネイティブのホルダーに包む
		/// </summary>
		public static IntPtr Holder(object obj)
		{
			IntPtr unk = Marshal.GetIUnknownForObject(obj);
			IntPtr holder = CreateHolder(unk);
			Marshal.Release(unk);
			return holder;
		}

		private static object New(Guid clsid)
		{
			if(clsid == Clsid.FilterGraph) return new FilterGraph();
			if(clsid == Clsid.CaptureGraphBuilder2) return new CaptureGraphBuilder();
			if(clsid == Clsid.SampleGrabber) return new SampleGrabber();
			for(int num = 0; num < Camera.Count; num++){
				if(clsid == Camera.ClsidOf(num)) return new Camera(num);
			}
			return null;
		}

		private static int Create(ref Guid clsid, ref Guid iid, out IntPtr ppv)
		{
			ppv = IntPtr.Zero;
			object obj = New(clsid);
			if(obj == null) return REGDB_E_CLASSNOTREG;
			IntPtr unk = Marshal.GetIUnknownForObject(obj);
			int hr = Marshal.QueryInterface(unk, ref iid, out ppv);
			Marshal.Release(unk);
			return hr;
		}

		private static int OpenFrame(IntPtr owner, string caption, object obj, int pages, IntPtr pageIds)
		{
			if(Thread.CurrentThread.GetApartmentState() != ApartmentState.STA) return CO_E_NOTINITIALIZED;
			Guid[] ids = new Guid[pages];
			for(int i = 0; i < pages; i++){
				ids[i] = (Guid)Marshal.PtrToStructure(new IntPtr(pageIds.ToInt64() + i * 16), typeof(Guid));
			}
			PropertyFrame.Open(owner, caption == null ? obj.ToString() : caption, new string[] { obj.ToString() }, ids);
			return 0;
		}
	}
}
