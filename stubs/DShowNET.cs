// DShowNET: DirectShow の .NET 宣言のうち，src/ が呼ぶものだけを書いたものです．
// インタフェースの並びと Guid は代役ホスト (StandIn*.cs) と共有し，Windows の DirectShow の代わりに
// 代役ホストへつながります．
using System;
using System.Collections;
using System.Runtime.InteropServices;
using DShowNET.StandIn;

namespace DShowNET
{
	/// <summary>
	/// フィルタ
	/// </summary>
	[ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IBaseFilter
	{
		[PreserveSig] int Stop();
	}

	/// <summary>
	/// フィルタグラフ
	/// </summary>
	[ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IGraphBuilder
	{
		[PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
		[PreserveSig] int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
	}

	/// <summary>
	/// キャプチャグラフビルダー
	/// </summary>
	[ComImport, Guid("93E5A4E0-2D50-11d2-ABFA-00A0C9C6E38D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ICaptureGraphBuilder2
	{
		[PreserveSig] int SetFiltergraph(IGraphBuilder pfg);
		[PreserveSig] int SetOutputFileName(ref Guid pType, [MarshalAs(UnmanagedType.LPWStr)] string lpstrFile, out IBaseFilter ppbf, out IFileSinkFilter ppSink);
		[PreserveSig] int RenderStream(ref Guid pCategory, ref Guid pType, IBaseFilter pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
	}

	/// <summary>
	/// メディアコントロール
	/// </summary>
	[ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMediaControl
	{
		[PreserveSig] int Run();
		[PreserveSig] int Stop();
	}

	/// <summary>
	/// ビデオウィンドウ
	/// </summary>
	[ComImport, Guid("56a868b4-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IVideoWindow
	{
		[PreserveSig] int put_WindowStyle(int windowStyle);
		[PreserveSig] int put_Visible(int visible);
		[PreserveSig] int put_Owner(IntPtr owner);
		[PreserveSig] int SetWindowPosition(int left, int top, int width, int height);
	}

	/// <summary>
	/// メディアイベント
	/// </summary>
	[ComImport, Guid("56a868c0-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMediaEventEx
	{
		[PreserveSig] int GetEvent(out DsEvCode lEventCode, out int lParam1, out int lParam2, int msTimeout);
		[PreserveSig] int WaitForCompletion(int msTimeout, out int pEvCode);
		[PreserveSig] int FreeEventParams(DsEvCode lEventCode, int lParam1, int lParam2);
		[PreserveSig] int SetNotifyWindow(IntPtr hwnd, int lMsg, IntPtr lInstanceData);
	}

	/// <summary>
	/// サンプルグラバー
	/// </summary>
	[ComImport, Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISampleGrabber
	{
		[PreserveSig] int SetOneShot(bool OneShot);
		[PreserveSig] int SetMediaType([MarshalAs(UnmanagedType.IUnknown)] AMMediaType pmt);
		[PreserveSig] int GetConnectedMediaType([MarshalAs(UnmanagedType.IUnknown)] AMMediaType pmt);
		[PreserveSig] int SetBufferSamples(bool BufferThem);
		[PreserveSig] int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
	}

	/// <summary>
	/// サンプルグラバーのコールバック
	/// </summary>
	[ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISampleGrabberCB
	{
		[PreserveSig] int SampleCB(double SampleTime, IMediaSample pSample);
		[PreserveSig] int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
	}

	/// <summary>
	/// プロパティページ
	/// </summary>
	[ComImport, Guid("B196B28B-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISpecifyPropertyPages
	{
		[PreserveSig] int GetPages(out DsCAUUID pPages);
	}

	/// <summary>
	/// メディアサンプル
	/// </summary>
	[ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IMediaSample
	{
	}

	/// <summary>
	/// ファイル出力フィルタ
	/// </summary>
	[ComImport, Guid("a2104830-7c70-11cf-8bce-00aa00a3f1a6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IFileSinkFilter
	{
	}

	/// <summary>
	/// メディアタイプ
	/// </summary>
	[StructLayout(LayoutKind.Sequential), ComVisible(true)]
	public class AMMediaType
	{
		public Guid majorType;
		public Guid subType;
		public Guid formatType;
		public IntPtr formatPtr;
	}

	/// <summary>
	/// 矩形
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DsRECT
	{
		public int Left, Top, Right, Bottom;
	}

	/// <summary>
	/// ビットマップ情報ヘッダ
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BitmapInfoHeader
	{
		public int Size;
		public int Width;
		public int Height;
		public short Planes;
		public short BitCount;
		public int Compression;
		public int ImageSize;
		public int XPelsPerMeter;
		public int YPelsPerMeter;
		public int ClrUsed;
		public int ClrImportant;
	}

	/// <summary>
	/// ビデオ情報ヘッダ
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class VideoInfoHeader
	{
		public DsRECT SrcRect;
		public DsRECT TagRect;
		public int BitRate;
		public int BitErrorRate;
		public long AvgTimePerFrame;
		public BitmapInfoHeader BmiHeader;
	}

	/// <summary>
	/// GUID の配列 (CoTaskMem)
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DsCAUUID
	{
		public int cElems;
		public IntPtr pElems;
	}

	/// <summary>
	/// イベントコード
	/// </summary>
	public enum DsEvCode
	{
		None,
		Complete = 0x01,
	}

	/// <summary>
	/// OLE の真偽値
	/// </summary>
	public class DsHlp
	{
		public const int OATRUE = -1;
		public const int OAFALSE = 0;
	}

	/// <summary>
	/// クラスID
	/// </summary>
	public class Clsid
	{
		public static readonly Guid FilterGraph = new Guid("e436ebb3-524f-11ce-9f53-0020af0ba770");
		public static readonly Guid CaptureGraphBuilder2 = new Guid("BF87B6E1-8C27-11d0-B3F0-00AA003761C5");
		public static readonly Guid SampleGrabber = new Guid("C1F400A0-3F08-11d3-9F0B-006008039E37");
	}

	/// <summary>
	/// フィルタカテゴリ
	/// </summary>
	public class FilterCategory
	{
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
	}

	/// <summary>
	/// メジャータイプ
	/// </summary>
	public class MediaType
	{
		public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
	}

	/// <summary>
	/// サブタイプ
	/// </summary>
	public class MediaSubType
	{
		public static readonly Guid RGB24 = new Guid("e436eb7d-524f-11ce-9f53-0020af0ba770");
		public static readonly Guid Avi = new Guid("e436eb88-524f-11ce-9f53-0020af0ba770");
	}

	/// <summary>
	/// フォーマットタイプ
	/// </summary>
	public class FormatType
	{
		public static readonly Guid VideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
	}

	/// <summary>
	/// ピンカテゴリ
	/// </summary>
	public class PinCategory
	{
		public static readonly Guid Capture = new Guid("fb6c4281-0353-11d1-905f-0000c0cc16ba");
		public static readonly Guid Preview = new Guid("fb6c4282-0353-11d1-905f-0000c0cc16ba");
	}

	/// <summary>
	/// DirectShow のユーティリティ
	/// </summary>
	public class DsUtils
	{
		/// <summary>
		/// DirectShow が使えるかを返す (代役ホストの COM 生成を登録する)
		/// </summary>
		public static bool IsCorrectDirectXVersion()
		{
			return ComHost.Register();
		}

		/// <summary>
		/// キャプチャピンのプロパティページを開く
		/// </summary>
		public static bool ShowCapPinDialog(ICaptureGraphBuilder2 bld, IBaseFilter flt, IntPtr hwnd)
		{
			Camera camera = ComHost.Unwrap(flt) as Camera;
			if(camera == null) return false;
			PropertyFrame.Open(hwnd, "キャプチャ ピン", camera.CapturePinLines(), new Guid[0]);
			return true;
		}
	}
}

namespace DShowNET.Device
{
	/// <summary>
	/// デバイスの列挙
	/// </summary>
	public class DsDev
	{
		/// <summary>
		/// カテゴリのデバイス一覧を取得する
		/// </summary>
		public static bool GetDevicesOfCat(Guid cat, out ArrayList devs)
		{
			devs = new ArrayList();
			// Only the video input category yields devices here; the library enumerates any
			// category through the system device enumerator.
			if(cat == FilterCategory.VideoInputDevice){
				for(int num = 0; num < Camera.Count; num++)
					devs.Add(new DsDevice(Camera.NameOf(num), new CameraMoniker(num)));
			}
			return devs.Count > 0;
		}
	}

	/// <summary>
	/// デバイス
	/// </summary>
	public class DsDevice : IDisposable
	{
		public string Name;
		public UCOMIMoniker Mon;

		public DsDevice(string name, UCOMIMoniker mon)
		{
			Name = name;
			Mon = mon;
		}

		/// <summary>
		/// モニカを解放する
		/// </summary>
		public void Dispose()
		{
			// Only drops the reference; the library's Dispose also releases the moniker's COM
			// object.
			Mon = null;
		}
	}
}
