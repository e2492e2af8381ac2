using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using BelroNex.Context;
using LMHypAppWRP11;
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
			Assert.Equal(FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion, CoreCtx.ProductVersion);
			Assert.Equal(typeof(CoreCtx).Assembly.GetName().Version.ToString().Replace(".", ""), CoreCtx.VersionTag);
			Assert.Equal("", CoreCtx.BetaSuffix);
			Assert.Equal("WebCreator", CoreCtx.ResManApp.GetString("RES_APPNAME"));
			Assert.Equal("Production", CoreCtx.ResManString.GetString("RES_ENVIRONMENT"));
		}

		[Fact]
		public void SettingsFileGivesLanguageAndFeatures()
		{
			Site.StartApp();
			var defaults = ConfigFile.Read();
			Assert.Equal("en-US", defaults.Lang);
			Assert.False(defaults.Features.UseWc6Layout);
			Assert.True(defaults.Features.OpenRecentProjectOnStartup);

			using var site = new Site();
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
			AppCtx.ShutDown();
			AppCtx.Initialize("fr-FR", ConfigFile.Read());
			var preference = AppCtx.Preference;

			Assert.Equal("fr-FR", AppCtx.Lang);
			Assert.Equal(@"Software\DALSATIX\WebCreator8", preference.Key);
			Assert.Equal(CoreCtx.VersionTag, AppCtx.BidonKernel.versionTag);

			AppCtx.ShutDown();
			Assert.Null(AppCtx.TaskManager);
			Assert.Null(AppCtx.BidonKernel);
			Assert.Null(preference.Key);
		}
	}
}
