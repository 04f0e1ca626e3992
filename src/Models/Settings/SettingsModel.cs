/*
 * Holds the user settings and their defaults. The base folder defaults to C:\ on Windows and to
 * the user's home folder elsewhere.
 */
using System;

namespace DragonDrop.Models.Settings;

public class SettingsModel
{
	public string ReceiverName { get; set; } = "DragonDrop";
	public string BaseFolder { get; set; } = OperatingSystem.IsWindows() ? "C:\\" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
	public bool CreateSubfolders { get; set; } = true;
	public int WindowWidth { get; set; } = 310;
	public int WindowHeight { get; set; } = 300;
	public DateTime SaveTimestamp { get; set; } = DateTime.Now;
	/// <summary>
	/// Takes the first six hex digits of a new GUID. The REST token check parses this code as
	/// hexadecimal.
	/// </summary>
	public string SecurityCode { get; set; } = Guid.NewGuid().ToString("N")[..6];
	public bool RegisteredNetsh { get; set; }
	public bool DesktopIntegrationOffered { get; set; }
}
