using System;
using System.IO;
using BelroNex.Forms;
using BelroNex.Helpers;

namespace BelroNex.Context
{
	public partial class DocumentContext
	{
		/// <summary>
		/// Create the context of a document opened in a document window
		/// </summary>
		/// <param name="formDocument">Document window of the application</param>
		/// <param name="document">Opened document, its kernel holds the page</param>
		/// <param name="project">Project of the page</param>
		/// <param name="showError">Handler used to show an error</param>
		public DocumentContext(IFormDocument formDocument, LMHypAppWRP11.CLMDocument document, LMHypAppWRP11.CLMProject project, Action<Exception> showError)
		{
			_formDocument = formDocument;
			_showError = showError;
			Document = document;
			Project = project;

			document.GetKernel(out object obj);
			var kernel = (LMHypKernelWrp11.CLMKernel)obj;
			Kernel = new KernelContext(ref kernel);
			Text = new TextContext(this);
			UpdateToolbar = new ProcessingHelper();
			ScnPath = kernel.ScnPath;
			WebPath = kernel.WebPath;
			Version = CoreCtx.AssemblyVersion;
			AppFolder = new DirectoryInfo(CoreCtx.AppFolder);
			License = CoreCtx.License;

			kernel.EventTextToolBarMustRefresh += OnMustRefreshToolBar;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposedValue)
			{
				if (disposing)
				{
					Kernel.Inner.EventTextToolBarMustRefresh -= OnMustRefreshToolBar;
					Kernel.Dispose();
				}

				_disposedValue = true;
			}
		}
	}
}
