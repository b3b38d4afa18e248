/*
 * Runs a DirectShow capture graph for one video input device, showing a live preview inside a
 * panel and grabbing single frames on request. The constructor checks DirectX, enumerates devices
 * and calls InitVideo, which builds the graph in a fixed order: create the filter, create the
 * graph objects, connect the capture pin to the sample grabber and the preview pin to a renderer,
 * attach the video window, then run. StartGrabber arms the grabber callback. BufferCB copies one
 * frame on a graph thread and posts OnCaptureDone to the form thread, which disarms the callback
 * and turns the bottom-up RGB24 bytes into a bitmap. frameArray, capturedFlag and updatedFlag
 * carry state between these steps, and CloseInterfaces releases every interface still held.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Collections;
using DShowNET;
using DShowNET.Device;

namespace DirectShowTest
{
	/// <summary>
	/// ビデオキャプチャクラスです．
	/// </summary>
	public class DSCapture : System.Windows.Forms.Form, DShowNET.ISampleGrabberCB
	{
		// Graph notify
		public const int WM_GRAPHNOTIFY			= 0x8000+1;

		// Child Window style
		private const int WS_CHILD				= 0x40000000;
		private const int WS_CLIPCHILDREN		= 0x02000000;
		private const int WS_CLIPSIBLINGS		= 0x04000000;
		/// <summary>
		/// Signature of OnCaptureDone, so BufferCB can queue it onto the form's thread with
		/// BeginInvoke.
		/// </summary>
		private delegate void CaptureDone();
		// デバイスリスト
		private ArrayList captureDevices;
		// キャプチャフィルタ
		private IBaseFilter captureFilter = null;
		// フィルタグラフ
		private IGraphBuilder graphBuilder = null;
		// キャプチャグラフビルダー
		private ICaptureGraphBuilder2 captureGraphBuilder = null;
		// ビデオウィンドウ
		private IVideoWindow videoWindow = null;
		// メディアコントローラー
		private IMediaControl mediaControl = null;
		// メディアイベント通知用
		private IMediaEventEx mediaEvent = null;
		// フレームバッファ
		private Byte[] frameArray = null;
		// ビデオ情報ヘッダ
		private VideoInfoHeader videoInfoHeader;
		// サンプルグラバー
		private ISampleGrabber sampleGrabber = null;
		// サンプルグラバーフィルタ
		private IBaseFilter grabFilter = null;
		// プロパティページ
		private ISpecifyPropertyPages specifyPropertyPages = null;
		/// <summary>
		/// STA thread that hosts the detail property frame; kept so the finalizer can end it.
		/// </summary>
		private Thread propertyThread = null;

		// 親フォーム
		private CaptureForm parentForm;
		// 描画パネル
		private Panel videoPanel;
		// デバイス番号
		private int videoNum;
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="form">親フォームのハンドル</param>
		/// <param name="panel">描画先パネルのハンドル</param>
		/// <param name="num">キャプチャデバイス番号</param>
		public DSCapture(CaptureForm form, Panel panel, int num)
		{
			// active stays false unless every step below succeeds; each early return leaves the
			// object inactive with a message already shown.
			active = false;

			this.parentForm = form;
			this.videoPanel = panel;
			// videoNum selects the device from the enumerated list, and also decides whether
			// grabbed frames go to the parent form's picture box (device 0 only).
			this.videoNum = num;
            
			// DirectXのバージョンチェック

			if(!DsUtils.IsCorrectDirectXVersion()){
				MessageBox.Show("アプリケーションの動作にはDirectX ver 8.1以上が必要です．");
				return;
			}
			
			// キャプチャデバイス一覧取得

			if(!DsDev.GetDevicesOfCat(FilterCategory.VideoInputDevice, out captureDevices)){
				MessageBox.Show("ビデオキャプチャ可能なデバイスが見つかりません．");
				return;
			}

			// デバイスを選択
			// videoNum indexes the enumerated device list directly; an index past the end throws
			// ArgumentOutOfRangeException rather than returning, since only a null entry is
			// checked.
			DsDevice dev = captureDevices[videoNum] as DsDevice;
			// The "as" cast yields null when the list entry is not a DsDevice.
			if(dev == null) return;

			// ビデオを初期化
			if(!InitVideo(dev.Mon)) return;
			// Reached only after the graph was built and Run did not fail.
			active = true;
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~DSCapture() 
		{
			// Aborts a still-running property-frame thread before the COM interfaces are released.
			if(this.propertyThread != null){
				this.propertyThread.Abort();
                this.propertyThread = null;
			}

			// キャプチャフィルタ終了処理

			CloseInterfaces();	// ここでキャプチャフィルタを終了処理する．
		}

		/// <summary>
		/// ビデオを初期化する
		/// </summary>
		/// <param name="moniker">モニカ</param>
		/// <returns>初期化に成功した場合はTrue</returns>
		private bool InitVideo(UCOMIMoniker moniker)
		{
			// Steps run in dependency order and stop at the first failure: SetupGraph uses
			// captureFilter and the objects from GetInterfaces, and SetupVideoWindow uses
			// videoWindow and mediaEvent. Objects created before a failure are not released here;
			// CloseInterfaces handles whichever fields are non-null.
			try{
				// キャプチャフィルタ作成

				if(!CreateCaptureDevice(moniker)) return false;

				// インタフェース取得

				if(!GetInterfaces()) return false;

				// フィルタグラフ設定

				if(!SetupGraph()) return false;

				// ビデオウィンドウ初期化

				if(!SetupVideoWindow()) return false;

				// キャプチャ開始

				int hr = mediaControl.Run();
				// A negative HRESULT means failure; ThrowExceptionForHR turns it into an
				// exception, which the catch below reports before returning false. Success codes
				// such as 1 (S_FALSE, transition still pending) pass.
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				return true;
			}
			catch(Exception se){
				MessageBox.Show("ビデオストリームを正常に読み込めません．\r\n" + se.ToString());
				return false;
			}
		}

		/// <summary>
		/// キャプチャフィルタを作成する
		/// </summary>
		/// <param name="moniker">モニカ</param>
		/// <returns>初期化に成功した場合はTrue</returns>
		private bool CreateCaptureDevice(UCOMIMoniker moniker)
		{
			object captureObj = null;

			try{
				// キャプチャフィルタ作成

                Guid iid = typeof(IBaseFilter).GUID;
				// Binds the device moniker to its filter object, asking for IBaseFilter.
				moniker.BindToObject(null, null, ref iid, out captureObj);

				this.captureFilter = (IBaseFilter)captureObj;
				// The filter must also expose ISpecifyPropertyPages; otherwise the cast throws and
				// creation fails as a whole.
				this.specifyPropertyPages = (ISpecifyPropertyPages)captureFilter;
				// Cleared because captureFilter now owns the reference, so the finally block must
				// not release it.
				captureObj = null;

				return true;
			}
			catch(Exception ex){
				MessageBox.Show("キャプチャデバイスを作成できません．\r\n" + ex.ToString());
				return false;
			}
			finally{
				if(captureObj != null){
					Marshal.ReleaseComObject(captureObj);
					captureObj = null;
				}
			}
		}

		/// <summary>
		/// インタフェースを取得する
		/// </summary>
		/// <returns>初期化に成功した場合はTrue</returns>
		private bool GetInterfaces()
		{
			Type comType = null;
			object comObj = null;

			try{
				// フィルタグラフオブジェクト取得

				comType = Type.GetTypeFromCLSID(Clsid.FilterGraph);
				if(comType == null) throw new NotImplementedException("DirectShowのFiterGraphオブジェクトが作成できません．");
				comObj = Activator.CreateInstance(comType);
				// Each object is stored and comObj cleared at once, so the finally block releases
				// only an object whose cast failed.
				this.graphBuilder = (IGraphBuilder) comObj; comObj = null;

				// キャプチャーグラフ作成

				comType = Type.GetTypeFromCLSID(Clsid.CaptureGraphBuilder2);
				comObj = Activator.CreateInstance(comType);
				this.captureGraphBuilder = (ICaptureGraphBuilder2) comObj; comObj = null;

				// サンプルグラバー取得

				comType = Type.GetTypeFromCLSID(Clsid.SampleGrabber);
				if(comType == null) throw new NotImplementedException("DirectShowのSampleGrabberオブジェクトが作成できません．");

				comObj = Activator.CreateInstance(comType);
				this.sampleGrabber = (ISampleGrabber) comObj; comObj = null;

				// 各種インタフェース取得


				this.mediaControl = (IMediaControl) this.graphBuilder;
				this.videoWindow = (IVideoWindow) this.graphBuilder;
				this.mediaEvent = (IMediaEventEx) this.graphBuilder;
				this.grabFilter = (IBaseFilter)this.sampleGrabber;

				return true;
			}
			catch(Exception ee){
				MessageBox.Show("インタフェースの取得に失敗しました．\r\n" + ee.ToString());
				return false;
			}
			finally{
				if(comObj != null){ Marshal.ReleaseComObject(comObj); comObj = null; }
			}
		}

		/// <summary>
		/// フィルタグラフを設定する
		/// </summary>
		/// <returns>初期化に成功した場合はTrue</returns>
		private bool SetupGraph()
		{
			try{
				// キャプチャフィルターをグラフにセット

				int hr = captureGraphBuilder.SetFiltergraph(graphBuilder);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// キャプチャフィルターをフィルタグラフに追加

				hr = graphBuilder.AddFilter(captureFilter, "Video Capture Device");
				// The capture filter must be in the graph before RenderStream can connect its
				// pins.
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// SampleGrabberにメディアタイプを設定

				AMMediaType media = new AMMediaType();
				// Requiring RGB24 on the grabber forces the negotiated connection to deliver 3
				// bytes per pixel, the layout OnCaptureDone assumes.
				media.majorType	= MediaType.Video;
                media.subType = MediaSubType.RGB24;
				media.formatType= FormatType.VideoInfo;
				hr = sampleGrabber.SetMediaType(media);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);
			
				// Grabフィルタをフィルターグラフへ追加
				
				hr = graphBuilder.AddFilter(grabFilter, "Frame Grab Filter");
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// CaptureGraphBuilderで レンダリング方式を設定

				Guid cat, med;

				// Captureフィルタ→ Grabber（キャプチャ用）

				cat = PinCategory.Capture; med = MediaType.Video;
				// With no intermediate filter given, the builder inserts whatever filters it needs
				// between the capture pin and the grabber.
				hr = captureGraphBuilder.RenderStream(ref cat, ref med, captureFilter, null, grabFilter);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// Captureフィルタ→ Renderer（プレビュー用）

				cat = PinCategory.Preview; med = MediaType.Video;
				// A null sink makes the builder render the preview pin to a default video
				// renderer, which is the window videoWindow controls.
				hr = captureGraphBuilder.RenderStream(ref cat, ref med, captureFilter, null, null);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// GrabberからMediaTypeを取得

				media = new AMMediaType();
				// The connected type carries the actual width, height and image size; they are
				// copied into videoInfoHeader for StartGrabber and OnCaptureDone.
				hr = sampleGrabber.GetConnectedMediaType(media);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// サンプルグラバへのコールバック設定

				if( (media.formatType != FormatType.VideoInfo) || (media.formatPtr == IntPtr.Zero) )
					throw new NotSupportedException("キャプチャ(Grab)できないメディアフォーマットです．");

				this.videoInfoHeader = (VideoInfoHeader) Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
				// formatPtr is COM task memory owned by the caller, freed once copied and zeroed
				// so it is not freed twice.
				Marshal.FreeCoTaskMem(media.formatPtr); media.formatPtr = IntPtr.Zero;

				// Continuous callbacks with no internal buffering; SetCallback(null, 0) leaves the
				// grabber disarmed until StartGrabber. Each call runs only if the previous one
				// returned exactly 0, and only a negative result throws.
				hr = this.sampleGrabber.SetBufferSamples(false);
				if(hr == 0) hr = this.sampleGrabber.SetOneShot(false);
				if(hr == 0) hr = this.sampleGrabber.SetCallback(null, 0);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				return true;
			}
			catch(Exception se){
				MessageBox.Show("フィルターグラフの設定に失敗しました．" + se.ToString());
				return false;
			}
		}

		/// <summary>
		/// ビデオウインドウ（表示領域）を初期化する
		/// </summary>
		/// <returns>初期化に成功した場合はTrue</returns>
		private bool SetupVideoWindow()
		{
			try{
				// ビデオディスプレイの親ウィンドウを設定する

				int hr = this.videoWindow.put_Owner(videoPanel.Handle);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// ビデオディスプレイのスタイルを設定する

				hr = this.videoWindow.put_WindowStyle(WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// ビデオディスプレイをウィンドウ一杯に表示する

				ResizeVideoWindow();

				// ビデオディスプレイを表示する

				hr = this.videoWindow.put_Visible(DsHlp.OATRUE);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// グラフのイベントから通知を受け取るウィンドウを設定する

				hr = this.mediaEvent.SetNotifyWindow(this.Handle, WM_GRAPHNOTIFY, IntPtr.Zero);
				// SetNotifyWindow above posts graph events to this form's own handle (reading
				// Handle creates it if needed), so they arrive in WndProc as WM_GRAPHNOTIFY.
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				return true;
			}
			catch(Exception se){
				MessageBox.Show("ビデオウインドウ（表示領域）の初期化に失敗しました．\r\n" + se.ToString());
				return false;
			}
		}

		/// <summary>
		/// ビデオ表示ウインドウをリサイズする
		/// </summary>
		private void ResizeVideoWindow()
		{
			// Does nothing until GetInterfaces has set videoWindow.
			if(this.videoWindow != null){
				// パネル全体にビデオ を表示する
				Rectangle r = this.videoPanel.ClientRectangle;
				// SetWindowPosition takes left, top, width and height; ClientRectangle starts at
				// 0,0, so Right and Bottom are the width and height, e.g. a 640x480 panel gives
				// (0, 0, 640, 480).
				this.videoWindow.SetWindowPosition(0, 0, r.Right, r.Bottom);
			}
		}

		/// <summary>
		/// サンプルグラバーを起動する
		/// </summary>
		/// <returns>成功した場合はtrue</returns>
		public bool StartGrabber()
		{
			// False when no graph was built.
			if(this.sampleGrabber == null) return false;

			if(this.frameArray == null){
                    int size = this.videoInfoHeader.BmiHeader.ImageSize;
                    // Image sizes under 1,000 or over 16,000,000 bytes are rejected. For 640x480
                    // RGB24, 921,600 bytes pass and 985,600 are allocated, so a slightly larger
                    // sample still fits BufferCB's length check.
                    if (size < (1000) || (size > 16000000)) return false;
                    this.frameArray = new Byte[size + 64000];
			}

			// キャプチャビットマップを破棄する


			Image image = null;
            // Only device 0 shares the parent's picture box; its old image is detached and
            // disposed, leaving the box empty until the next frame.
            if (videoNum == 0)
            {
                image = parentForm.PictureBoxImage;
                parentForm.PictureBoxImage = null;
            }
			if(image != null) image.Dispose();

			// Reset before arming, so BufferCB accepts the next sample.
			this.capturedFlag = false;

			// サンプルグラバを起動する

			try{
				// The second argument 1 selects BufferCB (0 would select SampleCB). A failure only
				// shows a message, and the method still returns true.
				sampleGrabber.SetCallback(this, 1);
			}catch(Exception ex){
				MessageBox.Show(ex.ToString());
			}

			return true;
		}

		/// <summary>
		/// キャプチャしたフレームをビットマップに変換する
		/// </summary>
		private void OnCaptureDone()
		{
			try{
				// Runs on the form thread through BeginInvoke. The callback is disarmed first, so
				// no further samples arrive during conversion.
				if(this.sampleGrabber == null) return;
				this.sampleGrabber.SetCallback(null, 0); // ダイレクトに止める

				// バイナリイメージ（下→上）をビットマップに変換する

				int w, h;                
				w = this.videoInfoHeader.BmiHeader.Width;
				h = this.videoInfoHeader.BmiHeader.Height;

				// A width that is a multiple of 4 makes w*3 a multiple of 4, so rows carry no
				// padding and match the bitmap's stride. Sides must be 32 to 4096; a negative
				// (top-down) height also returns here.
				if(((w & 0x03) != 0) || (w < 32) || (w > 4096) || (h < 32) || (h > 4096)) return;
				// E.g. w = 640 gives stride 1920, and with h = 480 the copy below moves 921,600
				// bytes.
				int stride = w * 3;

                // The buffer holds rows bottom to top, so it is copied into a bitmap that owns its
                // pixels and then flipped; both bitmaps stay valid after the buffer is dropped.
                Bitmap tb = new Bitmap(w, h, PixelFormat.Format24bppRgb);
                BitmapData data = tb.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                // If BufferCB skipped the copy, the array still holds its contents as allocated.
                Marshal.Copy(this.frameArray, 0, data.Scan0, stride * h);
                tb.UnlockBits(data);
                tb.RotateFlip(RotateFlipType.RotateNoneFlipY);
                // The clone is kept apart from tb, which may be handed to the picture box and
                // disposed there later.
                this.capturedBitmap = (Bitmap)tb.Clone();
                // Dropping the buffer makes the next StartGrabber allocate a fresh one.
                this.frameArray = null;       
                Image captureImage = null;
                if (videoNum == 0)
                {
                    captureImage = parentForm.PictureBoxImage;
                    // The parent takes tb and the image it held is disposed; for other devices tb
                    // is disposed at once and only the clone remains.
                    parentForm.PictureBoxImage = tb;
                }
                else tb.Dispose();
                if (captureImage != null) captureImage.Dispose();
                // Read through isUpdated; a caller can reset it through the same property.
                this.updatedFlag = true;
			}
			catch(Exception exception){
				MessageBox.Show("フレームのキャプチャ（Grab）に失敗しました．" + exception.ToString());
			}
		}
		/// <param name="m">ウィンドウメッセージ</param>
		protected override void WndProc(ref Message m) 
		{
			// 0x8000 is WM_APP, so this is an application message; it is handled here and not
			// passed to the base procedure.
			if(m.Msg==WM_GRAPHNOTIFY){
				if(mediaEvent != null) OnGraphNotify();
				return; // no DefWndProc when handle message
			}
			base.WndProc(ref m);
		}
		/// <summary>
		/// フィルターグラフからの通知イベントを取得する
		/// </summary>
		public void OnGraphNotify() 
		{
			DsEvCode code;
			int p1, p2, hr=0;

			// Drains every queued event with a zero timeout: GetEvent returns a negative code when
			// the queue is empty, which ends the loop. Events are discarded after their parameters
			// are freed, and a nonzero result from FreeEventParams also stops the loop.
			while(hr==0){
				hr = mediaEvent.GetEvent(out code, out p1, out p2, 0);
				if(hr < 0)	return;
				hr = mediaEvent.FreeEventParams(code, p1, p2);
			}
		}

		/// <summary>
		/// ISampleGrabberインタフェースのメソッド
		/// </summary>
		/// <param name="SampleTime">indicating the start time of the sample (in seconds)</param>
		/// <param name="pSample">the sample</param>
		/// <returns>エラーコード</returns>
		int DShowNET.ISampleGrabberCB.SampleCB(double SampleTime, IMediaSample pSample)
		{
			// Not selected by SetCallback(this, 1), so it only returns 0.
			return 0;
		}

		/// <summary>
		/// BufferCBメソッドのデリゲート
		/// </summary>
		/// <param name="SampleTime">start time of the sample (in seconds)</param>
		/// <param name="pBuffer">pointer to the sample buffer</param>
		/// <param name="BufferLength">length of the sample buffer</param>
		/// <returns>エラーコード</returns>
		int DShowNET.ISampleGrabberCB.BufferCB(double SampleTime, IntPtr pBuffer, int BufferLength) 
		{
			// Runs on a graph streaming thread. Only the first sample after StartGrabber is taken;
			// later ones, and any arriving while no buffer exists, are ignored.
			if(this.capturedFlag || this.frameArray == null) return 0;
			this.capturedFlag = true;

            // The copy is skipped when the sample is null, 1,000 bytes or fewer, or larger than
            // the buffer, but OnCaptureDone is still queued.
            if ((pBuffer != IntPtr.Zero) && (BufferLength > 1000) && (BufferLength <= this.frameArray.Length))
            {
                Marshal.Copy(pBuffer, this.frameArray, 0, BufferLength);
            }
            
			try{
				// BeginInvoke queues the conversion without waiting, so the streaming thread
				// returns at once; it needs the form handle, created in SetupVideoWindow.
				this.BeginInvoke(new CaptureDone(this.OnCaptureDone));
			}
			catch(Exception ee){
				MessageBox.Show(ee.ToString());
			}
			return 0;
		}

		/// <summary>
		/// キャプチャフィルタのインタフェースの終了処理を行う
		/// </summary>
		public void CloseInterfaces()
		{
			// Stops the graph and detaches notifications and the window before releasing objects.
			// Each field is nulled, so a second call skips anything already released.
			try{
				// Stop media playback

				if(this.mediaControl != null){
					this.mediaControl.Stop();
					Thread.Sleep(100);
					this.mediaControl = null;
				}

				// グラフのイベントから通知を受け取らないようにする

				if(this.mediaEvent != null){
					mediaEvent.SetNotifyWindow(IntPtr.Zero, WM_GRAPHNOTIFY, IntPtr.Zero);
					this.mediaEvent = null;
				}
            
				// ビデオ表示ウインドウを隠す、親ウインドウを解除する
            
				if(this.videoWindow != null){
					this.videoWindow.put_Visible(DsHlp.OAFALSE); // hide video window
					this.videoWindow.put_Owner(IntPtr.Zero);
					this.videoWindow = null;
				}

				// Grabフィルタの参照を解除する

				if(this.grabFilter != null){
					// Only nulled: it is the same object as sampleGrabber, released next.
					this.grabFilter = null;
				}

				// サンプルグラバーを解除する

				if(this.sampleGrabber != null){
					Marshal.ReleaseComObject(this.sampleGrabber);
					this.sampleGrabber = null;
				}

				// フィルタグラフビルダーを解除する

				if(captureGraphBuilder != null){
					Marshal.ReleaseComObject(this.captureGraphBuilder);
					this.captureGraphBuilder = null;
				}

				// フィルターグラフを解除する

				if(this.graphBuilder != null){
					Marshal.ReleaseComObject(this.graphBuilder); 
					this.graphBuilder = null;
				}

				// キャプチャフィルターを解除する
            
				if(this.captureFilter != null){
					// The capture filter is stopped and released after the graph that contained
					// it.
					this.captureFilter.Stop();
					Marshal.ReleaseComObject(this.captureFilter); 
					this.captureFilter = null;
				}

				// デバイスリストの解除
				if(this.captureDevices != null){
					foreach(DsDevice dev in captureDevices){
						dev.Dispose(); // this will release the monikers for devices
					}
					this.captureDevices = null;
				}
                
			}
			catch(Exception ex){
				MessageBox.Show("インタフェースの終了に失敗しました．" + ex.ToString());
			}
		}

		/// <summary>
		/// グラバーの動作状況を返す
		/// </summary>
		public bool isActive { get { return this.active; } }

		/// <summary>
		/// キャプチャ動作状況を返す
		/// </summary>
		public bool isUpdated { get { return this.updatedFlag; } set { this.updatedFlag = value; } }

		/// <summary>
		/// キャプチャBitmapを取得する
		/// </summary>
		public Bitmap CapturedBitmap { get { return capturedBitmap; } }

		/// <summary>
		/// キャプチャプロパティページを開く
		/// </summary>
		public void ShowPropertyPages()
		{
			// Opens the capture pin's settings dialog, owned by this form's window.
			DsUtils.ShowCapPinDialog(this.captureGraphBuilder, this.captureFilter, this.Handle);
		}

		/// <summary>
		/// ビデオ詳細プロパティページを開く
		/// </summary>
		public void ShowDetailPropertyPages()
		{
			// The property frame is a modal OLE call that needs an STA, so it runs on its own STA
			// thread instead of the caller's.
			this.propertyThread = new Thread(new ThreadStart(ShowDetailPropertyWorker));
			this.propertyThread.SetApartmentState(ApartmentState.STA);
			this.propertyThread.Start();
		}
		/// <summary>
		/// プロパティページを開く
		/// </summary>
		public void ShowDetailPropertyWorker()
		{
			// pElems is zeroed first, so the finally block frees only memory that GetPages
			// allocated.
			DsCAUUID caGUID = new DsCAUUID();
			caGUID.pElems = IntPtr.Zero;

			if(this.specifyPropertyPages == null) return;

			try{
				int hr = specifyPropertyPages.GetPages(out caGUID);
				// ThrowExceptionForHR ignores success codes, so only failures leave through the
				// finally block.
				if(hr != 0) Marshal.ThrowExceptionForHR(hr);

				object objps = this.specifyPropertyPages;
				// Shows one object, the capture filter, at 30,30 with no caption and locale 0.
				hr = OleCreatePropertyFrame(this.Handle, 30, 30, null, 1, ref objps, caGUID.cElems, caGUID.pElems, 0, 0, IntPtr.Zero);
			}
			finally{
				// The page GUID array from GetPages is COM task memory that the caller frees.
				if( caGUID.pElems != IntPtr.Zero) Marshal.FreeCoTaskMem(caGUID.pElems);
			}
		}

		[DllImport("olepro32.dll", CharSet=CharSet.Unicode, ExactSpelling=true, SetLastError=false)]
		private static extern int OleCreatePropertyFrame(IntPtr hwndOwner, int x, int y, string lpszCaption, int cObjects, [In, MarshalAs(UnmanagedType.Interface)] ref object ppUnk, int cPages, IntPtr pPageClsID, int lcid, int dwReserved, IntPtr pvReserved);

		private bool capturedFlag = false; // this is set to true after we got a callback and copied the frame buffer
		private bool updatedFlag = false; // this is set to true after the conversion from binary frame array to a bitmap is complete
		private bool active = false; // true if we have started the capture graph

		/// <summary>
		/// Replaced by each completed capture and returned by CapturedBitmap.
		/// </summary>
		private Bitmap capturedBitmap = null;
	}
}
