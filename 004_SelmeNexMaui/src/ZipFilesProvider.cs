using System.Collections.Generic;
using System.IO;

namespace SelmeNex.Maui
{
	/// <summary>
	/// The ".meta" file that a test package may ship beside a file without an extension.
	/// </summary>
	public static class ZipFilesProvider
	{
		public class MetaFileInfo
		{
			/// <summary>Headers added to the response for the file.</summary>
			public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

			/// <summary>Maps a request's query string to the suffix of the file variant served for it.</summary>
			public Dictionary<string, string> Queries { get; set; } = new Dictionary<string, string>();
		}

		/// <summary>
		/// Reads "file.meta"; null when there is none.
		/// </summary>
		public static MetaFileInfo GetMetaFile(string file)
		{
			return File.Exists(file + ".meta") ? LocalDirFileProvider.GetMetaFile(file) : null;
		}
	}
}
