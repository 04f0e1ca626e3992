/*
 * Checks the state after the fixture's first start. That covers the base folder chosen with no
 * settings, the visible window bound to the shared view model with the host addresses and its two
 * buttons, and /info answering with API version header 1, protocol version 1 and the receiver
 * name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DragonDrop.Modules.Network;
using DragonDrop.Modules.Settings;
using Xunit;

namespace DragonDrop.Tests;

public class StartTests
{
	[AvaloniaFact]
	public async Task Start_ShowsWindowWithAddresses_AndServesInfo()
	{
		var viewModel = AppFixture.ViewModel;
		var window = AppFixture.Window;

		// A first start, with no settings.json, stores files under the user's home folder.
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
		// Both values were captured by the fixture before it redirected the base folder, so they
		// still hold the first choice.
		Assert.Equal(home, AppFixture.FirstBaseFolder);
		Assert.Equal(home, AppFixture.FirstSettingsBaseFolder);

		Assert.True(window.IsVisible);
		Assert.Same(viewModel, window.DataContext);
		Assert.NotEmpty(viewModel.IpAddresses);
		// Assert.Equal compares the collections element by element, so the view model must list
		// the same addresses in the same order.
		Assert.Equal(AddressUtils.GetHostIpAddresses(), viewModel.IpAddresses);
		// Button contents are compared as strings, so these labels must be plain text content.
		var buttons = window.GetVisualDescendants().OfType<Button>().Select(b => b.Content).ToList();
		Assert.Contains("Set base folder", buttons);
		Assert.Contains("Show files", buttons);

		var response = await AppFixture.Send(HttpMethod.Get, "info");
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Equal("1", response.Headers.GetValues("X-API-Version").Single());
		var info = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
		Assert.Equal(1, info.GetProperty("ProtocolVersion").GetInt32());
		Assert.Equal(Settings.SettingsModel.ReceiverName, info.GetProperty("ReceiverName").GetString());
	}
}
