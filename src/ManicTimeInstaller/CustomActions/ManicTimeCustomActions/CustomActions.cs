/*
 * Windows Installer custom actions that work through a Session to carry a settings file across an
 * upgrade, load session properties from an ini file beside the package, expand tokens in
 * INSTALLDIR, keep a per-user registry value naming the data directory, and optionally delete that
 * directory on uninstall. The settings file travels in two steps: the first action copies it to a
 * temp file and stores that path in a session property, and a later action reads the temp path and
 * target folder from CustomActionData. Most actions catch and log exceptions and still return
 * Success; only WriteDataDirectoryToRegistry can return Failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;

namespace ManicTimeCustomActions
{
	public static class CustomActions
	{
		const String SettingsFileName = "ManicTimeSettings.xml";
		/// <summary>
		/// Combined with InstallMessage.Warning in OnUninstall so the message box shows Yes and No
		/// buttons.
		/// </summary>
		const int YesNoButtons = 4;
		const String DataDirectoryKeyPath = @"Software\Oblatix\ManicTime";
		const String DataDirectoryValueName = "DataDirectory";
		
		#region Upgrade

		[CustomAction]
		public static ActionResult CopyManicTimeSettingsToTempFile(Session session)
		{
			try
			{
				// OriginalDatabase is the path of the package being run, so the settings file is
				// looked for in the package's own folder.
				var databaseFolderPath = Path.GetDirectoryName(session["OriginalDatabase"]);
				var settingsFilePath = Path.Combine(databaseFolderPath, SettingsFileName);
				session.Log("Settings file source path: " + settingsFilePath);
				if (File.Exists(settingsFilePath))
				{
					session.Log("Source file exists.");
					// GetTempFileName already creates an empty file, which is why the copy below
					// must allow overwriting.
					var temporaryFilePath = Path.GetTempFileName();
					File.Copy(settingsFilePath, temporaryFilePath, true);
					// If the source file is absent, this property stays unset.
					session["MANICTIMESETTINGSTEMPPATH"] = temporaryFilePath;
				}
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult CopyManicTimeSettingsToInstallDir(Session session)
		{
			try
			{
				// Expects "tempPath;targetFolder". With fewer than two parts, indexing throws; the
				// exception is caught and logged.
				var customActionData = session["CustomActionData"].Split(';');
				var temporaryFile = customActionData[0];
				var destinationFile = Path.Combine(customActionData[1], SettingsFileName);
				
				session.Log("Settings file temp path: " + temporaryFile);
				session.Log("Settings file target path: " + destinationFile);
				if (File.Exists(temporaryFile))
				{
					session.Log("Source file exists.");
					File.Copy(temporaryFile, destinationFile, true);
					session.Log("Deleting settings file: " + temporaryFile);
					File.Delete(temporaryFile);
				}
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}

		#endregion
		
		/// <summary>
		/// Reads name=value lines into session properties; for example "DATADIR = D:\Data" sets
		/// DATADIR to "D:\Data". If a name repeats, the last line wins.
		/// </summary>
		[CustomAction]
		public static ActionResult SetPropertiesFromIniFile(Session session)
		{
			try
			{
				String installationSettingsFile = Path.Combine(Path.GetDirectoryName(session["OriginalDatabase"]), "ManicTimeSetup.ini");
				session.Log("Installation settings file path: " + installationSettingsFile);
				if(!File.Exists(installationSettingsFile))
				{
					return ActionResult.Success;
				}
				session.Log("Installation settings file exists.");
				var lines = File.ReadAllLines(installationSettingsFile);
				session.Log("Installation settings file contains {0} lines.", lines.Length);
				int lineNumber = 0;
				foreach (var line in lines)
				{
					int pos;
					String name;
					String value;
					lineNumber++;
					pos = line.IndexOf('=');
					// pos is -1 when there is no '=' and 0 when the line starts with it. Both
					// cases give an empty name, so the line is skipped.
					name = pos <= 0 ? "" : line.Substring(0, pos).Trim();
					if(name == "")
					{
						session.Log("Ignoring line {0}: {1}", lineNumber, line);
						continue;
					}
					value = (pos == line.Length - 1) ? "" : line.Substring(pos + 1).Trim();
					session[name] = value;
				}
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult OnUninstall(Session session)
		{
			try
			{
				// Levels 3 and up are interactive, so the question is asked only when a dialog can
				// be shown.
				var uiLevel = Convert.ToInt32(session["UILevel"]);
				var dataDirectory = ReadDataDirectoryValueFromRegistry();
				// Falls back to the default folder under local application data when no directory
				// is registered.
				if (string.IsNullOrEmpty(dataDirectory)) dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Oblatix\ManicTime");
				if (Directory.Exists(dataDirectory))
				{
					var deleteUserData = session["DELETEDATA"];
					// Three states: null when DELETEDATA is unset or empty, true when it is "1",
					// and false for any other value.
					var deleteUserDataSpecified = !string.IsNullOrEmpty(deleteUserData) ? (bool?) (deleteUserData == "1") : null;
					if (uiLevel >= 3 && !deleteUserDataSpecified.HasValue)
					{
						var record = new Record();
						record.FormatString = string.Format(
							"Would you like to remove ManicTime data files?\n\n" +
							"Warning! All your ManicTime data will be lost!\n\n" +
							"Folder {0} will be removed from the system!", dataDirectory);
						var result = session.Message(InstallMessage.Warning | (InstallMessage)YesNoButtons, record);
						session.Log("Message result: " + result);
						if (result == MessageResult.Yes)
						{
							deleteUserDataSpecified = true;
						}
					}
					// A No answer, or a silent run without DELETEDATA, leaves this null or false,
					// so nothing is deleted.
					if (deleteUserDataSpecified == true)
					{
						Directory.Delete(dataDirectory, true);
						WriteDataDirectoryValueToRegistry(null);
					}
				}
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}

		[CustomAction]
		public static ActionResult DeleteManicTimeSettings(Session session)
		{
			try
			{
				var folder = session["CustomActionData"];
				var path = Path.Combine(folder, SettingsFileName);
				session.Log("Checking for manic time settings at " + path);
				if (File.Exists(path))
				{
					session.Log(path + " found. Deleting...");
					File.Delete(path);
					session.Log(path + " deleted.");
					// The folder is removed only if deleting the settings file left it empty.
					// Directory.Delete is non-recursive here.
					if (!Directory.EnumerateFiles(folder).Any() && !Directory.EnumerateDirectories(folder).Any())
					{
						session.Log(folder + " is empty. Deleting...");
						Directory.Delete(folder, false);
						session.Log(folder + " deleted.");
					}
					else
					{
						session.Log(folder + " is not empty.");
					}
				}
				else
				{
					session.Log(path + " not found.");
				}
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}

		#region Settings

		[CustomAction]
		public static ActionResult WriteDataDirectoryToRegistry(Session session)
		{
			var oldValue = ReadDataDirectoryValueFromRegistry();
			var newValue = session["DATADIR"];
			session.Log("oldValue: " + (oldValue ?? "(null)"));
			session.Log("newValue: " + (newValue ?? "(null)"));
			// && binds tighter than ||. The value is written when none exists yet, even an empty
			// one, or when a non-empty new value differs. For example, old "C:\A" and new "" leave
			// the registry unchanged.
			if (oldValue == null || newValue != "" && oldValue != newValue)
			{
				if (!WriteDataDirectoryValueToRegistry(newValue))
				{
					session.Log(@"Could not create registry key '" + DataDirectoryKeyPath + "'.");
					// A failed write is tolerated when the new value is empty.
					if (newValue != "")
						return ActionResult.Failure;
				}
				else
				{
					session.Log("New value set");
				}
			}
			return ActionResult.Success;
		}

		#endregion

		[CustomAction]
		public static ActionResult ResolveInstallDirVariables(Session session)
		{
			try
			{
				session["INSTALLDIR"] = ResolveDirectoryVariables(session["INSTALLDIR"]);
			}
			catch (Exception ex)
			{
				session.Log(ex.ToString());
			}
			return ActionResult.Success;
		}
		/// <summary>
		/// Replaces each %NAME% with the environment variable's value, ignoring case, then replaces
		/// the bracketed folder and user tokens; for example, "[LocalApplicationData]\App" becomes
		/// the user's local application data path followed by "\App". A null or empty path is
		/// returned unchanged.
		/// </summary>
		static String ResolveDirectoryVariables(String path)
		{
			if (String.IsNullOrEmpty(path)) return path;
			return
				Environment
				.GetEnvironmentVariables()
				.Cast<DictionaryEntry>()
				.Where(environmentVariable => environmentVariable.Value != null)
				.Aggregate(
					path,
					(current, environmentVariable) =>
					current.ReplaceIgnoringCase("%" + environmentVariable.Key + "%", (string)environmentVariable.Value))
				.ReplaceIgnoringCase("[LocalApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
				.ReplaceIgnoringCase("[ApplicationData]", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
				.ReplaceIgnoringCase("[MyDocuments]", Environment.GetFolderPath(Environment.SpecialFolder.Personal))
				.ReplaceIgnoringCase("[UsernameAndDomain]", GetUserAndDomain());
		}

		#region Registry

		static String ReadDataDirectoryValueFromRegistry()
		{
			// Returns null when the key is missing, or the value is missing or not a string.
			using (var registryKey = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath))
			{
				return registryKey == null ? null : registryKey.GetValue(DataDirectoryValueName) as String;
			}
		}

		/// <summary>
		/// Opens the key for writing and creates it if it is missing. Returns false only when
		/// creation yields no key, and the finally block disposes whichever key was opened.
		/// </summary>
		static Boolean WriteDataDirectoryValueToRegistry(String newValue)
		{
			var registryKey = Registry.CurrentUser.OpenSubKey(DataDirectoryKeyPath, true);
			try
			{
				if (registryKey == null)
					registryKey = Registry.CurrentUser.CreateSubKey(DataDirectoryKeyPath);
				if (registryKey == null)
					return false;
				if (newValue == null)
					registryKey.DeleteValue(DataDirectoryValueName);
				else
					registryKey.SetValue(DataDirectoryValueName, newValue, RegistryValueKind.String);
				return true;
			}
			finally
			{
				if (registryKey != null)
					registryKey.Dispose();
			}
		}

		#endregion

		static String GetUserAndDomain()
		{
			// "CORP\jane" gives "jane.CORP". A name without a backslash, or one whose prefix is
			// the machine name, gives just the user part.
			var userParts = WindowsIdentity.GetCurrent().Name.Split('\\');
			return userParts.Length == 1 ||
			       string.Compare(userParts[0], Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) == 0
			       	? userParts.Last()
			       	: string.Format("{0}.{1}", userParts[1], userParts[0]);
		}

		/// <summary>
		/// Replaces every occurrence of name, ignoring case. The search resumes after the inserted
		/// value, so a value that contains name is not replaced again; for example, "%a%%A%" with
		/// name "%A%" and value "x" becomes "x%A%" and then "xx".
		/// </summary>
		public static String ReplaceIgnoringCase(this String content, String name, String value)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Name must not be empty.", "name");
			var result = content;
			var searchIndex = 0;
			while (true)
			{
				var foundPos = result.IndexOf(name, searchIndex, StringComparison.InvariantCultureIgnoreCase);
				if (foundPos == -1)
					break;
				result = result.Substring(0, foundPos) + value + result.Substring(foundPos + name.Length);
				searchIndex = foundPos + value.Length;
			}
			return result;
		}
	}
}
