using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Avalonia.Platform;

namespace DragonDrop.Modules.Linux;

/// <summary>
/// Keeps the AppImage in the desktop's application menu on Linux.
/// Only meaningful when launched from an AppImage, where the environment points at the running
/// file so the menu entry can relaunch this exact version.
/// </summary>
public static class DesktopIntegration
{
	public const string DesktopId = "dragondrop";

	private const string IconResource = "avares://DragonDrop/Assets/dragondrop-256.png";

	/// <summary>The AppImage this process runs from, or null when not running as one.</summary>
	public static string? AppImagePath
	{
		get
		{
			if (!OperatingSystem.IsLinux())
			{
				return null;
			}

			var path = Environment.GetEnvironmentVariable("APPIMAGE");
			return string.IsNullOrEmpty(path) || !File.Exists(path) ? null : path;
		}
	}

	public static bool IsAvailable => AppImagePath is not null;

	private static string DataHome
	{
		get
		{
			var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			return !string.IsNullOrEmpty(dataHome) && Path.IsPathRooted(dataHome)
				? dataHome
				: Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
					".local", "share");
		}
	}

	private static string ApplicationsDir => Path.Combine(DataHome, "applications");
	private static string DesktopFilePath => Path.Combine(ApplicationsDir, DesktopId + ".desktop");
	private static string HicolorDir => Path.Combine(DataHome, "icons", "hicolor");
	private static string IconPath => Path.Combine(
		HicolorDir, "256x256", "apps", DesktopId + ".png");

	public static bool IsInstalled => File.Exists(DesktopFilePath);

	public static bool Install()
	{
		var appImage = AppImagePath;
		if (appImage is null)
		{
			return false;
		}

		try
		{
			Directory.CreateDirectory(ApplicationsDir);
			Directory.CreateDirectory(Path.GetDirectoryName(IconPath)!);

			using (var resource = AssetLoader.Open(new Uri(IconResource)))
			using (var icon = File.Create(IconPath))
			{
				resource.CopyTo(icon);
			}

			// Replace the entry in one move, so a launcher polling the file never
			// reads it half-written.
			var scratch = DesktopFilePath + ".tmp";
			File.WriteAllText(scratch, DesktopEntry(appImage), new UTF8Encoding(false));
			File.Move(scratch, DesktopFilePath, overwrite: true);

			Refresh();
			return true;
		}
		catch (Exception exception)
		{
			Console.WriteLine($"Desktop integration: could not add the menu entry: {exception}");
			return false;
		}
	}

	public static bool Remove()
	{
		try
		{
			if (File.Exists(DesktopFilePath))
			{
				File.Delete(DesktopFilePath);
			}
			if (File.Exists(IconPath))
			{
				File.Delete(IconPath);
			}

			Refresh();
			return true;
		}
		catch (Exception exception)
		{
			Console.WriteLine($"Desktop integration: could not remove the menu entry: {exception}");
			return false;
		}
	}

	/// <summary>
	/// Repoints the entry when the AppImage has been moved since it was registered.
	/// </summary>
	public static void RepointIfMoved()
	{
		var appImage = AppImagePath;
		if (appImage is null || !IsInstalled)
		{
			return;
		}

		try
		{
			if (File.ReadAllText(DesktopFilePath) != DesktopEntry(appImage))
			{
				Install();
			}
		}
		catch (Exception exception)
		{
			Console.WriteLine($"Desktop integration: could not check the menu entry: {exception}");
		}
	}

	private static string DesktopEntry(string appImage) =>
		string.Join("\n",
			"[Desktop Entry]",
			"Type=Application",
			"Name=DragonDrop",
			"Comment=Cross-platform file transfer application",
			$"Exec={QuoteExecArg(appImage)}",
			$"TryExec={EscapeValue(appImage)}",
			"Icon=" + DesktopId,
			"Terminal=false",
			"Categories=Utility;Network;FileTransfer;",
			"StartupWMClass=" + DesktopId,
			"");

	/// <summary>
	/// Quotes an argument for an Exec line per the Desktop Entry spec, where `%` is the field code
	/// marker, so a literal percent is written `%%`.
	/// </summary>
	private static string QuoteExecArg(string arg)
	{
		var quoted = new StringBuilder("\"");
		foreach (var c in arg)
		{
			if (c is '"' or '$' or '`' or '\\')
			{
				quoted.Append('\\');
			}
			quoted.Append(c);
		}
		quoted.Append('"');
		return EscapeValue(quoted.ToString()).Replace("%", "%%");
	}

	private static string EscapeValue(string value) =>
		value.Replace("\\", "\\\\")
			.Replace("\n", "\\n")
			.Replace("\t", "\\t")
			.Replace("\r", "\\r");

	/// <summary>
	/// Tells the desktop the menu changed; best effort, as not every environment ships the tool.
	/// </summary>
	private static void Refresh()
	{
		try
		{
			// Some launchers only rescan icon directories whose modification time has advanced.
			Directory.SetLastWriteTimeUtc(HicolorDir, DateTime.UtcNow);
		}
		catch
		{
		}

		TryRun("update-desktop-database", ApplicationsDir);
	}

	private static void TryRun(string program, string argument)
	{
		try
		{
			var info = new ProcessStartInfo(program)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			info.ArgumentList.Add(argument);
			using var process = Process.Start(info);
			process?.WaitForExit(5000);
		}
		catch
		{
		}
	}
}
