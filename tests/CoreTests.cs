/*
 * Unit tests for the command-line switch parser, the settings file, the byte conversions and the
 * checksum helper. The settings tests go through TestSetup.LoadSettings, which points the static
 * IniFile at a file for the given environment name, so each test keeps its own file under
 * TestSetup.ConfigHome. The corrupt-file test also closes the modal error box from a timer while
 * the load is blocked in it.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelreRen.CommandLineModel;
using MelreRen.ConversionModel;
using MelreRen.EncodingModel;
using MelreRen.IniFileModel;
using Xunit;

namespace MelreRen.Tests
{
	public class CommandLineTests
	{
		[Fact]
		public void SwitchesAreParsed()
		{
			// The arguments cover each parsing rule. Names match without regard to case, and a
			// later switch replaces an earlier one, so env ends as second. A switch with no colon,
			// or nothing after it, gives an empty value. Only the first colon splits, so /a:b:c
			// gives b:c. An argument without a leading slash is ignored, and / and /:x yield no
			// named switch.
			CommandLine.Process(new[] { "/env:first", "plain", "/ENV:second", "/deleteDatabase", "/", "/:x", "/a:b:c", "/empty:" });

			Assert.Equal("second", CommandLine.GetParameter("env"));
			Assert.Equal(string.Empty, CommandLine.GetParameter("deleteDatabase"));
			Assert.Equal("b:c", CommandLine.GetParameter("A"));
			Assert.Equal(string.Empty, CommandLine.GetParameter("empty"));
			Assert.False(CommandLine.ParameterExists("plain"));
			Assert.False(CommandLine.ParameterExists(string.Empty));
		}

		[Fact]
		public void NoArgumentsLeaveNothing()
		{
			CommandLine.Process(new[] { "/env:x" });
			// Processing null must also discard the switches from the call before, so GetParameter
			// returns null rather than x.
			CommandLine.Process(null);

			Assert.Null(CommandLine.GetParameter("env"));
		}
	}

	public class IniFileTests
	{
		[Fact]
		public void ValuesSurviveAFreshLoad()
		{
			TestSetup.LoadSettings("iniRoundTrip");
			string file = Path.Combine(TestSetup.ConfigHome, "MelreRen", "MelreRen", "iniRoundTrip", "MelreRen.xml");
			Assert.True(File.Exists(file));
			// A newly created file reads back as version 1 and carries the environment name taken
			// from /env.
			Assert.Equal(1, IniFile.ReadVersion);
			Assert.Equal("iniRoundTrip", IniFile.Environment);

			IniFile.WriteString("s", "text", "hello");
			IniFile.WriteString("s", "empty", string.Empty);
			IniFile.WriteInt("s", "int", -42);
			IniFile.WriteLong("s", "long", 1L << 40);
			IniFile.WriteBool("s", "bool", true);
			IniFile.WriteDouble("s", "double", 2.5);
			Assert.True(IniFile.IsDirty);
			// Write reports success and clears IsDirty. The second LoadSettings below reads from
			// disk, so each value must survive its text form, including a 2^40 long and an empty
			// string that is not replaced by the default.
			Assert.True(IniFile.Write());
			Assert.False(IniFile.IsDirty);

			TestSetup.LoadSettings("iniRoundTrip");
			Assert.Equal("hello", IniFile.ReadString("s", "text", "default"));
			Assert.Equal(string.Empty, IniFile.ReadString("s", "empty", "default"));
			Assert.Equal(-42, IniFile.ReadInt("s", "int", 0));
			Assert.Equal(1L << 40, IniFile.ReadLong("s", "long", 0));
			Assert.True(IniFile.ReadBool("s", "bool", false));
			Assert.Equal(2.5, IniFile.ReadDouble("s", "double", 0));
			Assert.True(IniFile.TestForSection("s"));
		}

		[Fact]
		public void MissingOrUnreadableEntriesGiveTheDefault()
		{
			TestSetup.LoadSettings("iniDefaults");
			IniFile.WriteString("s", "notANumber", "abc");
			IniFile.WriteString("s", "yes", "yes");

			// Text that does not parse as a number and an entry that does not exist both give the
			// default of 7.
			Assert.Equal(7, IniFile.ReadInt("s", "notANumber", 7));
			Assert.Equal(7, IniFile.ReadInt("s", "missing", 7));
			// Text that is not a recognised boolean reads as false, not as the default of true.
			Assert.False(IniFile.ReadBool("s", "yes", true));
			Assert.True(IniFile.ReadBool("s", "missing", true));
			Assert.Equal("d", IniFile.ReadString("missing", "missing", "d"));

			Assert.True(IniFile.DeleteSection("s"));
			Assert.False(IniFile.TestForSection("s"));
		}

		[Fact]
		public void AFileThatDoesNotLoadIsLeftAsItIs()
		{
			string file = Path.Combine(TestSetup.ConfigHome, "MelreRen", "MelreRen", "iniCorrupt", "MelreRen.xml");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, "<root><section name=\"s\">");
			// The load error is shown in a message box: close it as the user does
			using (Timer timer = new Timer { Interval = 100 })
			{
				// A WinForms timer ticks on the UI thread, and the message box's modal loop keeps
				// pumping messages, so this handler runs while LoadSettings is still blocked in
				// the box.
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
					{
						form.Close();
					}
				};
				timer.Start();
				TestSetup.LoadSettings("iniCorrupt");
			}

			// After a failed load, writes are not kept in memory and the file on disk is left
			// unchanged.
			IniFile.WriteString("s", "text", "hello");
			Assert.Equal("default", IniFile.ReadString("s", "text", "default"));
			Assert.Equal("<root><section name=\"s\">", File.ReadAllText(file));
		}
	}

	public class ConversionTests
	{
		[Fact]
		public void BcdDecodesNibbles()
		{
			// The first case starts at offset 1 and yields three digits from 01 23. The others
			// show that an F nibble adds no character and that D reads as '='.
			Assert.Equal("123", Conversion.BCD2Str(new byte[] { 0xFF, 0x01, 0x23 }, 1, 3));
			Assert.Equal("123", Conversion.BCD2Str(new byte[] { 0x12, 0x3F }, 0, 4, false));
			Assert.Equal("1=A", Conversion.BCD2Str(new byte[] { 0x1D, 0xAF }, 0, 4));
		}

		[Fact]
		public void AsciiDropsTrailingZeros()
		{
			Assert.Equal("AB", Conversion.ByteArrayToString(new byte[] { 0x41, 0x42, 0, 0 }));
			Assert.Equal(new byte[] { 0x41, 0x42 }, Conversion.StringToByteArray("AB"));
		}
	}

	public class CrcTests
	{
		[Fact]
		public void KnownValues()
		{
			byte[] data = Conversion.StringToByteArray("#123456789");

			// The checksum covers the nine digits after the leading '#', chosen by offset 1 and
			// length 9. A zero length gives 0.
			Assert.Equal(0x31C3, Crc.CalculateCRC(ref data, 1, 9));
			Assert.Equal(0, Crc.CalculateCRC(ref data, 1, 0));
		}
	}
}
