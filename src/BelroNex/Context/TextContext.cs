/*
 * Toolbar handlers that apply text formatting to the first selected object in the document
 * context. Toggle buttons read the object's current state for a format code, flip it, and raise a
 * text toolbar event with the new value. Alignment and indent buttons send a fixed value instead.
 * Most handlers open a scope on the shared static EventTextToolbar around raising the event, and
 * the pressed-state handlers first return early while ctx.UpdateToolbar is processing.
 */
using System;
using BelroNex.Helpers;

namespace BelroNex.Context
{
	public class TextContext
	{
		/// <summary>
		/// Codes naming which text attribute a call reads or sets; the same code is passed to both
		/// GetTextToolbarState and RaiseTextToolbarEvent.
		/// </summary>
		private const int FORMAT_BOLD = 1;
		private const int FORMAT_ITALIC = 2;
		private const int FORMAT_UNDERLINE = 3;
		private const int FORMAT_LIST_BULLET = 7;
		private const int FORMAT_LIST_NUMBER = 8;
		/// <summary>
		/// These take a value chosen by the button: alignment "0" to "3" for left, center, right
		/// and justify, indent "0" for left and "1" for right.
		/// </summary>
		private const int PARAM_ALIGN = 9;
		private const int PARAM_INDENT = 10;
		private const int FORMAT_STRIP_ENCODING = 19;

		private readonly DocumentContext ctx;

		internal TextContext(DocumentContext ctx)
		{
			this.ctx = ctx;
		}

		/// <summary>
		/// Static, so every TextContext shares one instance; the using blocks dispose each Start()
		/// scope when raising finishes or throws.
		/// </summary>
		public static ProcessingHelper EventTextToolbar { get; } = new ProcessingHelper();

		#region Buttons event

		public void TextUnderline_PressedChanged(object sender, EventArgs e)
		{
			// While ctx.UpdateToolbar reports processing, pressed-state changes raise no text
			// event.
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			var toolbarObj = ctx.FirstSelectedObject;
			toolbarObj.GetTextToolbarState(FORMAT_UNDERLINE, out string val);
			// Toggle rule: "1" becomes "0" and any other state becomes "1".
			val = val == "1" ? "0" : "1";
			using (EventTextToolbar.Start())
			{
				toolbarObj.RaiseTextToolbarEvent(FORMAT_UNDERLINE, val);
			}
		}

		public void TextItalic_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			var toolbarObj = ctx.FirstSelectedObject;

			toolbarObj.GetTextToolbarState(FORMAT_ITALIC, out string val);
			val = val == "1" ? "0" : "1";
			using (EventTextToolbar.Start())
			{
				toolbarObj.RaiseTextToolbarEvent(FORMAT_ITALIC, val);
			}
		}

		public void TextBold_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			var toolbarObj = ctx.FirstSelectedObject;

			toolbarObj.GetTextToolbarState(FORMAT_BOLD, out string val);
			val = val == "1" ? "0" : "1";
			using (EventTextToolbar.Start())
			{
				toolbarObj.RaiseTextToolbarEvent(FORMAT_BOLD, val);
			}
		}

		/// <summary>
		/// The list handlers have no IsProcessing check and open no EventTextToolbar scope.
		/// </summary>
		public void TextBullet_Click(object sender, EventArgs e)
		{
			var toolbarObj = ctx.FirstSelectedObject;

			toolbarObj.GetTextToolbarState(FORMAT_LIST_BULLET, out string val);
			val = val == "1" ? "0" : "1";
			toolbarObj.RaiseTextToolbarEvent(FORMAT_LIST_BULLET, val);
		}

		public void TextNumbered_Click(object sender, EventArgs e)
		{
			var toolbarObj = ctx.FirstSelectedObject;

			toolbarObj.GetTextToolbarState(FORMAT_LIST_NUMBER, out string val);
			val = val == "1" ? "0" : "1";
			toolbarObj.RaiseTextToolbarEvent(FORMAT_LIST_NUMBER, val);
		}

		public void TextStripEncoding_Click(object sender, EventArgs e)
		{
			var toolbarObj = ctx.FirstSelectedObject;
			// Sends a fixed "0" rather than a toggled value, and does nothing when no object is
			// selected.
			toolbarObj?.RaiseTextToolbarEvent(FORMAT_STRIP_ENCODING, "0");
		}

		public void TextAlignLeft_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			using (EventTextToolbar.Start())
			{
				// Returning here still disposes the Start() scope, because the return is inside
				// the using block.
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_ALIGN, "0");
			}
		}

		public void TextAlignCenter_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			using (EventTextToolbar.Start())
			{
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_ALIGN, "1");
			}
		}

		public void TextAlignRight_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			using (EventTextToolbar.Start())
			{
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_ALIGN, "2");
			}
		}

		public void TextAlignJustify_PressedChanged(object sender, EventArgs e)
		{
			if (ctx.UpdateToolbar.IsProcessing) { return; }
			using (EventTextToolbar.Start())
			{
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_ALIGN, "3");
			}
		}

		/// <summary>
		/// Unlike the alignment handlers, the indent handlers have no IsProcessing check, so they
		/// open the scope on every click.
		/// </summary>
		public void TextIndentLeft_Click(object sender, EventArgs e)
		{
			using (EventTextToolbar.Start())
			{
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_INDENT, "0");
			}
		}

		public void TextIndentRight_Click(object sender, EventArgs e)
		{
			using (EventTextToolbar.Start())
			{
				var toolbarObj = ctx.FirstSelectedObject; if (toolbarObj == null) return;
				toolbarObj.RaiseTextToolbarEvent(PARAM_INDENT, "1");
			}
		}

		#endregion
	}
}
