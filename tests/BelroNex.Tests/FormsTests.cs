using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BelroNex.Context;
using BelroNex.Forms;
using Xunit;
using ErrorInfo = BelroNex.Forms.FormProcessLog.ErrorInfo;

namespace BelroNex.Tests
{
	public class FormsTests
	{
		private static ConcurrentDictionary<string, ErrorInfo> Logs() => new ConcurrentDictionary<string, ErrorInfo>
		{
			["publish"] = new ErrorInfo("disk full", "err", "out"),
			["upload"] = new ErrorInfo("timeout", "", ""),
		};

		private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

		[Fact]
		public void ProcessLogSendsTheJoinedReportOnOk()
		{
			Site.StartApp();
			string report = null;
			using var form = new FormProcessLog(Logs(), r => report = r);
			form.Show();

			Assert.Equal(new[] { "disk full", "timeout" }, Find<ListView>(form, "ListView1").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text).OrderBy(t => t));
			Find<Button>(form, "ButOK").PerformClick();

			Assert.Equal(new[] { "publish => disk full", "upload => timeout" }, report.Split(new[] { Environment.NewLine }, StringSplitOptions.None).OrderBy(l => l));
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void ProcessLogOfMobileCreatorWithoutReportOnlyCloses()
		{
			Site.StartApp(mobile: true);
			using var site = new Site();
			site.Install("mobile.ico");
			var sent = false;
			using var form = new FormProcessLog(Logs(), r => sent = true);
			form.Show();
			Find<CheckBox>(form, "cboxReportBug").Checked = false;

			Find<Button>(form, "ButOK").PerformClick();

			Assert.False(sent);
			Assert.True(form.IsDisposed);
			Assert.Equal(16, form.Icon.Width);
		}

		private sealed class ToolForm : BaseForm
		{
			public readonly TextBox Edit = new TextBox { MaxLength = 3 };
			public readonly TextBox Next = new TextBox { Text = "next" };
			public readonly PropertyGrid Grid = new PropertyGrid();
			public readonly Button Button = new Button { Size = new Size(22, 22), ImageList = new ImageList(), ImageIndex = 0 };

			public ToolForm()
			{
				var image = new Bitmap(16, 16);
				using (var g = Graphics.FromImage(image))
					g.Clear(Color.Red);
				Button.ImageList.Images.Add(image);
				Controls.Add(new Panel { Controls = { Edit, Button, Grid } });
				Initalize();
			}

			public Color PaintedAt(int x, int y)
			{
				using var bmp = new Bitmap(22, 22);
				Button.DrawToBitmap(bmp, new Rectangle(0, 0, 22, 22));
				return bmp.GetPixel(x, y);
			}
		}

		[Fact]
		public void FlatButtonPaintsImageHoverDisabledAndFocus()
		{
			Site.StartApp();
			using var site = new Site();
			using var doc = site.Open();
			AppCtx.SetDocCtx(doc);
			try
			{
				using var form = new ToolForm();
				form.Show();

				Assert.Equal(Color.Red.ToArgb(), form.PaintedAt(2, 2).ToArgb());
				Assert.Equal(SystemColors.Control.ToArgb(), form.PaintedAt(19, 19).ToArgb());
				Assert.NotEqual(SystemColors.ControlDark.ToArgb(), form.PaintedAt(1, 1).ToArgb());

				typeof(Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.Button, new object[] { EventArgs.Empty });
				var c = SystemColors.Control;
				Assert.Equal(Color.FromArgb(c.R - 15, c.G - 15, c.B - 15).ToArgb(), form.PaintedAt(19, 19).ToArgb());

				form.Button.Focus();
				Assert.True(form.Button.Focused);
				Assert.Equal(SystemColors.ControlDark.ToArgb(), form.PaintedAt(1, 1).ToArgb());

				form.Button.Enabled = false;
				Assert.Equal(Color.FromArgb(151, 151, 151).ToArgb(), form.PaintedAt(2, 2).ToArgb());
			}
			finally
			{
				AppCtx.SetDocCtx(null);
			}
		}
	}
}
