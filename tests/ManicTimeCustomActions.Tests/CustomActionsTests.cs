/*
 * Runs each custom action against the console Session and checks what it leaves behind: session
 * properties, files in fresh temp folders, or the DataDirectory value in the current user's
 * registry. xUnit builds a new instance per test and calls Dispose afterwards, so that registry
 * key is wiped between tests. The uninstall test answers the Message prompt through Console.SetIn,
 * which the Session reads.
 */
using System;
using System.IO;
using ManicTimeCustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

namespace ManicTimeCustomActions.Tests
{
	public class CustomActionsTests : IDisposable
	{
		/// <summary>
		/// Full path, as Registry.GetValue and SetValue need; Dispose deletes the same key through
		/// its path relative to CurrentUser.
		/// </summary>
		const String DataDirectoryKey = @"HKEY_CURRENT_USER\Software\Oblatix\ManicTime";

		public void Dispose()
		{
			// Passing false means no exception when a test never created the key.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Oblatix\ManicTime", false);
		}

		static String NewFolder()
		{
			// A GUID-named folder under the temp path gives each call a new, empty directory.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
		}

		static Session SetPropertiesFromIniFile(params String[] lines)
		{
			var folder = NewFolder();
			File.WriteAllLines(Path.Combine(folder, "ManicTimeSetup.ini"), lines);
			var session = new Session();
			// The .msi is never created; only its folder, which holds ManicTimeSetup.ini, matters
			// here.
			session["OriginalDatabase"] = Path.Combine(folder, "ManicTime.msi");
			Assert.Equal(ActionResult.Success, CustomActions.SetPropertiesFromIniFile(session));
			return session;
		}

		[Fact]
		public void SetPropertiesFromIniFileSetsEachSetting()
		{
			var session = SetPropertiesFromIniFile("INSTALLDIR=/opt/x", "DATADIR=/tmp/d");
			Assert.Equal("/opt/x", session["INSTALLDIR"]);
			Assert.Equal("/tmp/d", session["DATADIR"]);
		}

		[Fact]
		public void ResolveInstallDirVariablesExpandsEachVariable()
		{
			Environment.SetEnvironmentVariable("MANICTIME_TEST_ROOT", "/srv");
			var session = new Session();
			// The variable was set in upper case but is written in mixed case, so expansion must
			// ignore case; '|' only separates the three parts.
			session["INSTALLDIR"] = "%ManicTime_Test_Root%|[LocalApplicationData]|[UsernameAndDomain]";
			CustomActions.ResolveInstallDirVariables(session);
			var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			Assert.Equal("/srv|" + localApplicationData + "|" + Environment.UserName, session["INSTALLDIR"]);
		}

		[Fact]
		public void UpgradeCarriesTheSettingsFileIntoTheInstallFolder()
		{
			var setupFolder = NewFolder();
			var installFolder = NewFolder();
			var session = new Session();
			session["OriginalDatabase"] = Path.Combine(setupFolder, "ManicTime.msi");
			CustomActions.CopyManicTimeSettingsToTempFile(session);
			// No ManicTimeSettings.xml beside the .msi yet, so the property stays unset and reads
			// back as empty.
			Assert.Equal("", session["MANICTIMESETTINGSTEMPPATH"]);
			File.WriteAllText(Path.Combine(setupFolder, "ManicTimeSettings.xml"), "<settings />");
			CustomActions.CopyManicTimeSettingsToTempFile(session);
			var temporaryFile = session["MANICTIMESETTINGSTEMPPATH"];
			// The copy step gets the temporary file and the target folder in CustomActionData,
			// separated by ';'.
			session["CustomActionData"] = temporaryFile + ";" + installFolder;
			CustomActions.CopyManicTimeSettingsToInstallDir(session);
			Assert.Equal("<settings />", File.ReadAllText(Path.Combine(installFolder, "ManicTimeSettings.xml")));
			Assert.False(File.Exists(temporaryFile));
		}

		[Fact]
		public void SetPropertiesFromIniFileIgnoresLinesWithoutNameAndTrims()
		{
			var session = SetPropertiesFromIniFile("NoValue", "=x", " A = b ");
			// The line "=x" must not create a property with an empty name, and " A = b " gives
			// name A and value b after trimming.
			Assert.Equal("", session[""]);
			Assert.Equal("b", session["A"]);
		}

		static Object WriteDataDirectory(String dataDirectory)
		{
			var session = new Session();
			session["DATADIR"] = dataDirectory;
			Assert.Equal(ActionResult.Success, CustomActions.WriteDataDirectoryToRegistry(session));
			return Registry.GetValue(DataDirectoryKey, "DataDirectory", null);
		}

		[Fact]
		public void WriteDataDirectoryToRegistryKeepsTheStoredValueForAnEmptyDataDir()
		{
			Assert.Equal("/data/one", WriteDataDirectory("/data/one"));
			Assert.Equal("/data/two", WriteDataDirectory("/data/two"));
			// An empty DATADIR leaves the earlier "/data/two" in place.
			Assert.Equal("/data/two", WriteDataDirectory(""));
		}

		static String Uninstall(String uiLevel, String deleteData, String answer)
		{
			var dataFolder = NewFolder();
			Registry.SetValue(DataDirectoryKey, "DataDirectory", dataFolder);
			Console.SetIn(new StringReader(answer));
			var session = new Session();
			session["UILevel"] = uiLevel;
			session["DELETEDATA"] = deleteData;
			CustomActions.OnUninstall(session);
			// Peek gives -1 only if the Message prompt read the reply, so ", asked" marks that the
			// user was asked.
			return (Directory.Exists(dataFolder) ? "kept" : "removed") + (Console.In.Peek() == -1 ? ", asked" : "");
		}

		[Fact]
		public void OnUninstallRemovesTheDataFolderOnlyWhenAskedFor()
		{
			// UILevel 5 with DELETEDATA=1 deletes without asking and clears the registry value;
			// with DELETEDATA empty, the reply decides; UILevel 2 neither asks nor deletes.
			Assert.Equal("removed", Uninstall("5", "1", "n"));
			Assert.Null(Registry.GetValue(DataDirectoryKey, "DataDirectory", null));
			Assert.Equal("removed, asked", Uninstall("5", "", "y"));
			Assert.Equal("kept, asked", Uninstall("5", "", "n"));
			Assert.Equal("kept", Uninstall("2", "", "y"));
		}

		static Boolean DeleteSettingsLeavesFolder(Boolean withOtherFile)
		{
			var folder = NewFolder();
			File.WriteAllText(Path.Combine(folder, "ManicTimeSettings.xml"), "<settings />");
			if (withOtherFile)
				File.WriteAllText(Path.Combine(folder, "Other.txt"), "");
			var session = new Session();
			session["CustomActionData"] = folder;
			CustomActions.DeleteManicTimeSettings(session);
			Assert.False(File.Exists(Path.Combine(folder, "ManicTimeSettings.xml")));
			return Directory.Exists(folder);
		}

		[Fact]
		public void DeleteManicTimeSettingsRemovesTheFolderOnlyWhenLeftEmpty()
		{
			// The folder is deleted along with the settings file only when nothing else is left,
			// so Other.txt keeps it.
			Assert.False(DeleteSettingsLeavesFolder(false));
			Assert.True(DeleteSettingsLeavesFolder(true));
		}

		[Fact]
		public void ReplaceIgnoringCaseReplacesEachOccurrenceOnce()
		{
			// "aA" becomes "abab": each match is found case-insensitively and the inserted "ab" is
			// not searched again.
			Assert.Equal("abab", "aA".ReplaceIgnoringCase("a", "ab"));
			Assert.Throws<ArgumentException>(() => "a".ReplaceIgnoringCase("", "b"));
		}
	}
}
