using System;
using System.IO;
using ManicTimeCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace ManicTimeCustomActions.Tests
{
	public class CustomActionsTests
	{
		static String NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		[Fact]
		public void SetPropertiesFromIniFileSetsEachSetting()
		{
			var folder = NewFolder();
			File.WriteAllLines(Path.Combine(folder, "ManicTimeSetup.ini"), new[] { "INSTALLDIR=/opt/x", "DATADIR=/tmp/d" });
			var session = new Session();
			session["OriginalDatabase"] = Path.Combine(folder, "ManicTime.msi");
			Assert.Equal(ActionResult.Success, CustomActions.SetPropertiesFromIniFile(session));
			Assert.Equal("/opt/x", session["INSTALLDIR"]);
			Assert.Equal("/tmp/d", session["DATADIR"]);
		}

		[Fact]
		public void ResolveInstallDirVariablesExpandsEachVariable()
		{
			Environment.SetEnvironmentVariable("MANICTIME_TEST_ROOT", "/srv");
			var session = new Session();
			session["INSTALLDIR"] = "%ManicTime_Test_Root%|[LocalApplicationData]|[UsernameAndDomain]";
			CustomActions.ResolveInstallDirVariables(session);
			var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			Assert.Equal("/srv|" + localApplicationData + "|" + Environment.UserName, session["INSTALLDIR"]);
		}
	}
}
