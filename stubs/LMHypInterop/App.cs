// Stand-in for the product's native application library (COM type library LMHypAppWRP11), which is not to be had here:
// the document that holds a page kernel, the preferences, the project file and the licence server.
using System;
using System.IO;
using LMHypKernelWrp11;

namespace LMHypAppWRP11
{
	public class CLMDocument : IDisposable
	{
		private CLMKernel _kernel;

		public object[] Arguments { get; private set; }
		/// <summary>Display mode, 2 = publication</summary>
		public int Mode { get; private set; }

		public void Initialise(ref object parentDocument, string appRegBaseKey, string environment, string executablePath,
			string appName, string comName, string wrpName, int option, int webCreator, string versionTag, int flags)
		{
			Arguments = new object[] { parentDocument, appRegBaseKey, environment, executablePath, appName, comName, wrpName, option, webCreator, versionTag, flags };
			_kernel = new CLMKernel { versionTag = versionTag };
		}

		public void GetKernel(out object kernel) => kernel = _kernel;
		public void SetMode(int mode) => Mode = mode;
		public void Dispose() => _kernel = null;
	}

	public class CLMPreference : IDisposable
	{
		/// <summary>Registry key the preferences were loaded from</summary>
		public string Key { get; private set; }

		public void Load(string key) => Key = key;
		public void Dispose() => Key = null;
	}

	/// <summary>A project file, kept as name=value lines</summary>
	public class CLMProject
	{
		private readonly string _path;

		public CLMProject(string path)
		{
			_path = path;
			if (!File.Exists(path))
				return;
			foreach (var line in File.ReadAllLines(path))
			{
				var i = line.IndexOf('=');
				if (i <= 0)
					continue;
				var value = line.Substring(i + 1);
				switch (line.Substring(0, i))
				{
					case nameof(startPage): startPage = value; break;
					case nameof(CookieBannerPage): CookieBannerPage = value; break;
					case nameof(CookieIconPosition): CookieIconPosition = value; break;
					case nameof(CookieIconTooltip): CookieIconTooltip = value; break;
					case nameof(ShowCookieBannerOnEveryPage): ShowCookieBannerOnEveryPage = int.Parse(value); break;
				}
			}
		}

		public string startPage { get; set; }
		public string CookieBannerPage { get; set; }
		public string CookieIconPosition { get; set; }
		public string CookieIconTooltip { get; set; }
		public int ShowCookieBannerOnEveryPage { get; set; }

		public void Save()
		{
			File.WriteAllLines(_path, new[]
			{
				nameof(startPage) + "=" + startPage,
				nameof(CookieBannerPage) + "=" + CookieBannerPage,
				nameof(CookieIconPosition) + "=" + CookieIconPosition,
				nameof(CookieIconTooltip) + "=" + CookieIconTooltip,
				nameof(ShowCookieBannerOnEveryPage) + "=" + ShowCookieBannerOnEveryPage,
			});
		}
	}

	/// <summary>Stands for the licence server: it always refuses</summary>
	public class CLMLicence
	{
		public int IsValid(int option) => 0;
		public string GetSerialNumber() => "";
		public string GetActivationKey() => "";
		public int GetBatchNumber() => 0;
	}
}
