using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using MelreRen.Strings;
using SRApplication = MelreRen.Strings.SRApplication;

namespace MelreRen.IniFileModel
{
	/// <summary>
	/// Summary description for IniFile.
	/// </summary>
	public class IniFile
	{
		#region Private fields

		/// <summary>
		/// Full path of the settings file once Read has built it:
		/// ApplicationData\CompanyName\ProductName\environment\ProductName.xml.
		/// </summary>
		private static string	path;
		/// <summary>
		/// This is set true only after the file loads and its version is accepted. While it is
		/// false, reads return their defaults and Write saves nothing.
		/// </summary>
		private static bool		initialised =	false;
		/// <summary>
		/// Every change to the document sets this, and only a successful save clears it.
		/// </summary>
		private static bool		dirty = false;
		/// <summary>
		/// Folder name taken from the /env switch, so each environment keeps its own settings file.
		/// </summary>
		private static string	environment = DEFAULT_DIR;

		// We like our XML in Unicode
		private static System.Text.Encoding encoding = Encoding.UTF8;

		// Version numbers
		private static int		readVersion;
		private static int		writeVersion =	WRITE_VERSION;
		/// <summary>
		/// An empty value is stored as a pair of double quotes and read back as an empty string. A
		/// real value of two quote characters therefore also reads back as empty.
		/// </summary>
		private const string EMPTY_STRING = "\"\"";
		/// <summary>
		/// Used as the read default for the version entry, so a missing or non-numeric version is
		/// detected.
		/// </summary>
		public const int BAD_VERSION = -1;
		/// <summary>
		/// Files carrying a higher version than this are rejected.
		/// </summary>
		public const int WRITE_VERSION = 1;

		// The root and the XML document will be the main "objects" read from the file
		private static string	root;
		/// <summary>
		/// All reads and writes go to this in-memory document, and only Write saves it to disk.
		/// </summary>
		private static XmlDocument xmlDocument;
		#endregion

		#region Public fields

		// Extension
		public const string FILE_EXTENSION =	".xml";
		
		#region Elements of the file

		// Directories
		public const string DEFAULT_DIR =		"default";
		
		// Section
		public const string SECTION =			"section";
		
		// Identifier for elements
		public const string NAME =				"name";
		
		// Entry in a section
		public const string ENTRY =				"entry";

		#endregion

		#region Element values

		#region Sections

			// Section
			public const string THIS_FILE =					"thisFile";

			public const string STARTUP =					"startup";
			public const string MAIN_FORM =					"mainForm";
			public const string DEBUG =						"debug";
			public const string LAST_TAB=					"lastTab";
			public const string REMEMBER_LAST_TAB_USED =	"rememberLastTabUsed";

			public const string APEX_PUMP =					"apexPump";
			public const string APEX2=						"apex2";
			public const string TUFF_PUMP =					"tuffPump";
			public const string CEL_35X =					"cel35X";
			public const string DBADGE2 =					"dBadge2";

			public const string LANGUAGE =					"language";
			public const string COMMUNICATIONS =			"communications";

			public const string SETTINGS =					"settings";

			public const string SEARCH_INTERVAL =			"searchInterval";

		#endregion

		#region Entry names

			public const string VERSION =					"version";
			public const string USE_DEFAULT_LANGUAGE =		"useDefaultLanguage";
			public const string COMMUNICATION_SETTINGS =	"communicationSettings";

		#endregion

			public const string DEFAULT =					"default";
			public const string LANGUAGE_DEFAULT =			"en-US";
		#endregion

			/// <summary>
			/// ReadBool treats only the exact text "true" as true.
			/// </summary>
			public const string TRUE =				"true";
			public const string FALSE =				"false";
			public const string YES =				"yes";
			public const string NO =				"no";

        public const string MINIMISED = "minimised";
        public const string NORMAL = "normal";
        public const string MAXIMISED = "maximised";


		#endregion
		#region Construction

		/// <summary>
		/// All state is static, so an instance carries nothing.
		/// </summary>
		public IniFile()
		{
		}

		#endregion

		#region Public properties

		public static int ReadVersion { get { return readVersion; } }
		public static string Environment { get { return environment; } }
		public static bool IsDirty { get { return dirty; } }

		#endregion

		#region Public methods

		/// <summary>
		/// CommandLine.Process must have run before this. Otherwise no /env value is seen and the
		/// default folder is used.
		/// </summary>
		public static void Initialise()
		{
			// Get the environment from the command line
			environment = CommandLineModel.CommandLine.GetParameter(CommandLineModel.CommandLine.PARAM_ENV);
			if (environment == null)
			{
				environment = DEFAULT_DIR;
			}

			Read();
		}
		
		/// <summary>
		///  Read the ini file
		/// </summary>
		private static void Read()
		{
			root = Application.ProductName;

			// Get the path of the ini-file. It COULD be anywhere in the file structure, but I REALLY
			// want it to be hidden from the user, so it's probably best to put it into the
			// Application Data area, together with other application related configuration info.
			// It's valid to put it in the CurrentDirectory, instead, and when doing that even
			// users without administrator right will be able to write to the file without
			// storing it some place where roaming can get hold of it.
			path = System.Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData) + @"\" + Application.CompanyName;



			// Each folder level is created in turn. Any failure shows the message and returns with
			// initialised still false, so the program runs on defaults.
			if (!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}
			path = path + @"\" + Application.ProductName;

			if (!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			// Add path element for the environment
			path = path + @"\" + environment;

			if (!Directory.Exists(path))
			{
				try
				{
					Directory.CreateDirectory(path);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}
			}

			// Fully qualify the name to our file
			path = path + @"\" + Application.ProductName + FILE_EXTENSION;


			// On first run the embedded default file is copied in, so a fresh file starts with its
			// contents.
			if (!File.Exists(path))
			{
				// Set up the root of our xml file
				// Find the assembly that contains the strings
				if (!WriteBasicIniFile())
				{
					return;
				}
			}

			// Initialise our xml doc and stream reader
			try
			{
				// A load failure also leaves initialised false.
				xmlDocument = new XmlDocument();
				using (StreamReader sr = new StreamReader(path, encoding))
				using (XmlTextReader tr = new XmlTextReader(sr))
				{
					// Read the document into memory
					xmlDocument.Load(tr);
					// Close the stream reader
					tr.Close();
					sr.Close();
				}
			}
			catch (Exception e)
			{
				// No document is kept, so the writers change nothing either.
				xmlDocument = null;
				MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			// We're finished
			initialised = true;

			// Here follows stuff that is executed immediately after opening the file

			// Read and write the version
			readVersion = ReadInt(THIS_FILE, VERSION, BAD_VERSION);
			// initialised is set just above because ReadInt would otherwise always return
			// BAD_VERSION. The version is written before the checks, but a rejected file is never
			// saved, since Write skips while initialised is false.
			WriteInt(THIS_FILE, VERSION, writeVersion);
			if (readVersion == BAD_VERSION)
			{
				MessageBox.Show(SRGeneral.ErrorBadIniVersion, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				initialised = false;
				return;
			}

			// The file comes from a later version of the program, so it is rejected rather than
			// read.
			if (readVersion>WRITE_VERSION)
			{
				MessageBox.Show(SRGeneral.ErrorLaterIniVersion, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				initialised = false;
				return;
			}
		}

		/// <summary>
		/// Write the contents of the ini file in memory to the ini file
		/// </summary>
		public static bool Write()
		{
			// Returns true without saving when no file was accepted.
			if (! initialised)
			{
				return true;
			}
			// No changes made, so no need to write
			if (! dirty)
			{
				return true;
			}
			// The document is saved beside the file first, so a failed save leaves the old file as
			// it was.
			string newPath = path + ".new";

			// Initialise our stream writer and save the xml doc
			try
			{
				// Overwrites the file rather than appending to it.
				using (StreamWriter sw = new StreamWriter(newPath, false, encoding))
				{
					xmlDocument.Save(sw);
					sw.Close();
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			if (File.Exists(path))
			{
				try
				{
					File.Delete(path);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
			}
			try
			{
				File.Move(newPath, path);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, SRApplication.AppPrettyName, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			// A failed save keeps dirty set, so the next Write tries again.
			dirty = false;

			return true;
		}

		/// <summary>
		///  Writes a basic file copied from the default ini file resource.
		/// </summary>
		private static bool WriteBasicIniFile()
		{
			// Read it from the main assembly
			string rootNamespace = Application.ProductName;

			try
			{
				// Get hold of the main (and executing) assembly
				Assembly assem = System.Reflection.Assembly.Load(rootNamespace);

				// The resource name is built from ProductName, which must match the assembly name
				// and its root namespace.
				Stream stream = assem.GetManifestResourceStream(rootNamespace + ".IniFileModel.DefaultIniFile.xml");

				XmlDocument defaultDocument = new XmlDocument();
				XmlTextReader tr = new XmlTextReader(stream);

				// path must already hold the full file name; Read sets it before calling this.
				XmlTextWriter tw = new XmlTextWriter(path, encoding);

				// Load(copy) the data
				defaultDocument.Load(tr);

				// Output until the XmlTextReader dries up
				defaultDocument.Save(tw);

				tr.Close();
				tw.Close();
				stream.Close();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, rootNamespace, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Check whether a string entry exists and get its value then
		/// </summary>
		/// <param name="section">Section containing the entry</param>
		/// <param name="entry">Entry to check</param>
		/// <param name="defaultValue">Value to return if the entry doesn't exist</param>
		public static string ReadString(string section, string entry, string defaultValue)
		{

			if (! initialised)
			{
				return defaultValue;
			}

			// Relevant elements must exist in the document
			if (xmlDocument == null)
			{
				return defaultValue;
			}

			// Get the entry element from the section element
			XmlNode entryNode = xmlDocument.DocumentElement.SelectSingleNode(GetSectionPath(section) + "/" + GetEntryPath(entry));

			// The entry exists
			if (entryNode != null)
			{
				if (entryNode.InnerText == EMPTY_STRING)
				{
					return String.Empty;
				}
				else
				{
					return entryNode.InnerText;
				}
			}
			else
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Write a string to a key
		/// </summary>
		/// <param name="section">Section</param>
		/// <param name="entry">Entry to write</param>
		/// <param name="newValue">New value</param>
		public static void WriteString(string section, string entry, string newValue)
		{

			// Unlike the readers, this checks only for a loaded document. After a version
			// rejection, changes stay in memory and are never saved.
			if (xmlDocument == null)
			{
				return;
			}

			// Just a short cut
			XmlElement documentRootElement = xmlDocument.DocumentElement;

			// Get the section element
			XmlNode sectionElement = documentRootElement.SelectSingleNode(GetSectionPath(section));

			// A missing section or entry is appended at the end of its parent on its first write.
			if (sectionElement == null)
			{
				// Appending the section is only performed once per section
				XmlElement newElement = xmlDocument.CreateElement(SECTION);

				XmlAttribute newAttribute = xmlDocument.CreateAttribute(NAME);
				newAttribute.Value = section;

				newElement.Attributes.Append(newAttribute);
				sectionElement = documentRootElement.AppendChild(newElement);
			}

			// Now we have a section element, check it for the entry
			XmlNode entryElement = sectionElement.SelectSingleNode(GetEntryPath(entry));

			if (entryElement == null)
			{
				// Appending the entry is only performed once per entry
				XmlElement newElement = xmlDocument.CreateElement(ENTRY);

				XmlAttribute newAttribute = xmlDocument.CreateAttribute(NAME);
				newAttribute.Value = entry;

				newElement.Attributes.Append(newAttribute);
				entryElement = sectionElement.AppendChild(newElement);
			}

			if (newValue.Length == 0)
			{
			
				// Write a pair of quotes which is then read as an empty string
				entryElement.InnerText = EMPTY_STRING;
			}
			else
			{

				// Emtpy one off and write the new string
				entryElement.InnerText = newValue;
			}

			// The document is marked dirty even when the new value equals the old one.
			dirty = true;
		}

		/// <summary>
		/// Check whether an integer entry exists and get its value then
		/// </summary>
		/// <param name="section">Section containing the entry</param>
		/// <param name="entry">Entry to check</param>
		/// <param name="defaultValue">Value to return if the entry doesn't exist</param>
		public static int ReadInt(string section, string entry, int defaultValue)
		{
			try
			{
				// The default also goes through text. An unparseable value, including the stored
				// empty string, returns the default.
				return Convert.ToInt32(ReadString(section, entry, Convert.ToString(defaultValue)));
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Write an integer to a key. New ini-files will be created and new sections and entries are appended
		/// at the end of the ini-file.
		/// </summary>
		/// <param name="section">Section to changed</param>
		/// <param name="entry">Entry to changed</param>
		public static void WriteInt(string section, string entry, int newValue)
		{
			WriteString(section, entry, Convert.ToString(newValue));
		}
		
		/// <summary>
		/// Check whether a long integer entry exists and get its value then
		/// </summary>
		/// <param name="section">Section containing the entry</param>
		/// <param name="entry">Entry to check</param>
		/// <param name="defaultValue">Value to return if the entry doesn't exist</param>
		public static long ReadLong(string section, string entry, long defaultValue)
		{
			try
			{
				return Convert.ToInt64(ReadString(section, entry, Convert.ToString(defaultValue)));
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		
		/// <summary>
		/// Write a long integer to a key. New ini-files will be created and new sections and entries are appended
		/// at the end of the ini-file.
		/// </summary>
		/// <param name="section">Section to changed</param>
		/// <param name="entry">Entry to changed</param>
		public static void WriteLong(string section, string entry, long newValue)
		{
			WriteString(section, entry, Convert.ToString(newValue));
		}

		/// <summary>
		/// Check whether a boolean entry exists and get its value then
		/// </summary>
		/// <param name="section">Section containing the entry</param>
		/// <param name="entry">Entry to check</param>
		/// <param name="defaultValue">Value to return if the entry doesn't exist</param>
		public static bool ReadBool(string section, string entry, bool defaultValue)
		{
			// A missing or empty entry gives the default. Any other text except "true", such as
			// "True" or "yes", gives false.
			string value = ReadString(section, entry, String.Empty);
			// Entry doesn't exist
			if (value == String.Empty)
			{
				return defaultValue;
			}

			// Either it is true
			if (value == IniFile.TRUE)
			{
				return true;
			}

			// Or it is false
			return false;
		}
		
		/// <summary>
		/// Write a boolean to a key. New ini-files will be created and new sections and entries are appended
		/// at the end of the ini-file.
		/// </summary>
		/// <param name="section">Section to changed</param>
		/// <param name="entry">Entry to changed</param>
		public static void WriteBool(string section, string entry, bool newValue)
		{
			if (newValue)
			{
				WriteString(section, entry, TRUE);
			}
			else
			{
				WriteString(section, entry, FALSE);
			}
		}
		
		/// <summary>
		/// Check whether a double entry exists and get its value then
		/// </summary>
		/// <param name="section">Section containing the entry</param>
		/// <param name="entry">Entry to check</param>
		/// <param name="defaultValue">Value to return if the entry doesn't exist</param>
		public static double ReadDouble(string section, string entry, double defaultValue)
		{
			try
			{
				// Reading and writing both use the current culture's number format.
				return Convert.ToDouble(ReadString(section, entry, Convert.ToString(defaultValue)));
			}
			catch (Exception)
			{
				return defaultValue;
			}
		}
		
		/// <summary>
		/// Write a double to a key. New ini-files will be created and new sections and entries are appended
		/// at the end of the ini-file.
		/// </summary>
		/// <param name="section">Section to changed</param>
		/// <param name="entry">Entry to changed</param>
		public static void WriteDouble(string section, string entry, double newValue)
		{
			WriteString(section, entry, Convert.ToString(newValue));
		}

		/// <summary>
		/// Checks whether a specified section exists in the ini-file.
		/// </summary>
		/// <param name="section">Section to check</param>
		public static bool TestForSection(string section)
		{
			if (! initialised)
			{
				return false;
			}

			if (xmlDocument == null)
			{
				return false;
			}

			if (xmlDocument.DocumentElement.SelectSingleNode(GetSectionPath(section)) == null)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		///  Deletes a section if it exists
		/// </summary>
		public static bool DeleteSection(string section)
		{
			if (! initialised)
			{
				return false;
			}

			if (xmlDocument == null)
			{
				return false;
			}

			// Just a short cut
			XmlElement documentRootElement = xmlDocument.DocumentElement;

			// Get the section element
			XmlNode sectionElement = documentRootElement.SelectSingleNode(GetSectionPath(section));

			if (sectionElement != null)
			{
				documentRootElement.RemoveChild(sectionElement);
				dirty = true;
			}

			// Returns true whether or not the section existed, and false only when no file is
			// loaded.
			return true;
		}

		/// <summary>
		/// Get an xml path to a section with name section
		/// </summary>
		private static string GetSectionPath(string section)
		{
			// For example, "startup" gives section[@name="startup"]. Names match case-sensitively
			// and must not contain a double quote.
			return SECTION + @"[@name=""" + section + @"""]";
		}

		/// <summary>
		/// Get an xml path to an entry with name entry
		/// </summary>
		private static string GetEntryPath(string entry)
		{
			return ENTRY + @"[@name=""" + entry + @"""]";
		}

		#endregion
	}
}
