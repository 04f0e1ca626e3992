/*
 * Provides the headless test host and one shared fixture for every test class. The static
 * constructor points the config folder, data home and APPIMAGE at a temporary root, then builds
 * and shows the window with its view model, records the base folder first chosen, and moves it to
 * a temporary folder. Tests reach the running receiver over HTTP through Send, which attaches a
 * token, body and headers, and over UDP through Discover.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Threading;
using DragonDrop.Modules.Network;
using DragonDrop.Modules.Settings;
using DragonDrop.ViewModels;
using DragonDrop.Views;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DragonDrop.Tests.TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DragonDrop.Tests;

public static class TestApp
{
	/// <summary>
	/// The AvaloniaTestApplication attribute above points the headless runner here, so AvaloniaFact
	/// tests run App with ReactiveUI and no display.
	/// </summary>
	public static AppBuilder BuildAvaloniaApp() =>
		AppBuilder.Configure<App>().UseReactiveUI().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The one window and view model of the test process, made once as App makes them,
/// after the config folder, XDG_DATA_HOME and APPIMAGE point at temporary places.
/// </summary>
public static class AppFixture
{
	/// <summary>
	/// Every path below lives under this one temporary root, which the ProcessExit handler deletes
	/// recursively when the test process ends.
	/// </summary>
	public static readonly string Root = Directory.CreateTempSubdirectory("dragondrop-tests").FullName;
	public static readonly string BaseFolder = Path.Combine(Root, "base");
	public static readonly string DataHome = Path.Combine(Root, "data");
	/// <summary>
	/// The name holds a space and a percent sign, so the desktop entry tests can check the quoting
	/// and the %% escaping in Exec.
	/// </summary>
	public static readonly string AppImage = Path.Combine(Root, "Dragon Drop 100%.AppImage");
	/// <summary>
	/// Both values are captured before the base folder is redirected, so StartTests can check what
	/// a start with no settings.json chose.
	/// </summary>
	public static readonly string FirstBaseFolder;
	public static readonly string FirstSettingsBaseFolder;
	public static readonly MainWindow Window;
	public static readonly MainWindowViewModel ViewModel;
	public static readonly HttpClient Http;

	static AppFixture()
	{
		AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
		// These variables are set before the view model is constructed, so that construction
		// already sees the temporary locations.
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
		// The file is created empty only so that APPIMAGE names an existing path; WindowTests
		// expects integration to fail when it names a missing one.
		File.WriteAllText(AppImage, "");
		Environment.SetEnvironmentVariable("APPIMAGE", AppImage);
		Directory.CreateDirectory(BaseFolder);

		ViewModel = new MainWindowViewModel();
		Window = new MainWindow { DataContext = ViewModel };
		Window.Show();
		// RunJobs drains queued dispatcher work, so the shown window and any startup work it
		// posted have run before values are read.
		Dispatcher.UIThread.RunJobs();

		FirstBaseFolder = ViewModel.BaseFolder;
		FirstSettingsBaseFolder = Settings.SettingsModel.BaseFolder;
		// Redirecting and saving makes later uploads and settings.json writes land under the
		// temporary base folder.
		ViewModel.BaseFolder = BaseFolder;
		ViewModel.SaveSettings();

		// The proxy is disabled so requests go straight to the receiver, at the first address the
		// app itself reports, on port 5066.
		Http = new HttpClient(new HttpClientHandler { UseProxy = false })
		{
			BaseAddress = new Uri($"http://{AddressUtils.GetHostIpAddresses()[0]}:5066/")
		};
	}

	/// <summary>The token that /check, /list and /upload read: the security code as hex times today's yyMMdd.</summary>
	public static string Token(int codeOffset = 0) =>
		((Convert.ToInt64(Settings.SettingsModel.SecurityCode, 16) + codeOffset)
			* long.Parse(DateTime.Now.ToString("yyMMdd"))).ToString();

	/// <summary>
	/// The token is added to Authorization without validation because it is a bare number, not a
	/// scheme and value pair; each extra header is added the same way.
	/// </summary>
	public static Task<HttpResponseMessage> Send(HttpMethod method, string path, string? token = null, byte[]? body = null,
		params (string Name, string Value)[] headers)
	{
		var request = new HttpRequestMessage(method, path);
		if (body != null)
			request.Content = new ByteArrayContent(body);
		if (token != null)
			request.Headers.TryAddWithoutValidation("Authorization", token);
		foreach (var (name, value) in headers)
			request.Headers.TryAddWithoutValidation(name, value);
		return Http.SendAsync(request);
	}

	/// <summary>Sends one datagram to the discovery port on loopback and returns the answer.</summary>
	public static async Task<string> Discover()
	{
		// Port 0 binds a free local port, and the answer comes back to that port.
		using var udp = new UdpClient(0);
		await udp.SendAsync(new byte[] { 1 }, new IPEndPoint(IPAddress.Loopback, 5061));
		// WaitAsync limits the wait to five seconds, so a silent receiver fails the test with a
		// timeout instead of hanging it.
		var answer = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
		return Encoding.UTF8.GetString(answer.Buffer);
	}
}
