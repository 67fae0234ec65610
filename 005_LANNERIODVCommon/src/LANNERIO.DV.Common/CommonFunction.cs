/*
 * Helpers that reduce a path to a comparable upper-case file name and that read a file from disk.
 * When no file exists at the path, the reads fall back to an embedded resource with that name.
 * ConfigStruct uses GetNormalizedFileName before parsing a name, and LoadFile to fill its data.
 */
using System;
using System.Reflection;
using System.IO;

namespace LANNERIO.DV.Common
{
	public static class CommonFunction
	{
		public static string GetNormalizedFileName(string pathFileName)
		{
			// A non-blank rooted path is cut to its bare file name. Relative or blank input is
			// searched instead for a product number written as four digits. For example, if a
			// product number formats as "0123", then "cfg/0123xx001.ccf" becomes "0123XX001.CCF".
			// The first match in enum value order wins, and input without a match is only
			// upper-cased.
			if (!(string.IsNullOrWhiteSpace(pathFileName) || !Path.IsPathRooted(pathFileName))) 
			{
				return Path.GetFileName(pathFileName).ToUpper();
			}
			foreach (ProductNumbers pn in Enum.GetValues(typeof(ProductNumbers)))
			{

				int idx = pathFileName.IndexOf(((ushort)pn).ToString("0000"));

				if (idx != -1)
				{
					return pathFileName.Substring(idx).ToUpper();
				}
			}
			return pathFileName.ToUpper();
		}

		public static byte[] LoadFile(string fileName)
		{

			if (File.Exists(fileName))
			{
				return File.ReadAllBytes(fileName);
			}
			else
			{
				byte[] data;

				using (StreamReader sr = new StreamReader(Assembly.GetEntryAssembly().GetManifestResourceStream(fileName)))
				{
					data = new byte[sr.BaseStream.Length];
					sr.BaseStream.Read(data, 0, (int)sr.BaseStream.Length);
				}
				return data;
			}


		}


		public static string[] ReadAllLines(string fileName)
		{

			if (File.Exists(fileName))
			{
				return File.ReadAllLines(fileName);
			}
			else
			{
				string[] lines;

				// Unlike LoadFile, which looks in the entry assembly, this looks in the assembly
				// holding this code. Blank lines are dropped by RemoveEmptyEntries.
				using (StreamReader sr = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName)))
				{
					lines = sr.ReadToEnd().Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);
				}

				return lines;
			}


		}

	}
}
