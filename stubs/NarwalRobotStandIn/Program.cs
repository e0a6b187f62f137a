// A STAND-IN for a Narwal robot vacuum (see StandInRobot.cs): dotnet run -- PORT [PRODUCTKEY].
// Typed lines: "alert HEXCODE" puts that alarm into its base status, "alert 0" clears it, "quit".
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace NarwalRobotStandIn
{
	public static class Program
	{
		public static async Task<int> Main(string[] args)
		{
			if (args.Length < 1 || !int.TryParse(args[0], out int port))
			{
				Console.Error.WriteLine("usage: NarwalRobotStandIn PORT [PRODUCTKEY]");
				return 2;
			}

			StandInRobot robot = new StandInRobot(port, args.Length > 1 ? args[1] : null);
			await robot.Start();

			// The host takes Ctrl+C and stop signals to stop the server; the program ends with it.
			Task shutdown = robot.WaitForShutdown();
			_ = shutdown.ContinueWith(t => Environment.Exit(0));

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 1 && words[0] == "quit")
				{
					await robot.Stop();
					return 0;
				}

				if (words.Length == 2 && words[0] == "alert" && long.TryParse(words[1].Replace("0x", ""), NumberStyles.HexNumber, null, out long code))
				{
					robot.alert(code);
				}
				else if (words.Length > 0)
				{
					Console.WriteLine("alert HEXCODE | alert 0 | quit");
				}
			}

			// With no console left it runs until it is stopped.
			await shutdown;
			return 0;
		}
	}
}
