// The host's part: links the Narwal platform to the robots at the addresses given, prints what it
// reports and passes typed lines on to the vacuums. The platform's log goes to standard error.
using System;
using System.Collections.Generic;
using System.Linq;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;

namespace NarwalConsole
{
	public static class Program
	{
		/// <summary>
		/// Ends after the standard input runs out or a line reads quit, returning 0 in both cases.
		/// </summary>
		public static int Main(string[] args)
		{
			// Filled by onAdd and read by the input loop and by list, each time under a lock on
			// the list itself. Its order gives the numbers typed as N, so the first robot added is
			// 1.
			List<NarwalVacuum> vacuums = new List<NarwalVacuum>();
			SOLNOTECNarwal narwal = new SOLNOTECNarwal();

			narwal.setConsole(Console.Error.WriteLine);
			narwal.onException = (where, ex) => Console.Error.WriteLine(where + ": " + ex);
			narwal.onError = error => Console.WriteLine("error: " + error);
			narwal.onAlert = (v, text) => Console.WriteLine("alert: " + v.Name + ": " + text + " | " + v.statusText);
			narwal.onUpdate = v => Console.WriteLine("update: " + v);
			narwal.onAdd = v =>
			{
				lock (vacuums)
				{
					vacuums.Add((NarwalVacuum)v);
				}

				Console.WriteLine("add: " + v + " | programs: " + string.Join(", ", v.programs));
			};

			// Each command-line argument becomes one space-separated word of the text handed to
			// Link.
			narwal.Link(string.Join(" ", args));
			foreach (string address in narwal.waitForRobots(30))
			{
				Console.WriteLine("pending: " + address);
			}

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// The count of 3 keeps everything after the second word whole in words[2], so "2
				// mode suction high" gives "2", "mode" and "suction high".
				string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
				NarwalVacuum v = null;
				// N counts from 1. A number out of range, or a first word that is not a number,
				// leaves v null, and the line then draws the usage text.
				if (words.Length >= 2 && int.TryParse(words[0], out int n))
				{
					lock (vacuums)
					{
						v = n >= 1 && n <= vacuums.Count ? vacuums[n - 1] : null;
					}
				}

				// The list check comes before the v check because a one-word line never sets v.
				if (words.Length == 1 && words[0] == "list")
				{
					list(vacuums);
				}
				else if (v == null)
				{
					Console.WriteLine("list | N start | N stop | N program NAME | N command ID | N mode ID CHOICE | quit");
				}
				else if (words[1] == "start")
				{
					v.setStart();
				}
				else if (words[1] == "stop")
				{
					v.setStop();
				}
				else if (words[1] == "program" && words.Length == 3)
				{
					v.setProgram(words[2]);
				}
				else if (words[1] == "command" && words.Length == 3)
				{
					v.setCommand(words[2]);
				}
				else if (words[1] == "mode" && words.Length == 3 && words[2].Contains(' '))
				{
					// With extra spaces, as in "suction  high", the second part starts with a
					// space, and Trim removes it.
					string[] mode = words[2].Split(' ', 2);
					v.setMode(mode[0], mode[1].Trim());
				}
				else
				{
					Console.WriteLine("unknown: " + line);
				}
			}

			// Reached only after the loop ends, so the platform stays linked for as long as input
			// keeps coming.
			narwal.Dispose();
			return 0;
		}

		/// <summary>
		/// Prints under the lock, so a robot added while the list is printing waits until the
		/// listing ends. Commands that are not enabled are marked (off).
		/// </summary>
		private static void list(List<NarwalVacuum> vacuums)
		{
			lock (vacuums)
			{
				for (int i = 0; i < vacuums.Count; i++)
				{
					NarwalVacuum v = vacuums[i];
					Console.WriteLine((i + 1) + ": " + v);
					Console.WriteLine("   programs: " + string.Join(", ", v.programs));
					Console.WriteLine("   commands: " + string.Join(", ", v.commands.Select(c => c.id + (c.enabled ? "" : " (off)"))));
					foreach (SOLNOTECApplianceMode m in v.modes)
					{
						Console.WriteLine("   mode " + m.id + ": " + m.value + " of " + string.Join(", ", m.choices));
					}
				}
			}
		}
	}
}
