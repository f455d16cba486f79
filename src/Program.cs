using System;
using System.Windows.Forms;

namespace MelreRen
{
	/// <summary>
	/// Entry point of the application.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The command line is processed first, because the settings file is chosen by its /env
		/// switch.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			CommandLineModel.CommandLine.Process(args);
			IniFileModel.IniFile.Initialise();

			Application.Run(MainForm.Instance);
		}
	}
}
