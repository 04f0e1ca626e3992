using Avalonia.Threading;
using DragonDrop.ViewModels;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DragonDrop.Modules.Network;

using Settings = Settings.Settings;

internal class RestAPI : ControllerBase
{
	enum RequestType
	{
		Check,
		GetFiles,
		Info, // api -> receiver name
		Link,
		Upload,
		Invalid, // API KEY missing
		HashFailed
	};

	private const int Port = 5066;
	private const int ProtocolVersion = 1;

	private const string authorizationHeaderName = "Authorization";
	private const string uploadHeaderName = "Name";
	private const string uploadPath = "Path";
	private const string uploadExtension = "Extension";
	private const string uploadHash = "Hash";
	private const string uploadApplication = "Application";

	private Thread _thread;
	private bool _run;
	private HttpListener _httpListener;
	private MainWindowViewModel _parent;

	public RestAPI(MainWindowViewModel parent)
	{
		_run = true;
		_parent = parent;

		_httpListener = new HttpListener();

		_thread = new Thread(async () => await StartupThread()) { IsBackground = true };
		_thread.Start();
	}

	/// <summary>
	/// The main thread of the RestAPI adapter.
	/// </summary>
	private async Task StartupThread()
	{
		try
		{
			Console.WriteLine("Starting the Rest API listener thread...");

			await SetupHttpListener();
			_httpListener.Start();

			Console.WriteLine("Listener Starting...");

			while (_run)
			{
				try
				{
					var ctx = _httpListener.GetContext();
					HttpListenerRequest request = ctx.Request;

					Console.WriteLine($"Received request for {request.Url}");
					RequestType req = ParseRequest(request);

					using (HttpListenerResponse response = ctx.Response)
					{
						response.ContentType = "application/json";
						response.Headers.Add("X-API-Version",
							ProtocolVersion.ToString());

						switch (req)
						{
							case RequestType.GetFiles:
								byte[] buffer = GetFileList();

								response.StatusCode = 200;
								response.ContentLength64 = buffer.Length;
								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();

								break;

							case RequestType.Upload:
								buffer = UploadFileHandling(request, response);

								response.ContentLength64 = buffer.Length;

								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();

								break;

							case RequestType.Invalid:
								response.StatusCode = 401;

								break;

							case RequestType.HashFailed:
								response.StatusCode = 400;
								buffer = Encoding.UTF8.GetBytes("{ hash: \"failed\"}");
								response.ContentLength64 = buffer.Length;
								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();
								break;

							case RequestType.Info:
								var infostatus = new
								{
									ProtocolVersion = ProtocolVersion,
									ReceiverName = Settings.SettingsModel.ReceiverName
								};
								buffer = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(infostatus));
								response.StatusCode = 200;
								response.ContentLength64 = buffer.Length;
								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();
								break;

							case RequestType.Check:
								Dispatcher.UIThread.InvokeAsync(() => _parent.ShowSecurityCode = false);

								buffer = Encoding.UTF8.GetBytes("{}");
								response.StatusCode = 200;
								response.ContentLength64 = buffer.Length;
								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();
								break;

							case RequestType.Link:
								await Dispatcher.UIThread.InvokeAsync(new Func<Task>(_parent.ShowLinkCode));

								buffer = Encoding.UTF8.GetBytes("{}");
								response.StatusCode = 200;
								response.ContentLength64 = buffer.Length;
								response.OutputStream.Write(buffer, 0, buffer.Length);
								response.OutputStream.Close();
								break;

							default:
								break;
						}
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine("RestAPI:InLoop:\t" + ex.Message);
					Console.WriteLine(ex.StackTrace);
				}
			}
		}
		catch (Exception ex)
		{
			Console.WriteLine("RestAPI:OutOfLoop:\t" + ex.Message);
			Console.WriteLine(ex.StackTrace);
		}
		finally
		{
			if (_httpListener.IsListening)
			{
				_httpListener.Stop();
				_httpListener.Close();
			}
		}

		Console.WriteLine("Http listener thread quit.");
		Environment.Exit(0);
	}

	private async Task SetupHttpListener()
	{
		List<string> endpoints = new();

		foreach (var interfaceAddress in AddressUtils.GetHostIpAddresses())
		{
			Console.WriteLine($"\tBinding to {interfaceAddress}:{Port}");
			endpoints.Add($"http://{interfaceAddress}:{Port}/");
		}

		await RegisterMissingUrlAcls(endpoints);

		foreach (var endpoint in endpoints)
		{
			_httpListener.Prefixes.Add(endpoint);
		}
	}

	private static bool UrlAclExists(string endpoint)
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = "netsh.exe",
				Arguments = $"http show urlacl url=\"{endpoint}\"",
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using var process = Process.Start(psi);
			var output = process.StandardOutput.ReadToEnd();
			process.StandardError.ReadToEnd();
			process.WaitForExit();

			return process.ExitCode == 0
				&& output.Contains(endpoint, StringComparison.OrdinalIgnoreCase);
		}
		catch (Exception)
		{
			return false;
		}
	}

	private static Task RegisterMissingUrlAcls(IEnumerable<string> endpoints)
	{
		if (!OperatingSystem.IsWindows())
		{
			return Task.CompletedTask;
		}

		var missing = endpoints
			.Where(endpoint => !UrlAclExists(endpoint))
			.ToList();

		if (missing.Count == 0)
		{
			return Task.CompletedTask;
		}

		try
		{
			var command = string.Join(" & ", missing
				.Select(endpoint => $"netsh http add urlacl url=\"{endpoint}\" user=Everyone"));

			Console.WriteLine("Registering URL ACLs with netsh for: " + string.Join(", ", missing));

			var startInfo = new ProcessStartInfo
			{
				Verb = "runas",
				FileName = "cmd.exe",
				Arguments = "/c " + command,
				UseShellExecute = true,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};
			using var process = new Process { StartInfo = startInfo };
			process.Start();
			process.WaitForExit();

			Console.WriteLine($"netsh exit code: {process.ExitCode}");
		}
		catch (Exception ex)
		{
			Console.WriteLine("Could not register URL ACLs: " + ex.Message);
		}

		return Task.CompletedTask;
	}

	private byte[] UploadFileHandling(HttpListenerRequest request, HttpListenerResponse response)
	{
		var inputStream = request.InputStream;

		bool dirfree = false;
		string path = Path.GetTempFileName();
		while (!dirfree)
		{
			try
			{
				using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write);
				inputStream.CopyTo(file);
				file.Close();
				dirfree = true;
			}
			catch (IOException)
			{
				path = Path.GetTempFileName();
			}
		}

		string? mpath = request.Headers.Get(uploadPath) ?? ".";
		string? mname = request.Headers.Get(uploadHeaderName);
		string? mextension = request.Headers.Get(uploadExtension);
		string? mhash = request.Headers.Get(uploadHash);

		using MD5 md5 = MD5.Create();

		var success = false;
		try
		{
			var file = new FileStream(path, FileMode.Open, FileAccess.Read);
			byte[] fileHash = md5.ComputeHash(file);
			file.Close();

			StringBuilder sBuilder = new StringBuilder();

			for (int i = 0; i < fileHash.Length; i++)
			{
				sBuilder.Append(fileHash[i].ToString("x2"));
			}

			var setting = Settings.SettingsModel;

			if (mname != null && mextension != null && String.Equals(sBuilder.ToString(), mhash, StringComparison.OrdinalIgnoreCase))
			{
				success = true;
				string location;
				string locDir;
				if (setting.CreateSubfolders)
				{
					locDir = Path.Combine(setting.BaseFolder, mpath);
					location = Path.Combine(setting.BaseFolder, mpath, mname + "." + mextension);
				}
				else
				{
					locDir = setting.BaseFolder;
					location = Path.Combine(setting.BaseFolder, mname + "." + mextension);
				}


				if (OperatingSystem.IsWindows())
				{
					location = location.Replace("/", "\\");
				}
				else
				{
					location = location.Replace("\\", "/");
				}

				if (!IsInsideFolder(setting.BaseFolder, locDir) || !IsInsideFolder(setting.BaseFolder, location))
				{
					Console.WriteLine($"Upload target {location} is outside the base folder.");
					success = false;
					response.StatusCode = 400;
					return Encoding.UTF8.GetBytes($"{{ hash : \"failed\"}}");
				}

				if (!Directory.Exists(locDir))
				{
					Console.WriteLine($"Creating folder {locDir}");
					Directory.CreateDirectory(locDir);
				}

				if (System.IO.File.Exists(location))
				{
					Console.WriteLine($"File {location} already exists.");
					success = false;
					response.StatusCode = 403;
					var failMessage = $"{{ file: \"already exists\"}}";
					return Encoding.UTF8.GetBytes(failMessage);
				}

				System.IO.File.Move(path, location);

				var application = request.Headers.Get(uploadApplication);
				var fileName = $"{mname}.{mextension}";

				Dispatcher.UIThread.InvokeAsync(() => _parent.ShowFileReceivedNotification(fileName, application));
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			success = false;
			Console.WriteLine(ex.Message);
			Console.WriteLine(ex.StackTrace);
		}
		finally
		{
			if (!success) System.IO.File.Delete(path);
		}

		var returnMessage = $"{{ hash : \"ok\"}}";
		response.StatusCode = 200;

		if (mname == null || mextension == null || success == false)
		{
			response.StatusCode = 400;
			returnMessage = $"{{ hash : \"failed\"}}";
		}

		return Encoding.UTF8.GetBytes(returnMessage);
	}

	internal static bool IsInsideFolder(string baseFolder, string candidate)
	{
		try
		{
			var root = Path.TrimEndingDirectorySeparator(
				Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder));
			var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
			var comparison = OperatingSystem.IsWindows()
				? StringComparison.OrdinalIgnoreCase
				: StringComparison.Ordinal;
			var rootWithSeparator = Path.EndsInDirectorySeparator(root)
				? root
				: root + Path.DirectorySeparatorChar;

			return string.Equals(full, root, comparison)
				|| full.StartsWith(rootWithSeparator, comparison);
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// Stops the API Adapter thread that listens for HTTP-connections.
	/// </summary>
	public void Stop()
	{
		Console.WriteLine("Stopping the Http listener thread...");
		_run = false;

		try
		{
			_httpListener.Stop();
		}
		catch (Exception)
		{
			Console.WriteLine("Error stopping httpListener.");
		}
		finally
		{
			_thread.Join(System.TimeSpan.FromSeconds(2));
		}
	}

	private RequestType ParseRequest(HttpListenerRequest request)
	{
		if (request.Headers.Count == 0) return RequestType.Invalid;
		if (request.Url == null) return RequestType.Invalid;

		if (request.HttpMethod == "GET" && request.Url.ToString().ToLower().EndsWith("/info"))
		{
			return RequestType.Info;
		}

		var headers = request.Headers;
		var tokenIsValid = false;
		foreach (string key in headers)
		{
			if (request.Url.ToString().EndsWith("/link") && request.HttpMethod == "POST")
			{
				break;
			}
			if (key.ToLowerInvariant().Equals(authorizationHeaderName.ToLowerInvariant()))
			{
				var header = headers.Get(authorizationHeaderName);

				if (header == null) return RequestType.Invalid;

				tokenIsValid = ValidToken(header);

				if (tokenIsValid) break;
				else return RequestType.HashFailed;
			}
		}

		if (request.HttpMethod == "GET" && tokenIsValid)
		{
			if (request.Url.ToString().ToLower().EndsWith("/list")) return RequestType.GetFiles;
			if (request.Url.ToString().ToLower().EndsWith("/check")) return RequestType.Check;
		}
		else if (request.HttpMethod == "POST")
		{
			if (request.Url.ToString().ToLower().EndsWith("/link")) return RequestType.Link;
			else if (tokenIsValid && request.Url.ToString().ToLower().EndsWith("/upload")) return RequestType.Upload;
		}

		return RequestType.Invalid;
	}

	private byte[] GetFileList()
	{
		Models.FileManagement.FileHandler fileHandler = new(Settings.SettingsModel.BaseFolder);
		var files = fileHandler.GetDragonFiles().ToArray();

		string serializedFileList = JsonSerializer.Serialize(new { files = files });

		return Encoding.UTF8.GetBytes(serializedFileList);
	}

	private static bool ValidToken(String authKey)
	{
		String date = DateTime.Now.ToString("yyMMdd");
		String securityCode = Settings.SettingsModel.SecurityCode;

		if (!long.TryParse(authKey, out long token)) return false;

		long key = token / int.Parse(date);
		int code = int.Parse(securityCode, System.Globalization.NumberStyles.HexNumber);

		if (key == code)
		{
			return true;
		}

		return false;
	}

	private void ShowLinkDialog()
	{
		using var dialog = _parent.ShowLinkCode();
	}
}
