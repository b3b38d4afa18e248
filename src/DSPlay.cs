/*
 * Plays tmp.avi from the working directory inside a panel through a DirectShow filter graph. The
 * constructor creates the graph, lets RenderFile build the playback chain, attaches the video
 * window to the panel, routes graph events to the parent form's window, runs, and waits up to one
 * second. active is set only when all of that succeeds. Stop halts playback, and CloseInterfaces,
 * also called from the finalizer, releases everything.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using DShowNET;

namespace DirectShowTest
{
	/// <summary>
	/// ビデオプレイ用クラスです．
	/// </summary>
	public class DSPlay
	{
		/// <summary>
		/// Same value as in DSCapture (0x8001); here the messages are posted to the parent form's
		/// window.
		/// </summary>
		public const int WM_GRAPHNOTIFY	= 32768 + 1;		// Graph notify
		private const int WS_CHILD			= 0x40000000;		// attributes for video window
		private const int WS_CLIPCHILDREN	= 0x02000000;
		private const int WS_CLIPSIBLINGS	= 0x04000000;

		private bool active = false;			// フラグ
		private CaptureForm parentForm;			// 親フォーム
		private Panel videoPanel;				// 描画パネル
		private IGraphBuilder graphBuilder;		// フィルタグラフ		
		private IVideoWindow videoWindow;		// ビデオウィンドウ
		private IMediaControl mediaControl;		// メディアコントローラー
		/// <summary>
		/// Public, so code holding this object can read graph events.
		/// </summary>
		public IMediaEventEx mediaEvent;		// メディアイベント通知用

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="form">親フォーム</param>
		/// <param name="panel">描画パネル</param>
		public DSPlay(CaptureForm form, Panel panel)
		{
			active = false;
			parentForm = form;
			videoPanel = panel;

			// DirectXのバージョンチェック

			if(!DsUtils.IsCorrectDirectXVersion()){
				MessageBox.Show("アプリケーションの動作にはDirectX ver 8.1以上が必要です．");
				return;
			}

			try{
				// Each step returns on failure without setting active; interfaces created so far
				// stay until CloseInterfaces.
				if(!GetInterfaces()) return;		// インタフェース取得
				if(!SetupGraph()) return;			// フィルタグラフ設定
				if(!SetupVideoWindow()) return;		// ビデオウィンドウ初期化

				// プレイ開始
				int hr = mediaControl.Run();				
				int	evCode=0;
				// Blocks for up to 1,000 ms or until playback completes; the result and evCode are
				// discarded, and Run's hr is checked only after the wait.
				mediaEvent.WaitForCompletion(1000, out evCode);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);
			}
			catch(Exception se){
				MessageBox.Show("ビデオストリームを正常に読み込めません．\r\n" + se.ToString());
				return;
			}
			active = true;
		}

		/// <summary>
		/// デストラクタ
		/// </summary>
		~DSPlay()
		{
			// キャプチャフィルタ終了処理

			CloseInterfaces();	// ここでキャプチャフィルタを終了処理する．
		}

		/// <summary>
		/// インタフェース取得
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
				// comObj is cleared at once, so the finally block releases only an object whose
				// cast failed.
				graphBuilder = (IGraphBuilder) comObj; comObj = null;

				// 各種インタフェース取得

				mediaControl = (IMediaControl) graphBuilder;
				videoWindow = (IVideoWindow) graphBuilder;
				mediaEvent = (IMediaEventEx) graphBuilder;

				return true;
			}
			catch(Exception ex){
				MessageBox.Show("インタフェースの取得に失敗しました．\r\n" + ex.ToString());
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
				// ファイルをロードする (Load a file)
				int hr = graphBuilder.RenderFile("./tmp.avi", null);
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
				hr = videoWindow.put_Visible(DsHlp.OATRUE);
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				// グラフのイベントから通知を受け取るウィンドウを設定する
				hr = this.mediaEvent.SetNotifyWindow(this.parentForm.Handle, WM_GRAPHNOTIFY, IntPtr.Zero);
				// Notifications target the parent form's handle, since this class has no window of
				// its own.
				if(hr < 0) Marshal.ThrowExceptionForHR(hr);

				return true;
			}
			catch(Exception se){
				MessageBox.Show("ビデオウインドウ（表示領域）の初期化に失敗しました．\r\n" + se.ToString());
				return false;
			}
		}

		/// <summary>
		/// フィルタグラフを止める
		/// </summary>
		public void Stop()
		{
			// Does nothing once CloseInterfaces has cleared mediaControl.
			if(this.mediaControl != null)
				this.mediaControl.Stop();
		}

		/// <summary>
		/// ビデオ表示ウインドウをリサイズする
		/// </summary>
		private void ResizeVideoWindow()
		{
			if(videoWindow != null){
				// パネル全体にビデオ を表示する
				Rectangle rc = videoPanel.ClientRectangle;
				// Left and top are 0, so Right and Bottom serve as width and height, as in
				// DSCapture.
				this.videoWindow.SetWindowPosition(0, 0, rc.Right, rc.Bottom);
			}
		}
        
		/// <summary>
		/// プレイヤフィルタのインタフェースの終了処理を行う
		/// </summary>
		public void CloseInterfaces()
		{
			// Stops playback and detaches events and the window before releasing the graph; nulled
			// fields make repeat calls skip finished steps.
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

				// フィルターグラフを解除する
				if(this.graphBuilder != null){
					// Only the graph object is released; the other fields were casts of it.
					Marshal.ReleaseComObject(this.graphBuilder); 
					this.graphBuilder = null;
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
	}
}
