/*
 * Tests the receiver's network side against the shared fixture. It covers UDP discovery, the link
 * and check handshake that shows and hides the security code, uploads with their headers, the
 * listing, and refused uploads. It also follows a receiver name edited in the view model through
 * to settings.json, /info and discovery. Each test touches AppFixture.ViewModel first, which runs
 * the fixture's static constructor so the app exists before any request.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DragonDrop.Modules.FileSystem;
using DragonDrop.Modules.Settings;
using Xunit;

namespace DragonDrop.Tests;

public class NetworkTests
{
	[AvaloniaFact]
	public async Task Discovery_AnswersWithReceiverName()
	{
		// The discard only forces the fixture's static constructor to run, so the receiver is up
		// before the datagram is sent.
		_ = AppFixture.ViewModel;

		// The discovery answer is the receiver name followed by exactly one newline.
		Assert.Equal(Settings.SettingsModel.ReceiverName + "\n", await AppFixture.Discover());
	}

	[AvaloniaFact]
	public async Task LinkShowsCode_CheckWithTokenHidesIt()
	{
		var viewModel = AppFixture.ViewModel;

		// POST /link with an empty body answers {} and shows the security code at once,
		// upper-cased after a fixed label.
		var link = await AppFixture.Send(HttpMethod.Post, "link", body: []);
		Assert.Equal("{}", await link.Content.ReadAsStringAsync());
		Assert.True(viewModel.ShowSecurityCode);
		Assert.Equal("Security code: " + Settings.SettingsModel.SecurityCode.ToUpperInvariant(), viewModel.SecurityCode);

		// A token built from the code plus one is refused with 400, and a missing token gets 401;
		// RunJobs then drains posted work so the check proves neither request hid the code.
		Assert.Equal(HttpStatusCode.BadRequest, (await AppFixture.Send(HttpMethod.Get, "check", AppFixture.Token(1))).StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, (await AppFixture.Send(HttpMethod.Get, "check")).StatusCode);
		Dispatcher.UIThread.RunJobs();
		Assert.True(viewModel.ShowSecurityCode);

		// Only the exact token answers {}, and the code is hidden once the dispatched work has
		// run.
		var check = await AppFixture.Send(HttpMethod.Get, "check", AppFixture.Token());
		Assert.Equal("{}", await check.Content.ReadAsStringAsync());
		Dispatcher.UIThread.RunJobs();
		Assert.False(viewModel.ShowSecurityCode);

		// Linking again shows the code, and the hide command clears it in the view model with no
		// request.
		await AppFixture.Send(HttpMethod.Post, "link", body: []);
		Assert.True(viewModel.ShowSecurityCode);
		viewModel.HideSecurityCodeCmd.Execute(null);
		Assert.False(viewModel.ShowSecurityCode);
	}

	/// <summary>
	/// Sends Name, Extension gcode and Hash, by default the upper-case hex MD5 of the body, adds
	/// Path and Application only when they are given, and always uses today's token.
	/// </summary>
	private static Task<HttpResponseMessage> Upload(byte[] body, string name, string? path = null, string? application = null,
		string? hash = null)
	{
		var headers = new[] { ("Name", name), ("Extension", "gcode"), ("Hash", hash ?? Convert.ToHexString(MD5.HashData(body))) }
			.Concat(path == null ? [] : [("Path", path)])
			.Concat(application == null ? [] : [("Application", application)]);
		return AppFixture.Send(HttpMethod.Post, "upload", AppFixture.Token(), body, headers.ToArray());
	}

	[AvaloniaFact]
	public async Task Uploads_LandUnderBaseFolder_AndAreListed()
	{
		var viewModel = AppFixture.ViewModel;
		var baseFolder = AppFixture.BaseFolder;
		var sep = Path.DirectorySeparatorChar;
		byte[] first = Encoding.UTF8.GetBytes("G28\nG1 X10\n"), second = Encoding.UTF8.GetBytes("M104 S200\n");

		// A Path of a/b stores the file in nested folders, and an Application name makes the
		// notification say who sent the file instead of Received.
		Assert.Equal(HttpStatusCode.OK, (await Upload(first, "part", "a/b", "Slicer")).StatusCode);
		Assert.Equal(HttpStatusCode.OK, (await Upload(second, "plain")).StatusCode);
		// Notifications are posted to the UI thread, so RunJobs lets them land before the list is
		// read.
		Dispatcher.UIThread.RunJobs();

		Assert.Equal(first, File.ReadAllBytes(Path.Combine(baseFolder, "a", "b", "part.gcode")));
		Assert.Equal(second, File.ReadAllBytes(Path.Combine(baseFolder, "plain.gcode")));
		var messages = viewModel.FileNotifications.Select(n => n.Message).ToList();
		Assert.Contains("Slicer sent part.gcode", messages);
		Assert.Contains("Received plain.gcode", messages);

		var list = await AppFixture.Send(HttpMethod.Get, "list", AppFixture.Token());
		// Each listed entry has a Name, a Path relative to the base folder that ends in a
		// separator or is empty at the root, and a Size in bytes.
		var files = JsonDocument.Parse(await list.Content.ReadAsStringAsync()).RootElement.GetProperty("files")
			.EnumerateArray()
			.Select(f => (f.GetProperty("Name").GetString(), f.GetProperty("Path").GetString(), f.GetProperty("Size").GetInt64()))
			.ToList();
		Assert.Contains(("part.gcode", $"a{sep}b{sep}", (long)first.Length), files);
		Assert.Contains(("plain.gcode", "", (long)second.Length), files);

		// Uploading again to a file that already exists is refused with 403.
		Assert.Equal(HttpStatusCode.Forbidden, (await Upload(first, "part", "a/b")).StatusCode);
		// A hash that does not match the body gets 400 and leaves no file, and a Path that climbs
		// out with .. gets 400 without creating the folder.
		Assert.Equal(HttpStatusCode.BadRequest, (await Upload(first, "wrong", hash: "00")).StatusCode);
		Assert.False(File.Exists(Path.Combine(baseFolder, "wrong.gcode")));
		Assert.Equal(HttpStatusCode.BadRequest, (await Upload(first, "escape", "../outside")).StatusCode);
		Assert.False(Directory.Exists(Path.Combine(baseFolder, "..", "outside")));
	}

	[AvaloniaFact]
	public async Task ReceiverName_EditedInWindow_IsSavedAndAnswered()
	{
		var viewModel = AppFixture.ViewModel;

		// The edit command runs before and after the name is set, and after the second run the new
		// name is saved.
		viewModel.EditReceiverNameCmd.Execute(null);
		viewModel.ReceiverName = "Bench Printer";
		viewModel.EditReceiverNameCmd.Execute(null);

		// The same name must then appear in settings.json, in the /info JSON and in the discovery
		// answer.
		var saved = Path.Combine(SpecialPaths.PreferencesPath, "settings.json");
		Assert.Equal("Bench Printer", JsonDocument.Parse(File.ReadAllText(saved)).RootElement.GetProperty("ReceiverName").GetString());
		var info = await (await AppFixture.Send(HttpMethod.Get, "info")).Content.ReadAsStringAsync();
		Assert.Equal("Bench Printer", JsonDocument.Parse(info).RootElement.GetProperty("ReceiverName").GetString());
		Assert.Equal("Bench Printer\n", await AppFixture.Discover());
	}
}
