/*
 * Opens a DirectShow video capture device, records its capture stream to an AVI file and shows its
 * preview stream inside a WinForms panel. The constructor checks the DirectX version, lists the
 * video input devices and picks the one at the given index. InitVideo then runs fixed steps in
 * order: bind the device to a filter, create the graph and capture builder, wire the graph, attach
 * the video window and run. The steps share the COM interface fields, each set by one step and
 * used by the later ones. CloseInterfaces stops the graph and releases those fields; the finalizer
 * also calls it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

using DShowNET;
using DShowNET.Device;

namespace DirectShowTest
{
    public class DSCaptureMovie
    {
        /// <summary>
        /// Application-defined window message id (WM_APP + 1), passed to SetNotifyWindow when graph
        /// event notification is cleared in CloseInterfaces.
        /// </summary>
        public const int WM_GRAPHNOTIFY = 0x8000 + 1;
        const int WS_CHILD = 0x40000000;
        const int WS_CLIPCHILDREN = 0x02000000;
        const int WS_CLIPSIBLINGS = 0x04000000;

        private bool active;

        private ArrayList captureDevices = null;

        private IBaseFilter captureFilter = null;
        private IGraphBuilder graphBuilder = null;
        private ICaptureGraphBuilder2 captureGraphBuilder = null;
        private IVideoWindow videoWindow = null;
        private IMediaControl mediaControl = null;
        private IMediaEventEx mediaEvent = null;

        private CaptureForm parentForm;
        private Panel videoPanel = null;
        private int videoNum;

        // コンストラクタ
        public DSCaptureMovie(CaptureForm form, Panel panel, int num)
        {
            // Starts false and becomes true only after every step has succeeded, so any early
            // return leaves the object inactive while keeping the interfaces it had acquired until
            // CloseInterfaces runs.
            active = false;

            parentForm = form;
            videoPanel = panel;
            videoNum = num;

            if (!DsUtils.IsCorrectDirectXVersion())
            {
                MessageBox.Show("アプリケーションの動作にはDirectX ver 8.1以上が必要です．");
                return;
            }

            // Fills captureDevices with every video input device; false means none were found, and
            // no filter is created.
            if (!DsDev.GetDevicesOfCat(FilterCategory.VideoInputDevice, out captureDevices))
            {
                MessageBox.Show("ビデオキャプチャ可能なデバイスが見つかりません．");
                return;
            }
            // ビデオキャプチャデバイス
            // videoNum must be a valid index into the device list; an index out of range throws
            // here instead of returning.
            DsDevice dev = captureDevices[ videoNum ] as DsDevice;
            // The `as` cast gives null if the list element is not a DsDevice, and the constructor
            // then stops without starting video.
            if (dev == null)
            {
                return;
            }

            if (!InitVideo(dev.Mon))
            {
                return;
            }

            active = true;
        }

        // デストラクタ
        ~DSCaptureMovie()
        {
            // CloseInterfaces checks each field for null and clears it afterwards, so it handles a
            // partial init or an earlier explicit call.
            CloseInterfaces();
        }

        /// <summary>
        /// Order matters: SetupGraph adds the filter from CreateCaptureDevice to the graph from
        /// GetInterfaces, and SetupVideoWindow uses the window interface from GetInterfaces. A
        /// false return stops the chain before Run.
        /// </summary>
        private bool InitVideo(UCOMIMoniker moniker)
        {

            try
            {
                if (!CreateCaptureDevice(moniker))
                {
                    return false;
                }

                if (!GetInterfaces())
                {
                    return false;
                }

                if (!SetupGraph())
                {
                    return false;
                }

                if (!SetupVideoWindow())
                {
                    return false;
                }

                // 再生開始
                int hr = mediaControl.Run();
                // A negative HRESULT is a failure; non-negative success codes such as S_FALSE (1)
                // count as success. The exception this throws is caught below.
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("ビデオストリームを正常に読み込めません．\r\n" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Binds the device moniker to an object, requesting the IBaseFilter IID.
        /// </summary>
        private bool CreateCaptureDevice(UCOMIMoniker moniker)
        {
            object source = null;
            try
            {
                Guid iid = typeof(IBaseFilter).GUID;
                moniker.BindToObject(null, null, ref iid, out source);
                captureFilter = (IBaseFilter)source;
                // Clearing the local after the cast stops the finally block from releasing the
                // object now held by captureFilter; if the cast throws, finally releases it.
                source = null;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("キャプチャデバイスを作成できません．\r\n" + e.ToString());
                return false;
            }
            finally
            {
                if (source != null)
                {
                    Marshal.ReleaseComObject(source); source = null;
                }
            }
        }

        private bool GetInterfaces()
        {
            System.Type tCapture = null, tGraph = null;
            object capture = null, graph = null;

            try
            {
                tGraph = System.Type.GetTypeFromCLSID(Clsid.FilterGraph);
                if ( tGraph == null )
                {
                    throw new NotImplementedException("DirectShowのFiterGraphオブジェクトが作成できません．");
                }
                graph = Activator.CreateInstance(tGraph);
                // The local is cleared once the field owns the object, so finally releases only an
                // object left unassigned after an exception.
                graphBuilder = (IGraphBuilder)graph; graph = null;

                tCapture = Type.GetTypeFromCLSID(Clsid.CaptureGraphBuilder2); 
                capture = Activator.CreateInstance( tCapture );
                captureGraphBuilder = (ICaptureGraphBuilder2)capture; capture = null;
                
                // All three are casts of the same filter graph object, so CloseInterfaces releases
                // only graphBuilder and just clears these fields.
                mediaControl = (IMediaControl)graphBuilder;
                videoWindow = (IVideoWindow)graphBuilder;
                mediaEvent = (IMediaEventEx)graphBuilder;
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("インタフェースの取得に失敗しました．\r\n" + e.ToString());
                return false;
            }
            finally
            {
                if (graph != null)
                {
                    Marshal.ReleaseComObject(graph); graph = null;
                }
                if (capture != null)
                {
                    Marshal.ReleaseComObject(capture); capture = null;
                }
            }
        }

        /// <summary>
        /// SetFiltergraph must come first so the capture builder adds its filters to this graph
        /// rather than to one of its own.
        /// </summary>
        private bool SetupGraph()
        {
            int hr;
            IBaseFilter muxFilter = null;
            IFileSinkFilter fileWriterFilter = null;
            
            try
            {
                // キャプチャオブジェクトにフィルターグラフを設定
                hr = captureGraphBuilder.SetFiltergraph(graphBuilder);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // ビデオキャプチャデバイスを追加
                hr = graphBuilder.AddFilter(captureFilter, "Video Capture Device");
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // Relative path, so the AVI file is written in the process's current working
                // directory.
                const string fileName = "./tmp.avi";
                Guid category, mediaType;
                Guid subType = MediaSubType.Avi;
                // AVI出力用フィルターを作成 
                hr = captureGraphBuilder.SetOutputFileName(ref subType, fileName, out muxFilter, out fileWriterFilter);
                if( hr < 0 )
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // キャプチャとコーデックの接続
                category = PinCategory.Capture;
                mediaType = MediaType.Video;
                hr = captureGraphBuilder.RenderStream(ref category, ref mediaType, captureFilter, null, muxFilter);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // プレビュー出力
                category = PinCategory.Preview;
                mediaType = MediaType.Video;
                // A null sink lets the builder add a default renderer for the preview pin; that
                // renderer's window is then controlled through videoWindow.
                hr = captureGraphBuilder.RenderStream(ref category, ref mediaType, captureFilter, null, null);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("フィルターグラフの設定に失敗しました．" + e.ToString());
                return false;
            }
            finally
            {
                // 不要なインタフェースを開放
                if (muxFilter != null)
                {
                    Marshal.ReleaseComObject(muxFilter);
                    muxFilter = null;
                }
                if (fileWriterFilter != null)
                {
                    Marshal.ReleaseComObject(fileWriterFilter);
                    fileWriterFilter = null;
                }
            }
        }

        private bool SetupVideoWindow()
        {
            try
            {
                // Makes the panel the owner, and with WS_CHILD the video renders as a child window
                // inside the panel.
                int hr = videoWindow.put_Owner(videoPanel.Handle);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                hr = videoWindow.put_WindowStyle(WS_CHILD | WS_CLIPCHILDREN);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }

                // Sized before it becomes visible, so it first appears filling the panel.
                ResizeVideoWindow();

                hr = videoWindow.put_Visible(DsHlp.OATRUE);
                if (hr < 0)
                {
                    Marshal.ThrowExceptionForHR(hr);
                }
                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("ビデオウインドウ（表示領域）の初期化に失敗しました．\r\n" + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// SetWindowPosition takes left, top, width and height; ClientRectangle starts at (0, 0),
        /// so Right and Bottom equal the width and height, e.g. a 320x240 panel gives (0, 0, 320,
        /// 240).
        /// </summary>
        private void ResizeVideoWindow()
        {
            if (videoWindow != null)
            {
                Rectangle r = videoPanel.ClientRectangle;
                videoWindow.SetWindowPosition(0, 0, r.Right, r.Bottom);
            }
        }

        /// <summary>
        /// Stops the graph and detaches events and the window before releasing the builder, the
        /// graph and then the capture filter, and finally disposes the device list. Every step sits
        /// in one try, so an exception skips the remaining releases and shows a message.
        /// </summary>
        public void CloseInterfaces()
        {
            try
            {
                // GraphEditからRemoteでプレビューが見えなくなる対応
                if (mediaControl != null)
                {
                    mediaControl.Stop();
                    // Pauses so the stopped graph can settle before its interfaces are dropped.
                    Thread.Sleep(100);
                    mediaControl = null;
                }

                if (mediaEvent != null)
                {
                    // A zero window handle stops the graph from posting event messages.
                    mediaEvent.SetNotifyWindow(IntPtr.Zero, WM_GRAPHNOTIFY, IntPtr.Zero);
                    mediaEvent = null;
                }

                if (videoWindow != null)
                {
                    videoWindow.put_Visible(DsHlp.OAFALSE);
                    // Hides and unparents the video window before the graph is released, so the
                    // panel does not keep it as a child.
                    videoWindow.put_Owner(IntPtr.Zero);
                    videoWindow = null;
                }

                if (captureGraphBuilder != null)
                {
                    Marshal.ReleaseComObject(captureGraphBuilder); 
                    captureGraphBuilder = null;
                }

                if (graphBuilder != null)
                {
                    Marshal.ReleaseComObject(graphBuilder); 
                    graphBuilder = null;
                }

                if (captureFilter != null)
                {
                    captureFilter.Stop();
                    Marshal.ReleaseComObject(captureFilter); captureFilter = null;
                }

                if (captureDevices != null)
                {
                    foreach (DsDevice d in captureDevices)
                    {
                        d.Dispose();
                    }
                    captureDevices = null;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("インタフェースの終了に失敗しました．" + e.ToString());
            }
        }

        /// <summary>
        /// True only when the constructor completed every init step and the graph is running.
        /// </summary>
        public bool isActive
        {
            get { return active; }
        }

    }
}
