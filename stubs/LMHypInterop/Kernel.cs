// Stand-in for the product's native page kernel (COM type libraries LMHypKernelWrp11 and LMHypPageWRP11),
// which is not to be had here. It keeps the open page, its objects, their states and the selection in memory,
// with only the members that the library calls, plus Select for a caller that plays the user.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

[assembly: ImportedFromTypeLib("LMHypKernelWrp11")]
[assembly: Guid("d107f5ea-3e89-480d-ab7d-7dc573f86c6c")]

namespace LMHypKernelWrp11
{
	public delegate void _ILMKernelEvents_EventTextToolBarMustRefreshEventHandler(string id);

	public class CLMKernel : IDisposable
	{
		private const string PageObjectName = "PAGE";

		private readonly Dictionary<string, CLMObject> _objects = new Dictionary<string, CLMObject>();
		private string[] _selection;
		private bool _eventsActive = true;

		public CLMKernel()
		{
			_objects[PageObjectName] = new LMHypPageWRP11.CLMPage(this, PageObjectName);
		}

		/// <summary>Open page file</summary>
		public string ScnPath { get; set; }
		/// <summary>Publish folder, ends with a separator</summary>
		public string WebPath { get; set; }
		public string versionTag { get; set; }
		public bool Initialized { get; private set; }
		/// <summary>Undo steps recorded, in order</summary>
		public List<string> UndoSteps { get; } = new List<string>();

		public event _ILMKernelEvents_EventTextToolBarMustRefreshEventHandler EventTextToolBarMustRefresh;

		public void DllInit() => Initialized = true;
		public void DllExit() => Initialized = false;
		public void DeactivateEvent() => _eventsActive = false;

		/// <summary>Selects these objects, which exist from then on</summary>
		public void Select(params string[] names)
		{
			foreach (var name in names)
				if (!_objects.ContainsKey(name))
					_objects[name] = new CLMObject(this, name);
			_selection = names.Length == 0 ? null : names;
		}

		public void UnSelectAll() => _selection = null;
		public void GetListNameSelect(out object names) => names = _selection;

		public void GetObjectFromName(string name, out object obj)
		{
			_objects.TryGetValue(name, out var found);
			obj = found;
		}

		public string GetPageObjectName() => PageObjectName;
		public void GetObjectWrapped(out int count) => count = _objects.Count;

		public void SetEditVisibleStateToObject(string name, int state) => _objects[name].EditVisibleState = state;
		public void SetLockStateToObject(string name, int state) => _objects[name].LockState = state;

		public void UndoPropertyMarkBegin(bool value) => UndoSteps.Add("begin");
		public void UndoPropertyMarkEnd(bool value) => UndoSteps.Add("end");
		public void PushUndoModifyObject(ref object obj, bool value) => UndoSteps.Add("modify " + ((CLMObject)obj).Name);

		public string GetEditFont() => "Verdana";
		public string GetEditFontRef() => "Microsoft Sans Serif";
		public float GetEditFontSizeRef() => 8.25f;

		/// <summary>A .\ path is resolved against the folder of the open page</summary>
		public string FileToAbsolutePath(string path)
		{
			if (path == null || !path.StartsWith(@".\"))
				return path;
			return Path.Combine(Path.GetDirectoryName(ScnPath), path.Substring(2).Replace('\\', Path.DirectorySeparatorChar));
		}

		public void GetExportName(string page, out string name) => name = Path.GetFileNameWithoutExtension(page) + ".html";

		public void GetCurrentHTMLName(out string path)
		{
			path = null;
			if (!string.IsNullOrEmpty(ScnPath))
			{
				GetExportName(ScnPath, out var name);
				path = WebPath + name;
			}
		}

		public object GetTempKernel(string page) => new CLMKernel { ScnPath = page, WebPath = WebPath, versionTag = versionTag };

		public void DestroyTempKernel(ref object kernel)
		{
			((CLMKernel)kernel).Dispose();
			kernel = null;
		}

		/// <summary>Publishes the open page as a plain html page</summary>
		public void SaveClick()
		{
			GetCurrentHTMLName(out var path);
			Directory.CreateDirectory(WebPath);
			var body = new System.Text.StringBuilder();
			foreach (var name in _objects.Keys)
				body.AppendLine($"<div id=\"{name}\"></div>");
			File.WriteAllText(path, $"<html><head><title>{Path.GetFileNameWithoutExtension(ScnPath)}</title></head><body>{Environment.NewLine}{body}</body></html>{Environment.NewLine}");
		}

		internal void RaiseTextToolBarMustRefresh(string id)
		{
			if (_eventsActive)
				EventTextToolBarMustRefresh?.Invoke(id);
		}

		public void Dispose()
		{
			_eventsActive = false;
			_selection = null;
			_objects.Clear();
		}
	}

	public class CLMObject
	{
		private readonly CLMKernel _kernel;
		private readonly Dictionary<int, string> _toolbarState = new Dictionary<int, string>();

		internal CLMObject(CLMKernel kernel, string name)
		{
			_kernel = kernel;
			Name = name;
		}

		public string Name { get; }
		public int EditVisibleState { get; internal set; }
		public int LockState { get; internal set; }

		public void GetTextToolbarState(int format, out string value)
		{
			if (!_toolbarState.TryGetValue(format, out value))
				value = "0";
		}

		public void RaiseTextToolbarEvent(int format, string value)
		{
			_toolbarState[format] = value;
			_kernel.RaiseTextToolBarMustRefresh(Name);
		}
	}
}

namespace LMHypPageWRP11
{
	public class CLMPage : LMHypKernelWrp11.CLMObject
	{
		internal CLMPage(LMHypKernelWrp11.CLMKernel kernel, string name) : base(kernel, name)
		{
		}
	}
}
