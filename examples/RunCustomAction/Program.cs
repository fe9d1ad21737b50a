// Does the Windows Installer engine's part: puts NAME=value properties into a Session and calls one [CustomAction].
using System;
using System.Linq;
using System.Reflection;
using ManicTimeCustomActions;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
	static class Program
	{
		static int Main(String[] args)
		{
			var name = args.FirstOrDefault() ?? "";
			// Only public static CustomActions methods that also carry [CustomAction] are run; any
			// other name exits with 1.
			var action = typeof(CustomActions).GetMethod(name, BindingFlags.Public | BindingFlags.Static);
			if (action == null || action.GetCustomAttribute<CustomActionAttribute>() == null)
			{
				Console.Error.WriteLine("Unknown custom action: '" + name + "'.");
				return 1;
			}
			var session = new Session();
			// Splits at the first '=' only, so "A=b=c" sets A to "b=c", and "A" alone sets A to
			// empty.
			foreach (var property in args.Skip(1).Select(arg => arg.Split(new[] { '=' }, 2)))
				session[property[0]] = property.Length > 1 ? property[1] : "";
			// Returns 0 whatever ActionResult the action gives.
			Console.WriteLine("ActionResult: " + action.Invoke(null, new Object[] { session }));
			return 0;
		}
	}
}
