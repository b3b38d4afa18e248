// Stand-in for the OLE property frame (OleCreatePropertyFrame): a plain dialog that lists what it was
// handed (the object's lines and its property pages' ids) and is closed with OK.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DShowNET.StandIn
{
	/// <summary>
	/// 代役プロパティフレーム
	/// </summary>
	internal class PropertyFrame : Form
	{
		private PropertyFrame(string caption, string[] lines, Guid[] pages)
		{
			ListBox list = new ListBox();
			list.Dock = DockStyle.Fill;
			list.Items.AddRange(lines);
			foreach(Guid page in pages) list.Items.Add("プロパティページ " + page.ToString("B"));
			Button ok = new Button();
			ok.Text = "OK";
			ok.Dock = DockStyle.Bottom;
			ok.Click += delegate{ Close(); };
			Controls.Add(list);
			Controls.Add(ok);
			AcceptButton = ok;
			Text = caption + " のプロパティ";
			ClientSize = new Size(380, 200);
			StartPosition = FormStartPosition.CenterScreen;
		}

		/// <summary>
		/// フレームを開き，閉じられるまで待つ (オーナーのスレッドではモーダル)
		/// </summary>
		public static void Open(IntPtr owner, string caption, string[] lines, Guid[] pages)
		{
			PropertyFrame frame = new PropertyFrame(caption, lines, pages);
			Control ownerControl = Control.FromHandle(owner);
			if(ownerControl != null && !ownerControl.InvokeRequired) frame.ShowDialog(ownerControl);
			else Application.Run(frame);
			frame.Dispose();
		}
	}
}
