/*
 * Shows a window that lists the video input devices and runs one DirectShow graph at a time from
 * its buttons: live preview with still grabs, recording, or file playback. Each start button first
 * calls CloseGraph. It then builds a new DSCapture, DSCaptureMovie or DSPlay on videoPanel and
 * keeps it in its field only if isActive; otherwise it closes it again. The grab and property
 * buttons act only on a preview graph. A 100 ms timer polls the preview graph's isUpdated flag and
 * copies its CapturedBitmap into pictureBox.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using DShowNET;
using DShowNET.Device;

namespace DirectShowTest
{
	/// <summary>
	/// メインフォームです．
	/// </summary>
	public class CaptureForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel videoPanel;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Label deviceLabel;
		private System.Windows.Forms.ComboBox deviceComboBox;
		private System.Windows.Forms.Button previewButton;
		private System.Windows.Forms.Button grabButton;
		private System.Windows.Forms.Button pinPropertyButton;
		private System.Windows.Forms.Button devicePropertyButton;
		private System.Windows.Forms.Button recordButton;
		private System.Windows.Forms.Button playButton;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.Timer timer;
		private System.ComponentModel.IContainer components;

		// 動作中のグラフ（一度に一つ）
		private DSCapture capture = null;
		private DSCaptureMovie movie = null;
		private DSPlay play = null;
		// プレビュー中のデバイス番号
		private int captureNum;

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public CaptureForm()
		{
			InitializeComponent();

			// キャプチャデバイス一覧を表示する
			ArrayList devices;
			// With no device found, the combo box stays empty and SelectedIndex stays -1, and the
			// start buttons then pass -1 as the device number.
			if(DsDev.GetDevicesOfCat(FilterCategory.VideoInputDevice, out devices)){
				foreach(DsDevice dev in devices){
					this.deviceComboBox.Items.Add(dev.Name);
					// Only the name is kept; its position in the list is the device number that
					// the start buttons pass to the graph constructors.
					dev.Dispose();
				}
				this.deviceComboBox.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// 使用中のリソースを解放する
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null) components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// デザイナ サポートに必要なメソッドです．
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.videoPanel = new System.Windows.Forms.Panel();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.deviceLabel = new System.Windows.Forms.Label();
			this.deviceComboBox = new System.Windows.Forms.ComboBox();
			this.previewButton = new System.Windows.Forms.Button();
			this.grabButton = new System.Windows.Forms.Button();
			this.pinPropertyButton = new System.Windows.Forms.Button();
			this.devicePropertyButton = new System.Windows.Forms.Button();
			this.recordButton = new System.Windows.Forms.Button();
			this.playButton = new System.Windows.Forms.Button();
			this.stopButton = new System.Windows.Forms.Button();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// videoPanel
			// 
			this.videoPanel.BackColor = System.Drawing.Color.Black;
			this.videoPanel.Location = new System.Drawing.Point(12, 12);
			this.videoPanel.Name = "videoPanel";
			this.videoPanel.Size = new System.Drawing.Size(480, 360);
			// 
			// pictureBox
			// 
			this.pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.pictureBox.Location = new System.Drawing.Point(504, 12);
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.Size = new System.Drawing.Size(320, 240);
			this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
			// 
			// deviceLabel
			// 
			this.deviceLabel.Location = new System.Drawing.Point(12, 388);
			this.deviceLabel.Name = "deviceLabel";
			this.deviceLabel.Size = new System.Drawing.Size(70, 20);
			this.deviceLabel.Text = "デバイス：";
			// 
			// deviceComboBox
			// 
			this.deviceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.deviceComboBox.Location = new System.Drawing.Point(84, 384);
			this.deviceComboBox.Name = "deviceComboBox";
			this.deviceComboBox.Size = new System.Drawing.Size(240, 24);
			// 
			// previewButton
			// 
			this.previewButton.Location = new System.Drawing.Point(12, 420);
			this.previewButton.Name = "previewButton";
			this.previewButton.Size = new System.Drawing.Size(110, 30);
			this.previewButton.Text = "プレビュー";
			this.previewButton.Click += new System.EventHandler(this.previewButton_Click);
			// 
			// grabButton
			// 
			this.grabButton.Location = new System.Drawing.Point(128, 420);
			this.grabButton.Name = "grabButton";
			this.grabButton.Size = new System.Drawing.Size(110, 30);
			this.grabButton.Text = "静止画取得";
			this.grabButton.Click += new System.EventHandler(this.grabButton_Click);
			// 
			// pinPropertyButton
			// 
			this.pinPropertyButton.Location = new System.Drawing.Point(244, 420);
			this.pinPropertyButton.Name = "pinPropertyButton";
			this.pinPropertyButton.Size = new System.Drawing.Size(110, 30);
			this.pinPropertyButton.Text = "ピン設定";
			this.pinPropertyButton.Click += new System.EventHandler(this.pinPropertyButton_Click);
			// 
			// devicePropertyButton
			// 
			this.devicePropertyButton.Location = new System.Drawing.Point(360, 420);
			this.devicePropertyButton.Name = "devicePropertyButton";
			this.devicePropertyButton.Size = new System.Drawing.Size(132, 30);
			this.devicePropertyButton.Text = "デバイスのプロパティ";
			this.devicePropertyButton.Click += new System.EventHandler(this.devicePropertyButton_Click);
			// 
			// recordButton
			// 
			this.recordButton.Location = new System.Drawing.Point(12, 456);
			this.recordButton.Name = "recordButton";
			this.recordButton.Size = new System.Drawing.Size(110, 30);
			this.recordButton.Text = "録画";
			this.recordButton.Click += new System.EventHandler(this.recordButton_Click);
			// 
			// playButton
			// 
			this.playButton.Location = new System.Drawing.Point(128, 456);
			this.playButton.Name = "playButton";
			this.playButton.Size = new System.Drawing.Size(110, 30);
			this.playButton.Text = "再生";
			this.playButton.Click += new System.EventHandler(this.playButton_Click);
			// 
			// stopButton
			// 
			this.stopButton.Location = new System.Drawing.Point(244, 456);
			this.stopButton.Name = "stopButton";
			this.stopButton.Size = new System.Drawing.Size(110, 30);
			this.stopButton.Text = "停止";
			this.stopButton.Click += new System.EventHandler(this.stopButton_Click);
			// 
			// timer
			// 
			this.timer.Enabled = true;
			this.timer.Interval = 100;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// CaptureForm
			// 
			this.ClientSize = new System.Drawing.Size(836, 498);
			this.Controls.Add(this.videoPanel);
			this.Controls.Add(this.pictureBox);
			this.Controls.Add(this.deviceLabel);
			this.Controls.Add(this.deviceComboBox);
			this.Controls.Add(this.previewButton);
			this.Controls.Add(this.grabButton);
			this.Controls.Add(this.pinPropertyButton);
			this.Controls.Add(this.devicePropertyButton);
			this.Controls.Add(this.recordButton);
			this.Controls.Add(this.playButton);
			this.Controls.Add(this.stopButton);
			this.Name = "CaptureForm";
			this.Text = "DirectShow キャプチャテスト";
			this.Closed += new System.EventHandler(this.CaptureForm_Closed);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです．
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new CaptureForm());
		}

		/// <summary>
		/// 静止画表示用ピクチャボックスのイメージ
		/// </summary>
		public Image PictureBoxImage { get { return this.pictureBox.Image; } set { this.pictureBox.Image = value; } }

		/// <summary>
		/// 動作中のグラフを終了する
		/// </summary>
		private void CloseGraph()
		{
			if(this.capture != null){ this.capture.CloseInterfaces(); this.capture = null; }
			if(this.movie != null){ this.movie.CloseInterfaces(); this.movie = null; }
			if(this.play != null){ this.play.CloseInterfaces(); this.play = null; }
		}

		private void previewButton_Click(object sender, System.EventArgs e)
		{
			CloseGraph();
			DSCapture c = new DSCapture(this, this.videoPanel, this.deviceComboBox.SelectedIndex);
			if(c.isActive){
				this.capture = c;
				// The index is recorded only when the preview starts, so the timer checks the
				// device that is actually previewing, not whatever the combo box shows later.
				this.captureNum = this.deviceComboBox.SelectedIndex;
			}
			else c.CloseInterfaces();
		}

		private void grabButton_Click(object sender, System.EventArgs e)
		{
			// Does nothing unless a preview is running; during recording or playback capture is
			// null.
			if(this.capture != null) this.capture.StartGrabber();
		}

		private void pinPropertyButton_Click(object sender, System.EventArgs e)
		{
			if(this.capture != null) this.capture.ShowPropertyPages();
		}

		private void devicePropertyButton_Click(object sender, System.EventArgs e)
		{
			if(this.capture != null) this.capture.ShowDetailPropertyPages();
		}

		private void recordButton_Click(object sender, System.EventArgs e)
		{
			CloseGraph();
			DSCaptureMovie m = new DSCaptureMovie(this, this.videoPanel, this.deviceComboBox.SelectedIndex);
			if(m.isActive) this.movie = m;
			else m.CloseInterfaces();
		}

		private void playButton_Click(object sender, System.EventArgs e)
		{
			CloseGraph();
			DSPlay p = new DSPlay(this, this.videoPanel);
			if(p.isActive) this.play = p;
			else p.CloseInterfaces();
		}

		private void stopButton_Click(object sender, System.EventArgs e)
		{
			// 再生は止めるだけ（最後のフレームを残す）
			if(this.play != null) this.play.Stop();
			else CloseGraph();
		}

		/// <summary>
		/// デバイス0以外の静止画はここで表示する
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e)
		{
			if(this.capture == null || !this.capture.isUpdated) return;
			// The flag is cleared before the bitmap is read, so each new still is shown once. At
			// the 100 ms interval, at most ten stills a second reach pictureBox.
			this.capture.isUpdated = false;
			if(this.captureNum != 0) this.PictureBoxImage = this.capture.CapturedBitmap;
		}

		private void CaptureForm_Closed(object sender, System.EventArgs e)
		{
			CloseGraph();
		}
	}
}
