/*
 * Checks the application-wide static state in CoreCtx, ErrorManager, ConfigFile and AppCtx:
 * product identity and version tags, licence values, error routing, log files, settings parsing,
 * and starting and shutting down the app context. These are shared statics, so the assembly turns
 * off parallel test runs. Tests that need a given product call Site.StartApp first, with mobile:
 * true for MobileCreator. BetaBuildGetsSuffixAndTag compiles and runs a separate program so that
 * the informational version can differ from the one in the test assembly.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelroNex.Context;
using LMHypAppWRP11;
using Microsoft.CSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelroNex.Tests
{
	public class AppTests
	{
		[Fact]
		public void ProductIdentityComesFromTheExecutableAndApp()
		{
			Site.StartApp(mobile: true);
			Assert.Equal("DALSATIX MobileCreator 3", CoreCtx.ProductName);
			Assert.Equal("MobileCreator", CoreCtx.ResManApp.GetString("RES_APPNAME"));

			Site.StartApp();
			Assert.Equal("DALSATIX WebCreator 8", CoreCtx.ProductName);
			Assert.Equal("8.x", CoreCtx.ProductVersion);
			Assert.Equal(typeof(CoreCtx).Assembly.GetName().Version.ToString().Replace(".", ""), CoreCtx.VersionTag);
			Assert.Equal("", CoreCtx.BetaSuffix);
			Assert.Equal("WebCreator", CoreCtx.ResManApp.GetString("RES_APPNAME"));
			Assert.Equal("Production", CoreCtx.ResManString.GetString("RES_ENVIRONMENT"));

			// ForceVersionTag replaces the tag outright, and the test expects it to read back
			// unchanged.
			CoreCtx.ForceVersionTag("BETA3");
			Assert.Equal("BETA3", CoreCtx.VersionTag);
		}

		[Fact]
		public void BetaBuildGetsSuffixAndTag()
		{
			// The executable is written next to the test assembly so the compiled program finds
			// the referenced CoreCtx assembly in its own folder when it runs.
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "beta-app.exe");
			// The program carries the informational version 8.0.1 BETA #12. After
			// CoreCtx.Initialize it prints ProductVersion, BetaSuffix and VersionTag joined by |.
			var source = "[assembly: System.Reflection.AssemblyInformationalVersion(\"8.0.1 BETA #12\")]\n" +
				"class App { static void Main() { BelroNex.CoreCtx.Initialize(false, typeof(BelroNex.CoreCtx).Assembly); " +
				"System.Console.Write(BelroNex.CoreCtx.ProductVersion + \"|\" + BelroNex.CoreCtx.BetaSuffix + \"|\" + BelroNex.CoreCtx.VersionTag); } }";
			var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(
				new CompilerParameters(new[] { typeof(CoreCtx).Assembly.Location }, exe) { GenerateExecutable = true }, source);
			Assert.Empty(compiled.Errors);
			try
			{
				// Output is redirected and read to the end before WaitForExit, so the whole
				// printed line is captured.
				var app = Process.Start(new ProcessStartInfo("mono", exe) { RedirectStandardOutput = true, UseShellExecute = false });
				var output = app.StandardOutput.ReadToEnd();
				app.WaitForExit();

				// Trace: the build number #12 becomes the suffix " BETA [12]" appended to 8.x, and
				// the tag is BETA12.
				Assert.Equal("8.x BETA [12]| BETA [12]|BETA12", output);
			}
			finally
			{
				// The executable is deleted even when an assertion fails.
				File.Delete(exe);
			}
		}

		[Fact]
		public void LicenceServerStandInRefuses()
		{
			// With no licence object, LicenseIsValid is false and BatchNumber is null. With a
			// CLMLicence, whose IsValid gives 0 and whose getters give "" and 0, those values pass
			// straight through.
			CoreCtx.SetLicense(null);
			Assert.False(CoreCtx.LicenseIsValid);
			Assert.Null(CoreCtx.BatchNumber);

			CoreCtx.SetLicense(new CLMLicence());
			Assert.False(CoreCtx.LicenseIsValid);
			Assert.Equal("", CoreCtx.SerialNumber);
			Assert.Equal("", CoreCtx.ActivationKey);
			Assert.Equal(0, CoreCtx.BatchNumber);
		}

		[Fact]
		public void ErrorsReachTheAppHandlers()
		{
			var shown = new List<Exception>();
			var error = new InvalidOperationException("lost");
			// The same exception goes through both routes, CoreCtx's handler set by SetOnException
			// and ErrorManager.ErrorAction, so shown ends up holding it twice.
			CoreCtx.SetOnException(shown.Add);
			CoreCtx.ShowException(error);

			// The previous ErrorAction is put back in finally, so later tests keep whatever
			// handler was set before.
			var previous = ErrorManager.ErrorAction;
			ErrorManager.ErrorAction = shown.Add;
			try
			{
				ErrorManager.ShowError(error);
			}
			finally
			{
				ErrorManager.ErrorAction = previous;
			}

			Assert.Equal(new[] { error, error }, shown);
		}

		[Fact]
		public void LogLinesAreDatedAndAppendedOrReset()
		{
			// Log files are expected under application data, in DALSATIX and then the executable's
			// file name.
			var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DALSATIX", Path.GetFileName(Application.ExecutablePath));
			// A third argument of true resets the file, so "old" is dropped by the next reset
			// write; without it a line is appended, leaving exactly "first" then "second".
			CoreCtx.WriteLogMessage("TEST.LOG", "old", true);
			CoreCtx.WriteLogMessage("TEST.LOG", "first", true);
			CoreCtx.WriteLogMessage("TEST.LOG", "second");
			CoreCtx.WriteInitLogMessage("init", true);

			var lines = File.ReadAllLines(Path.Combine(folder, "TEST.LOG"));
			Assert.Equal(2, lines.Length);
			// Each line is a yyyy-MM-dd HH:mm:ss timestamp, then " --- ", then the message.
			Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d --- first$", lines[0]);
			Assert.EndsWith(" --- second", lines[1]);
			// WriteInitLogMessage writes to WC8INIT.LOG in the same folder, and the reset leaves
			// it with one line.
			Assert.EndsWith(" --- init", File.ReadAllLines(Path.Combine(folder, "WC8INIT.LOG")).Single());
			File.Delete(Path.Combine(folder, "TEST.LOG"));
		}

		[Fact]
		public void SettingsFileGivesLanguageAndFeatures()
		{
			Site.StartApp();
			// Read right after StartApp is expected to give en-US, with the old layout off and
			// opening of the recent project on.
			var defaults = ConfigFile.Read();
			Assert.Equal("en-US", defaults.Lang);
			Assert.False(defaults.Features.UseWc6Layout);
			Assert.True(defaults.Features.OpenRecentProjectOnStartup);

			using var site = new Site();
			// The test expects these parsing rules: keys match regardless of case (useWC6Layout
			// sets UseWc6Layout), spaces around = are allowed, and Lang and SLang join as fr-BE.
			// Flags from both [FEATURES] and [DEV] land in Features, and flags not given stay
			// false.
			site.Install("LMKernel.ini", "[Language]\nLang = fr\nSLang=BE\n\n[FEATURES]\nuseWC6Layout=1\nopenRecentProjectOnStartup=0\n[DEV]\nCaptchaEnabled=1\n");
			var config = ConfigFile.Read();

			Assert.Equal("fr-BE", config.Lang);
			Assert.True(config.Features.UseWc6Layout);
			Assert.False(config.Features.OpenRecentProjectOnStartup);
			Assert.False(config.Features.MaximizeIeInPreviewMode);
			Assert.True(config.Features.CaptchaEnabled);
			Assert.False(config.Features.RemoveGras);
		}

		[Fact]
		public void AppContextStartsAndShutsDown()
		{
			Site.StartApp();
			// ShutDown comes first so Initialize starts from no app context.
			AppCtx.ShutDown();
			AppCtx.Initialize("fr-FR", ConfigFile.Read());
			var preference = AppCtx.Preference;

			Assert.Equal("fr-FR", AppCtx.Lang);
			// The preferences are loaded from the WebCreator 8 registry key, which CLMPreference
			// records in Key.
			Assert.Equal(@"Software\DALSATIX\WebCreator8", preference.Key);
			Assert.Equal(CoreCtx.VersionTag, AppCtx.BidonKernel.versionTag);

			// After ShutDown the task manager and kernel are cleared. The preference object is
			// disposed, which empties its Key.
			AppCtx.ShutDown();
			Assert.Null(AppCtx.TaskManager);
			Assert.Null(AppCtx.BidonKernel);
			Assert.Null(preference.Key);
		}
	}
}
