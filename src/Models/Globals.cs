using Avalonia.Controls;

namespace DragonDrop.Models;

/// <summary>The main window, for the view model's dialogs.</summary>
public static class Globals
{
	public static Window? winMain;
	public static bool winMainInit;
}
