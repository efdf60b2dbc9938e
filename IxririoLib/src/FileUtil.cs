/*
 * Deletes files directly in a folder, not in its subfolders, that were last written more than n
 * days ago; with n = 7, a file written 8 days ago is removed.
 */
using System;
using System.IO;

namespace Ixririo.Lib
{
	public class FileUtil
	{

		public static void DeleteFilesBefore(String pathDir, int n)
		{
			if (!Directory.Exists(pathDir))
				return;

			var fileNames = Directory.GetFiles(pathDir);
			var dtNow = DateTime.Now;
			foreach (var fileName in fileNames) {
				// n日過ぎたら消す
				if (File.GetLastWriteTime(fileName).AddDays(n) < dtNow)
					File.Delete(fileName);
			}
		}

	}
}
