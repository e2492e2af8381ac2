using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BelroNex
{
	/// <summary>
	/// Object containing all usefull shared references for DalsaTix WebCreator 8
	/// </summary>
	public static class CoreCtx
	{
		//Private members

		private static readonly string _executablePath = Application.ExecutablePath;

		private static readonly string _appFolder = new FileInfo(_executablePath).DirectoryName;

		private static bool _isMobile = false;

		private static string _productVersion;
		private static string _productName;
		private static string _betaSuffix;
		private static string _versionTag;

		private static LMHypAppWRP11.CLMLicence _license;

		private static Action<Exception> _onException;

		//Public members

		/// <summary>
		/// Flag indicating the application must run in headless mode (no user interaction)
		/// </summary>
		public static bool IsHeadLess { get; set; } = false;

		/// <summary>
		/// Flag indicating the application is a mobile application
		/// </summary>
		public static bool IsMobile => _isMobile;
		/// <summary>
		/// Flag indicate if license is valid
		/// </summary>
		public static bool LicenseIsValid => _license?.IsValid(0).Equals(1) ?? false;
		/// <summary>
		/// Serial number
		/// </summary>
		public static string SerialNumber => _license?.GetSerialNumber();
		/// <summary>
		/// Activation key
		/// </summary>
		public static string ActivationKey => _license?.GetActivationKey();
		/// <summary>
		/// Batch number
		/// </summary>
		public static int? BatchNumber => _license?.GetBatchNumber();
		/// <summary>
		/// Version of the loaded product without suffix
		/// </summary>
		public static string ProductVersion => _productVersion;
		/// <summary>
		/// Product name
		/// </summary>
		public static string ProductName => _productName;
		/// <summary>
		/// Suffix for a beta version
		/// </summary>
		public static string BetaSuffix => _betaSuffix;
		/// <summary>
		/// Version for numeric comparaison
		/// </summary>
		public static string VersionTag => _versionTag;


		/// <summary>
		/// Version of the main assembly without BetaSuffix
		/// </summary>
		public static Version AssemblyVersion => _assemblyVersion;
		private static Version _assemblyVersion;

		/// <summary>
		/// Ressource Manager for application strings
		/// </summary>
		public static System.Resources.ResourceManager ResManString => _resManString;
		private static System.Resources.ResourceManager _resManString;

		/// <summary>
		/// Ressource Manager for the app
		/// </summary>
		public static System.Resources.ResourceManager ResManApp => _resManApp;
		private static System.Resources.ResourceManager _resManApp;

		/// <summary>
		/// Application folder path
		/// </summary>
		public static string AppFolder => _appFolder;

		/// <summary>
		/// Application executable path
		/// </summary>
		public static string ExecutablePath => _executablePath;


		/// <summary>
		/// Core uses only one licence 
		/// </summary>
		public static LMHypAppWRP11.CLMLicence License => _license;

		//Public methods
		/// <summary>
		/// Initialize CoreCtx with assembly, app name and license
		/// it's mandatory
		/// </summary>
		/// <param name="isMobile">Flag indicate app is WC or MC if false WC if true MC</param>
		/// <param name="mainAssembly">Reference to the main assembly</param>
		public static void Initialize(bool isMobile, System.Reflection.Assembly mainAssembly)
		{
			//init from params
			_isMobile = isMobile;

			_assemblyVersion = mainAssembly.GetName().Version;
			_productVersion = isMobile ? "3.x" : "8.x";
			_productName = isMobile ? "DALSATIX MobileCreator 3" : "DALSATIX WebCreator 8";
			_betaSuffix = ""; //don't change this value in code, it's used in build to create final name
			_versionTag = _assemblyVersion.ToString().Replace(".", "");

			//Read version from file
			string versionString = System.Diagnostics.FileVersionInfo.GetVersionInfo(_executablePath).ProductVersion;
			var betaAt = versionString.IndexOf("BETA #", StringComparison.OrdinalIgnoreCase);
			if (betaAt >= 0)
			{
				//get beta number and create versions to have 8.x BETA [10]
				var betaNumber = int.Parse(versionString.Substring(betaAt + "BETA #".Length));
				_betaSuffix = $" BETA [{betaNumber}]";
				_versionTag = "BETA" + betaNumber;
			}
			_productVersion += _betaSuffix;

			//Initialize ressource locator
			_resManString = new System.Resources.ResourceManager("LorroRixProAppRes11.strings", mainAssembly);

			if (isMobile)
				_resManApp = new System.Resources.ResourceManager("LorroRixProAppRes11.mobilecreator", mainAssembly);
			else
				_resManApp = new System.Resources.ResourceManager("LorroRixProAppRes11.webcreator", mainAssembly);
		}

		public static void SetLicense(LMHypAppWRP11.CLMLicence license)
		{
			_license = license;
		}


		public static void ForceVersionTag(string versionTag)
		{
			_versionTag = versionTag;
		}

		/// <summary>
		/// /Need initialisation before use
		/// Raise the onException handler that was set with CoreCtx.SetOnException
		/// </summary>
		/// <param name="ex">The exception to show</param>
		public static void ShowException(Exception ex)
		{
			try
			{
				_onException.Invoke(ex);
			}
			catch (Exception)
			{
				//no handler use messageBow
				MessageBox.Show("ERROR: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Define handler in application to catch ShowException() call
		/// </summary>
		/// <param name="handler"></param>
		public static void SetOnException(Action<Exception> handler)
		{
			_onException = handler;
		}

		/// <summary>
		/// Show a message to logging output if debuger is attached
		/// </summary>
		/// <param name="format"></param>
		/// <param name="args"></param>
		public static void DebugLog(string format, params object[] args)
		{
#if DEBUG
			Debug.WriteLine(string.Format(format, args));
#endif
		}
		/// <summary>
		/// Write a log for package root initialization only
		/// </summary>
		/// <param name="msg">Message to write in file</param>
		/// <param name="reset">Clear file before write</param>		
		public static void WriteInitLogMessage(string msg, bool reset = false)
		{
			// Write the application string
			WriteLogMessage("WC8INIT.LOG", msg, reset);
		}
		/// <summary>
		/// Write a log message with file name
		/// </summary>
		/// <param name="logFileName">Name of the file in the AppData folder</param>
		/// <param name="msg">Message to write in file</param>
		/// <param name="reset">Clear file before write</param>
		public static void WriteLogMessage(string logFileName, string msg, bool reset = false)
		{
			try
			{
				//Build log file path
				var fi = new FileInfo(ExecutablePath);
				var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSATIX", fi.Name);

				//Force create directory if not exists
				if (!Directory.Exists(logFolder))
				{
					Directory.CreateDirectory(logFolder);
				}

				var logPath = Path.Combine(logFolder, logFileName);

				//create log message with date
				var logMessage = String.Format("{0:yyyy-MM-dd HH:mm:ss} --- {1}{2}", DateTime.Now, msg, Environment.NewLine);

				//write log file
				FileMode fmode = reset ? FileMode.Create : FileMode.Append;

				using (var fs = new FileStream(logPath, fmode, FileAccess.Write, FileShare.Read))
				{
					using (var sw = new StreamWriter(fs))
					{
						sw.Write(logMessage);
					}
				}
			}
			catch
			{
				//ignore error if log don't write it's silous to risk showing an exception box
			}

		}
	}

}
