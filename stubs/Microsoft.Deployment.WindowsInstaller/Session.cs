// Stand-in for the Windows Installer engine's session API: properties, log and message box on the console.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class CustomActionAttribute : Attribute
	{
	}

	public enum ActionResult
	{
		Success = 1,
		Failure = 3
	}

	[Flags]
	public enum InstallMessage
	{
		Warning = 0x02000000
	}

	public enum MessageResult
	{
		Yes = 6,
		No = 7
	}

	public class Record
	{
		public String FormatString { get; set; }
	}

	public class Session
	{
		readonly Dictionary<String, String> properties = new Dictionary<String, String>();

		public String this[String property]
		{
			get
			{
				String value;
				return properties.TryGetValue(property, out value) ? value : "";
			}
			set
			{
				properties[property] = value;
				Log("Property {0} set to '{1}'.", property, value);
			}
		}

		public void Log(String msg)
		{
			Console.WriteLine(msg);
		}

		public void Log(String format, params Object[] args)
		{
			Log(String.Format(format, args));
		}

		/// <summary>
		/// Prints FormatString and reads any answer from the console, whereas the real Session
		/// passes the message to the installer's user interface.
		/// </summary>
		public MessageResult Message(InstallMessage messageType, Record record)
		{
			Log(record.FormatString);
			if (((int)messageType & 0xF) != 4)
				return 0;
			var answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
			return answer == "y" || answer == "yes" ? MessageResult.Yes : MessageResult.No;
		}
	}
}
