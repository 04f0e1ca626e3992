/*
 * Holds an uploaded file whose content arrives base64-encoded, together with its name, a
 * slash-separated relative location and an expected hash. GetLocation builds the target path under
 * a base folder and throws if that path leads outside it. WriteGcode decodes the content into a
 * new file at that path. HashMatches then re-reads the file and compares its MD5 hex digest with
 * the received hash. Call both with the same base folder and subfolder flag so they resolve the
 * same path.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using DragonDrop.Modules.Settings;
using System.ComponentModel.DataAnnotations;

namespace DragonDrop.Models.FileManagement;

internal class ReceivedFile
{
	[Required] private string _name { get; set; }

	[Required] private string _location { get; set; }
	[Required] private string _content { get; set; }
	[Required] public string ReceivedHash { get; set; }

	public ReceivedFile(string name, string location, string content, string receivedHash)
	{
		_name = name;
		_location = location;
		_content = content;
		ReceivedHash = receivedHash;
	}

	public string Name { get { return _name; } }

	/// <summary>
	/// With createSubdirs false or an empty location, the file goes directly into basefolder.
	/// Otherwise a location of "a/b" and a name of "x.gcode" become basefolder/a/b/x.gcode, with
	/// each segment joined using the platform separator.
	/// </summary>
	public string GetLocation(string basefolder, bool createSubdirs)
	{
		if (createSubdirs)
		{
			if (_location.Length > 0)
			{
				if (_location.Contains(_folder_sep))
				{
					var splitLocation = _location.Split(_folder_sep);
					var directory = Path.Combine(basefolder, splitLocation[0]);
					for (int i = 1; i < splitLocation.Length; i++)
					{
						directory = Path.Combine(directory, splitLocation[i]);
					}
					directory = Path.Combine(directory, _name);
					return InsideBaseFolder(basefolder, directory);
				}
				return InsideBaseFolder(basefolder, Path.Combine(
						basefolder,
						_location,
						_name));

			}
			else
			{
				return InsideBaseFolder(basefolder, Path.Combine(basefolder, _name));
			}
		}
		else
		{
			return InsideBaseFolder(basefolder, Path.Combine(basefolder, _name));
		}
	}

	/// <summary>
	/// Returns the location if it lies inside the base folder; a name or location that leads
	/// out of it (parent-directory segments, a rooted path) throws.
	/// </summary>
	private static string InsideBaseFolder(string basefolder, string location)
	{
		if (!Modules.Network.RestAPI.IsInsideFolder(basefolder, location))
		{
			throw new UnauthorizedAccessException($"{location} is outside the base folder {basefolder}.");
		}
		return location;
	}

	public string Content { get { return _content; } }

	public bool WriteGcode(string basefolder, bool createSubfolders)
	{
		if (basefolder.Length == 0)
		{
			return false;
		}
		var created = false;
		try
		{
			// FileMode.CreateNew throws if the target already exists, so an existing file is not
			// overwritten. Because created is set only after the stream opens, the cleanup below
			// deletes only a file this call made.
			using var file = new FileStream(GetLocation(basefolder, createSubfolders), FileMode.CreateNew);
			created = true;
			if (file == null)
			{
				return false;
			}

			// Invalid base64 throws here after the file has been created, so the catch removes the
			// empty file.
			byte[] bytes = Convert.FromBase64String(_content);
			file.Write(bytes, 0, bytes.Length);
			file.Close();
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
			if (!created)
			{
				return false;
			}
			try
			{
				File.Delete(GetLocation(basefolder, createSubfolders));
			}
			catch (Exception e2)
			{
				Console.WriteLine("Error trying to delete the file:\n" + e2.Message);
			}

			return false;
		}

		return true;
	}

	public bool HashMatches(string basefolder, bool createSubDirs)
	{
		try
		{
			using var file = new FileStream(GetLocation(basefolder, createSubDirs), FileMode.Open);
			int read;

			using MD5 md5 = MD5.Create();
			byte[] buffer = new byte[8192];

			while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
			{
				md5.TransformBlock(buffer, 0, read, buffer, 0);
			}

			// The empty final block completes the MD5 computation so that Hash is populated.
			md5.TransformFinalBlock(buffer, 0, 0);

			var buf = md5.Hash;
			if (buf == null)
			{
				return false;
			}
			else
			{
				// ToHexString produces uppercase, so the comparison ignores case and a lowercase
				// received hash still matches.
				return string.Equals(Convert.ToHexString(buf), ReceivedHash, StringComparison.OrdinalIgnoreCase);
			}
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
			return false;
		}
	}

	/// <summary>
	/// Received locations use this separator on every platform; GetLocation splits on it.
	/// </summary>
	private static char _folder_sep = '/';
}
