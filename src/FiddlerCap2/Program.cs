/*
 * Starts the application on a single-threaded apartment thread and runs the main form until it
 * closes.
 */
using System;
using System.Windows.Forms;

namespace FiddlerCap2
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.Run(new frmMain());
		}
	}
}
