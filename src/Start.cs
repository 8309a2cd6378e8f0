/*
 * Holds the IsSenior flag and the STA entry point that calls Program.Start.
 */
using System;

namespace NexusPrint
{
	static class Start
	{
		public static bool IsSenior;


		[STAThread]
		static void Main()
		{
			Program.Start();
		}
	}
}
