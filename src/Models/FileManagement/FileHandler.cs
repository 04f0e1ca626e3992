using DragonDrop.Modules.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DragonDrop.Models.FileManagement;

internal class FileHandler
{
	private readonly string _basepath;
	public FileHandler(string basePath)
	{
		if (basePath == null)
		{
			throw new ArgumentNullException(nameof(basePath));
		}
		_basepath = basePath;
	}

	/// <summary>
	/// Gets all files from the folder specified as base folder in settingsfile, including subfolders.
	/// </summary>
	public string[] GetFiles()
	{
		List<string> buffer = new ();
		buffer.AddRange(GetFilesInDirectory(_basepath));

		return buffer.ToArray();
	}

	/// <summary>
	/// Gets all files from the specified folder, including subfolders.
	/// </summary>
	private List<string> GetFilesInDirectory(string directoryPath)
	{
		return Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories).ToList();
	}

	public List<DragonFile> GetDragonFiles()
	{
		List<DragonFile> buffer = new List<DragonFile>();

		foreach (var file in GetFiles())
		{
			DragonFile df = new DragonFile();

			df.Name = Path.GetFileName(file);
			var fpath = Path.GetDirectoryName(file) ?? string.Empty;

			var relativeFilePath = Path.GetRelativePath(_basepath, fpath);
			df.Path = relativeFilePath == "."
				? string.Empty
				: $"{relativeFilePath}{Path.DirectorySeparatorChar}";

			try
			{
				df.Size = new FileInfo(file).Length;
			}
			catch (Exception)
			{
				// Size is only advisory; a file that cannot be stat'd is still listed.
			}

			buffer.Add(df);
		}

		return buffer;
	}
}
