/*
 * Drives the window's view model directly. It covers dismissing and clearing notifications, Show
 * files handing the base folder to xdg-open, settings saved and loaded back, and the applications
 * menu entry being added, removed, repointed after the AppImage moves, and reported when it cannot
 * be made. Tests that change shared state restore it in finally blocks, since every test uses the
 * one fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using DragonDrop.Locale;
using DragonDrop.Models.Settings;
using DragonDrop.Modules.FileSystem;
using DragonDrop.Modules.Linux;
using DragonDrop.Modules.Settings;
using Xunit;

namespace DragonDrop.Tests;

public class WindowTests
{
	[AvaloniaFact]
	public void Notifications_DismissOneRow_ThenClearAll()
	{
		var viewModel = AppFixture.ViewModel;
		// An empty sender name gives the Received wording, and a named sender gives the sent
		// wording.
		viewModel.ShowFileReceivedNotification("one.gcode", "Slicer");
		viewModel.ShowFileReceivedNotification("two.gcode", "");
		var one = viewModel.FileNotifications.Single(n => n.Message == "Slicer sent one.gcode");

		// DismissCommand takes the notification itself as its parameter and removes only that row.
		one.DismissCommand.Execute(one);

		Assert.DoesNotContain(one, viewModel.FileNotifications);
		Assert.Contains(viewModel.FileNotifications, n => n.Message == "Received two.gcode");
		viewModel.ClearAllNotificationsCmd.Execute(null);
		Assert.Empty(viewModel.FileNotifications);
	}

	[AvaloniaFact]
	public async Task ShowFiles_HandsBaseFolderToOpener_UnlessMissing()
	{
		var viewModel = AppFixture.ViewModel;
		// A shell script named xdg-open, placed first on PATH, writes its first argument to a
		// record file so the test can see what was opened.
		var bin = Directory.CreateDirectory(Path.Combine(AppFixture.Root, "bin")).FullName;
		var record = Path.Combine(bin, "opened");
		var opener = Path.Combine(bin, "xdg-open");
		// Writing to a .tmp file and then renaming it makes the record appear complete, so the
		// polling loop never reads half a path.
		File.WriteAllText(opener, $"#!/bin/sh\nprintf '%s' \"$1\" > '{record}.tmp' && mv '{record}.tmp' '{record}'\n");
		// The script needs the execute bit before it can be found and run through PATH.
		File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		var path = Environment.GetEnvironmentVariable("PATH");
		Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
		try
		{
			viewModel.ShowFilesCmd.Execute(null);
			var clock = Stopwatch.StartNew();
			// Polls every 50 ms for up to ten seconds for the script's record.
			while (!File.Exists(record) && clock.Elapsed < TimeSpan.FromSeconds(10))
				await Task.Delay(50);
			Assert.Equal(AppFixture.BaseFolder, File.ReadAllText(record));

			File.Delete(record);
			// With a base folder that does not exist, no opener may run; the one-second wait gives
			// any launch time to show up before absence is asserted.
			viewModel.BaseFolder = Path.Combine(AppFixture.BaseFolder, "missing");
			viewModel.ShowFilesCmd.Execute(null);
			await Task.Delay(1000);
			Assert.False(File.Exists(record));
		}
		finally
		{
			// Restoring the base folder and PATH keeps later tests on the fixture's folder and the
			// real opener.
			viewModel.BaseFolder = AppFixture.BaseFolder;
			Environment.SetEnvironmentVariable("PATH", path);
		}
	}

	[AvaloniaFact]
	public void Settings_SavedAreLoadedBack_MissingOrEmptyFileIsNot()
	{
		_ = AppFixture.ViewModel;
		var file = Path.Combine(SpecialPaths.PreferencesPath, "settings.json");
		// saved keeps a reference to the model that was just saved, so it still holds the expected
		// values after the swap below.
		var saved = Settings.SettingsModel;
		saved.WindowWidth = 420;
		saved.WindowHeight = 480;
		Assert.True(Settings.SaveSettings());

		// Replacing the model with defaults proves the values that load back come from the file.
		Settings.SettingsModel = new SettingsModel();
		Assert.True(Settings.LoadSettings());
		Assert.Equal((saved.ReceiverName, saved.BaseFolder, 420, 480, saved.SecurityCode),
			(Settings.SettingsModel.ReceiverName, Settings.SettingsModel.BaseFolder, Settings.SettingsModel.WindowWidth,
				Settings.SettingsModel.WindowHeight, Settings.SettingsModel.SecurityCode));

		// A missing file and an empty file both make LoadSettings return false; saving again
		// rewrites the file for later tests.
		File.Delete(file);
		Assert.False(Settings.LoadSettings());
		File.WriteAllText(file, "");
		Assert.False(Settings.LoadSettings());
		Assert.True(Settings.SaveSettings());
	}

	[AvaloniaFact]
	public void DesktopIntegration_AddRemoveRepointAndFail()
	{
		var viewModel = AppFixture.ViewModel;
		// The entry and icon paths follow the XDG layout under the fixture's data home.
		var entry = Path.Combine(AppFixture.DataHome, "applications", DesktopIntegration.DesktopId + ".desktop");
		var icon = Path.Combine(AppFixture.DataHome, "icons", "hicolor", "256x256", "apps", DesktopIntegration.DesktopId + ".png");
		Assert.True(viewModel.IsAppImage);
		Assert.True(viewModel.ShowDesktopIntegrationOffer);

		viewModel.AcceptDesktopIntegrationCmd.Execute(null);
		// Exec holds the AppImage path in quotes with each % doubled, as the desktop entry format
		// escapes it.
		Assert.Contains($"Exec=\"{AppFixture.AppImage.Replace("%", "%%")}\"\n", File.ReadAllText(entry));
		Assert.True(File.Exists(icon));
		Assert.False(viewModel.ShowDesktopIntegrationOffer);
		Assert.True(Settings.SettingsModel.DesktopIntegrationOffered);
		Assert.Equal(LocaleUI.TextRemoveFromApplicationsMenu, viewModel.DesktopIntegrationMenuText);

		// Toggling removes both files and flips the menu text; toggling again adds them back
		// before the move.
		viewModel.ToggleDesktopIntegrationCmd.Execute(null);
		Assert.False(File.Exists(entry));
		Assert.False(File.Exists(icon));
		Assert.Equal(LocaleUI.TextAddToApplicationsMenu, viewModel.DesktopIntegrationMenuText);

		viewModel.ToggleDesktopIntegrationCmd.Execute(null);
		var moved = Path.Combine(AppFixture.Root, "moved.AppImage");
		File.WriteAllText(moved, "");
		Environment.SetEnvironmentVariable("APPIMAGE", moved);
		try
		{
			// RepointIfMoved rewrites Exec to the new APPIMAGE path; this name has no percent
			// sign, so no escaping shows.
			DesktopIntegration.RepointIfMoved();
			Assert.Contains($"Exec=\"{moved}\"\n", File.ReadAllText(entry));

			// Pointing APPIMAGE at a file that does not exist makes acceptance fail, and the
			// failure is reported as a notification without throwing.
			Environment.SetEnvironmentVariable("APPIMAGE", Path.Combine(AppFixture.Root, "gone.AppImage"));
			viewModel.AcceptDesktopIntegrationCmd.Execute(null);
			Assert.Contains(viewModel.FileNotifications, n => n.Message == LocaleUI.TextDesktopIntegrationFailed);
		}
		finally
		{
			// Restoring APPIMAGE keeps later tests on the fixture's existing file.
			Environment.SetEnvironmentVariable("APPIMAGE", AppFixture.AppImage);
		}
	}
}
