using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

// WinForms, the settings file and the pages keep static state: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelreRen.Tests
{
	/// <summary>
	/// Settings go to a scratch folder, never the user's own; members the pages keep to themselves
	/// are reached by name.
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

		public static object Call(object target, string method, params object[] args)
		{
			try
			{
				return Member(target.GetType(), t => t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)).Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}

		/// <summary>
		/// Hands the page a progress value, such as "FOUND_DIFFERENT", as its worker does.
		/// </summary>
		public static void Report(object page, string progress)
		{
			Type type = typeof(InstrumentUpdateModel.InstrumentUpdateControl).GetNestedType("ECommunicationProgress", BindingFlags.NonPublic);
			Call(page, "CommunicationProgressChanged", new ProgressChangedEventArgs(0, Enum.Parse(type, progress)));
		}

		public static object Get(object target, string field)
		{
			return Field(target, field).GetValue(target);
		}

		public static void Set(object target, string field, object value)
		{
			Field(target, field).SetValue(target, value);
		}

		private static FieldInfo Field(object target, string field)
		{
			return Member(target.GetType(), t => t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
		}

		private static T Member<T>(Type type, Func<Type, T> find) where T : class
		{
			for (; type != null; type = type.BaseType)
			{
				T member = find(type);
				if (member != null)
				{
					return member;
				}
			}
			throw new MissingMemberException();
		}
	}

	/// <summary>
	/// A simulated serial instrument, attached with stubs/instruments/attach until disposed.
	/// </summary>
	sealed class Instrument : IDisposable
	{
		private readonly Process attach;
		public readonly string Port;

		public Instrument(string kind, params string[] settings)
		{
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "instruments", "attach");
			attach = Process.Start(new ProcessStartInfo("bash", script + " " + kind + " " + string.Join(" ", settings)) { UseShellExecute = false, RedirectStandardOutput = true });
			Port = attach.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			Process.Start("kill", "-TERM " + attach.Id).WaitForExit();
			attach.WaitForExit();
		}
	}
}
