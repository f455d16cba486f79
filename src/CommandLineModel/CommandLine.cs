using System;
using System.Collections.Specialized;

namespace MelreRen.CommandLineModel
{
	/// <summary>
	/// Class to encapsulate command line usage.
	/// </summary>
	public class CommandLine
	{
		#region Fields
		/// <summary>
		/// Parameter to pass environment to the application. ENVIRMONMENT variables aren't used because they 
		/// can't be cleared.
		/// 
		/// No not add spaces
		/// </summary>
		public const string PARAM_ENV = @"env";

		/// <summary>
		/// Parameter to determine if database should be deleted at start-up
		/// </summary>
		public const string DELETE_DATABASE = @"deleteDatabase";

		/// <summary>
		/// Parameter to determine if language should be changed
		/// </summary>
		public const string LANGUAGE = @"language";

		/// <summary>
		/// Hashmap of all found entries, parameter values are values, parameter names are keys
		/// </summary>
		private static StringDictionary dictionary = new StringDictionary();
		#endregion

		#region Construction

		#endregion

		#region Properties
		#endregion

		#region Methods

		/// <summary>
		/// Parses the command line passed in for useful information
		/// </summary>
		/// <param name="args">Argument list passed in on command line</param>
		public static void Process(string[] args)
		{
			// Clear out the dictionary
			dictionary.Clear();

			// Anybody home?
			if (args == null)
			{
				// With no arguments the dictionary stays empty, so every lookup returns null.
				return;
			}
			string key, value;

			// Only arguments starting with '/' count. "/env:test" gives env = test,
			// "/deleteDatabase" gives an empty value, and "/" or "/:x" is dropped.
			foreach (string s in args)
			{
				// Check it's a valid parameter string
				if ((s.Length == 0) || s[0] != '/')
				{
					// No so doesn't meet our stringent requirements so continue with next parameter
					continue;
				}

				// Only the first colon splits, so "/env:a:b" gives the value a:b.
				int separatorIndex = s.IndexOf(':');
				if (separatorIndex < 0)
				{
					key = s;
					value = String.Empty;
				}
				else
				{
					key = s.Substring(0, separatorIndex);
					if (separatorIndex < s.Length - 1)
					{
						value = s.Substring(separatorIndex + 1, s.Length - 1 - separatorIndex);
					}
					else
					{
						value = String.Empty;
					}
				}

				// Strip the separator
				if (key.Length > 1)
				{
					key = key.Substring(1, key.Length - 1);
				}
				else
				{
					key = String.Empty;
				}

				// Only create valid keys
				if (key != String.Empty)
				{
					// A repeated switch replaces the earlier one. StringDictionary keys ignore
					// case, so "/ENV" matches "env".
					if (dictionary.ContainsKey(key))
					{
						dictionary.Remove(key);
					}
					dictionary.Add(key, value);
				}
			}
		}

		/// <summary>
		/// Get the value for a specified command-line parameter
		/// </summary>
		/// <param name="key"></param>
		/// <returns>value of parameter or NULL if doesn't exist</returns>
		public static string GetParameter(string key)
		{
			// A StringDictionary returns null if the key isn't found
			return dictionary[key];
		}

		/// <summary>
		/// See if a parameter exists
		/// </summary>
		/// <param name="key"></param>
		/// <returns>true if key exists, false if it doesn't</returns>
		public static bool ParameterExists(string key)
		{
			// A StringDictionary returns null if the key isn't found
			return dictionary[key] != null;
		}
		#endregion
	}
}
