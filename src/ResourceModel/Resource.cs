using System.Drawing;
using System.IO;
using System.Reflection;

namespace MelreRen.ResourceModel
{
	/// <summary>
	/// Images embedded in the main assembly, named from the root namespace, e.g.
	/// "Bitmaps.QuestionMark_64x64.gif".
	/// </summary>
	public class Resource
	{
		#region Methods

		/// <summary>
		/// Get an embedded bitmap
		/// </summary>
		/// <returns>the bitmap or NULL if it doesn't exist</returns>
		public static Bitmap GetBitmap(string name)
		{
			Stream stream = GetStream(name);

			return (stream == null) ? null : new Bitmap(stream);
		}

		/// <summary>
		/// Get an embedded icon
		/// </summary>
		/// <returns>the icon or NULL if it doesn't exist</returns>
		public static Icon GetIcon(string name)
		{
			Stream stream = GetStream(name);

			return (stream == null) ? null : new Icon(stream);
		}

		private static Stream GetStream(string name)
		{
			Assembly assembly = typeof(Resource).Assembly;

			return assembly.GetManifestResourceStream(typeof(Resource).Namespace.Split('.')[0] + "." + name);
		}

		#endregion
	}
}
