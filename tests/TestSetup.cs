using System;
using System.IO;
using Xunit;

// WinForms, the settings file and the pages keep static state: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreRen.Tests
{
	/// <summary>
	/// Settings go to a scratch folder, never the user's own.
	/// </summary>
	static class TestSetup
	{
		public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "MelreRen.Tests." + Guid.NewGuid().ToString("N"));

		static TestSetup()
		{
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
		}

		/// <summary>
		/// Loads a settings file of its own for the environment name given.
		/// </summary>
		public static void LoadSettings(string environment)
		{
			CommandLineModel.CommandLine.Process(new[] { "/env:" + environment });
			IniFileModel.IniFile.Initialise();
		}
	}
}
