using System;
using System.IO;
using System.Linq;
using BelroNex.Context;
using LMHypKernelWrp11;
using Xunit;

namespace BelroNex.Tests
{
	public class DocumentTests
	{
		[Fact]
		public void TextToolbarBoldTogglesSelectedObjectAndRefreshesToolbar()
		{
			using var site = new Site();
			using var doc = site.Open();
			var refreshed = 0;
			doc.MustRefreshTextToolBar += (s, e) => refreshed++;
			doc.Kernel.Inner.Select("Text1");
			doc.OnSelectionChanged(doc.GetListNameSelect());

			doc.Text.TextBold_PressedChanged(null, EventArgs.Empty);

			doc.FirstSelectedObject.GetTextToolbarState(1, out var bold);
			Assert.Equal("1", bold);
			Assert.Equal(1, refreshed);
			Assert.Empty(site.Errors);
		}
	}
}
