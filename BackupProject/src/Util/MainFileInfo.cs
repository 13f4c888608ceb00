/*
 * Holds a path string paired with a long version number, both changeable after construction.
 */
using System;
using System.IO;

namespace BackupProject.Util
{
	public class MainFileInfo
	{
		public MainFileInfo(string path, 
			long version)
		{
			Path = path;
			Version = version;
		}

		public string Path { get; set; }
		public long Version { get; set; }

	}
}
