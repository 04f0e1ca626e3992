/*
 * Supplies the application name and folder locations, and rewrites paths that use the other
 * platform's separator.
 */
using System;
using System.IO;

namespace DragonDrop.Modules.FileSystem;

public static class SpecialPaths
{
	public static string ParentApplicationName { get; } = "DragonDrop";
	public static string NotPathSeparator { get; } = Path.DirectorySeparatorChar.ToString() == "/" ? "\\" : "/";
	public static string PreferencesPath { get; } =
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ParentApplicationName);

	public static string ApplicationPath { get; } = AppContext.BaseDirectory;

	public static string ValidatePlatformPath(string path)
	{
		// On Windows "a/b" becomes "a\b", and elsewhere "a\b" becomes "a/b".
		return path.Replace(NotPathSeparator, Path.DirectorySeparatorChar.ToString());
	}
}
