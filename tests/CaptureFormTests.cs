using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DirectShowTest;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DirectShowTest.Tests
{
	/// <summary>
	/// メインフォームから各ジョブを動かすテスト
	/// </summary>
	public class CaptureFormTests : IDisposable
	{
		private readonly CaptureForm form = new CaptureForm();
		private readonly Panel panel;
		// ダイアログを閉じるタイマーと，閉じたダイアログの数と文字
		private readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer();
		private int closedDialogs = 0;
		private readonly List<string> dialogTexts = new List<string>();

		public CaptureFormTests()
		{
			panel = Find<Panel>("videoPanel");
			form.Show();
		}

		public void Dispose()
		{
			dialogTimer.Dispose();
			form.Close();
			form.Dispose();
		}

		private T Find<T>(string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		private void Click(string name)
		{
			Find<Button>(name).PerformClick();
		}

		/// <summary>
		/// Runs the message loop every 10 ms until the condition holds or the time runs out, then
		/// tests the condition once more and returns that result; with () =&gt; false it is a plain
		/// wait that keeps the form responsive.
		/// </summary>
		private static bool Pump(Func<bool> until, int milliseconds = 5000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while(!until() && DateTime.Now < end){
				Application.DoEvents();
				Thread.Sleep(10);
			}
			return until();
		}

		/// <summary>
		/// パネルに映っている絵（ビデオウィンドウがあればその絵）
		/// </summary>
		private Bitmap PanelPicture()
		{
			// The panel's first child is taken as the video window; with no child, the bare panel
			// itself is drawn.
			Control video = panel.Controls.Count > 0 ? panel.Controls[0] : panel;
			Bitmap picture = new Bitmap(panel.Width, panel.Height);
			video.DrawToBitmap(picture, new Rectangle(0, 0, panel.Width, panel.Height));
			return picture;
		}

		private static bool IsBlue(Color c) { return c.B > 150 && c.G < 100; }
		private static bool IsGreen(Color c) { return c.G > 150 && c.B < 100; }

		/// <summary>
		/// 上半分を動く白い棒の左端
		/// </summary>
		private static int BarLeft(Bitmap picture)
		{
			for(int x = 0; x < picture.Width; x++){
				// Row 10 lies in the bar's half of the displayed picture; -1 means no pure white
				// pixel was found in that row.
				if(picture.GetPixel(x, 10).ToArgb() == Color.White.ToArgb()) return x;
			}
			return -1;
		}

		/// <summary>
		/// メインフォーム以外のフォーム（ダイアログ）を開いたら文字を控えて閉じる
		/// </summary>
		private void CloseDialogs()
		{
			dialogTimer.Interval = 200;
			dialogTimer.Tick += delegate{
				foreach(Form dialog in new List<Form>(EachOpenForm())){
					if(dialog == form || !dialog.Visible) continue;
					// Invoke runs the reading and closing on the dialog's own thread, which may
					// not be the test's thread; for the same reason Collect locks the list it
					// fills.
					dialog.Invoke(new MethodInvoker(delegate{ Collect(dialog); dialog.Close(); }));
					closedDialogs++;
				}
			};
			dialogTimer.Start();
		}

		private static IEnumerable<Form> EachOpenForm()
		{
			foreach(Form f in Application.OpenForms) yield return f;
		}

		private void Collect(Control control)
		{
			lock(dialogTexts){
				dialogTexts.Add(control.Text);
				if(control is ListBox) foreach(object item in ((ListBox)control).Items) dialogTexts.Add(item.ToString());
			}
			foreach(Control child in control.Controls) Collect(child);
		}

		[Fact]
		public void MainFormListsBothCameras()
		{
			ComboBox devices = Find<ComboBox>("deviceComboBox");
			Assert.Equal(new object[] { "Stand-in Camera 0", "Stand-in Camera 1" }, System.Linq.Enumerable.Cast<object>(devices.Items));
			Assert.Equal(0, devices.SelectedIndex);
		}

		[Fact]
		public void PreviewShowsEachCameraAndStopClearsThePanel()
		{
			Find<ComboBox>("deviceComboBox").SelectedIndex = 0;
			Click("previewButton");
			Assert.True(Pump(() => IsBlue(PanelPicture().GetPixel(20, 300))));

			Find<ComboBox>("deviceComboBox").SelectedIndex = 1;
			Click("previewButton");
			Assert.True(Pump(() => IsGreen(PanelPicture().GetPixel(20, 300))));
			Assert.Single(panel.Controls);

			Click("stopButton");
			Assert.Empty(panel.Controls);
		}

		[Fact]
		public void GrabPutsTheNewestFrameInThePictureBox()
		{
			DSCapture capture = new DSCapture(form, panel, 0);
			try{
				Assert.True(capture.isActive);
				Assert.True(capture.StartGrabber());
				Assert.True(Pump(() => capture.isUpdated));
				Bitmap still = (Bitmap)form.PictureBoxImage;
				Assert.Equal(new Size(640, 480), still.Size);
				// Row 470 is near the bottom, away from the bar, so it holds camera 0's
				// background: blue 200 and green 60, which passes IsBlue (B > 150, G < 100).
				Assert.True(IsBlue(still.GetPixel(10, 470)));
				int first = BarLeft(still);
				Assert.Equal(first, BarLeft(capture.CapturedBitmap));

				// 元のフレームバッファが回収された後も静止画は残る
				for(int i = 0; i < 20; i++){ GC.KeepAlive(new byte[1000000]); GC.Collect(); }
				Assert.True(IsBlue(still.GetPixel(10, 470)));
				Assert.Equal(first, BarLeft(still));

				capture.isUpdated = false;
				// 300 ms is 4 or 5 frames at 66.67 ms each, so the bar moves 64 to 80 pixels, and
				// the next grab must report a different left edge.
				Pump(() => false, 300);
				Assert.True(capture.StartGrabber());
				Assert.True(Pump(() => capture.isUpdated));
				Assert.NotEqual(first, BarLeft((Bitmap)form.PictureBoxImage));
			}
			finally{
				capture.CloseInterfaces();
			}
		}

		[Fact]
		public void GrabFromCameraOneShowsThroughTheTimer()
		{
			Find<ComboBox>("deviceComboBox").SelectedIndex = 1;
			Click("previewButton");
			Click("grabButton");
			Assert.True(Pump(() => form.PictureBoxImage != null));
			Assert.True(IsGreen(((Bitmap)form.PictureBoxImage).GetPixel(10, 470)));
		}

		[Fact]
		public void PinSettingsAndDevicePropertiesOpenAndClose()
		{
			Click("previewButton");
			CloseDialogs();

			Click("pinPropertyButton");
			Assert.Contains("サイズ: 640 x 480", dialogTexts);
			// 10000000 / 666666 (AvgTimePerFrame in 100 ns units) gives the 15.00 fps shown in the
			// pin dialog's text.
			Assert.Contains("フレームレート: 15.00 fps", dialogTexts);

			dialogTexts.Clear();
			Click("devicePropertyButton");
			// The device dialog's text can arrive later, so the list is read under its lock while
			// pumping.
			Assert.True(Pump(() => { lock(dialogTexts) return dialogTexts.Contains("Stand-in Camera 0"); }));
			Assert.Contains(dialogTexts, text => text.StartsWith("プロパティページ {"));
		}

		[Fact]
		public void RecordWritesTmpAviAndPlayShowsIt()
		{
			File.Delete("tmp.avi");
			Click("recordButton");
			Pump(() => false, 1000);
			Click("stopButton");

			using(BinaryReader avi = new BinaryReader(File.OpenRead("tmp.avi"))){
				// In a RIFF AVI file, offset 48 is dwTotalFrames of the main AVI header, and
				// offsets 64 and 68 are its dwWidth and dwHeight.
				avi.BaseStream.Position = 48;
				int frames = avi.ReadInt32();
				avi.BaseStream.Position = 64;
				Assert.Equal(new int[] { 640, 480 }, new int[] { avi.ReadInt32(), avi.ReadInt32() });
				Assert.True(frames > 1);
			}

			DSPlay play = new DSPlay(form, panel);
			try{
				Assert.True(play.isActive);
				Assert.True(Pump(() => IsBlue(PanelPicture().GetPixel(20, 300))));
			}
			finally{
				play.CloseInterfaces();
			}
		}

		[Fact]
		public void PlayWithoutAFileShowsTheMessageAndStaysInactive()
		{
			File.Delete("tmp.avi");
			CloseDialogs();
			DSPlay play = new DSPlay(form, panel);
			play.CloseInterfaces();
			Assert.False(play.isActive);
			// The timer must have closed exactly one dialog during the play attempt.
			Assert.Equal(1, closedDialogs);
		}
	}
}
