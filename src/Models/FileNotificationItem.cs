/*
 * Carries the text of one received-file notice and the command that dismisses it. Both are fixed
 * at construction.
 */
using System.Windows.Input;
using ReactiveUI;

namespace DragonDrop.Models;

/// <summary>One row in the received-files overlay.</summary>
public class FileNotificationItem : ReactiveObject
{
	public FileNotificationItem(string message, ICommand dismissCommand)
	{
		Message = message;
		DismissCommand = dismissCommand;
	}

	public string Message { get; }

	public ICommand DismissCommand { get; }
}
