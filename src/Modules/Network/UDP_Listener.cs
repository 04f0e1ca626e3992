using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DragonDrop.Modules.Network;

using Settings = Settings.Settings;

internal class UDP_Listener
{
	private const int Port = 5061;

	private Thread _thread;

	private bool _run;
	private UdpClient udpServer;
	public UDP_Listener()
	{
		_run = true;
		udpServer = new UdpClient(Port);
		_thread = new Thread(StartupThread) { IsBackground = true };
		_thread.Start();
	}


	/// <summary>
	/// Set up the UDP listener (ie ping through network) thread and get ready to reply.
	/// </summary>
	private void StartupThread()
	{
		try
		{
			do
			{
				try
				{
					IPEndPoint ep = new IPEndPoint(IPAddress.Any, Port);
					udpServer.Receive(ref ep);

					Console.WriteLine("receive data from " + ep.ToString());

					byte[] reply = Encoding.UTF8.GetBytes($"{Settings.SettingsModel.ReceiverName}\n");

					udpServer.Send(reply, reply.Length, ep);
				}
				catch (SocketException e) when (_run)
				{
					// A failed receive or reply (a peer gone before the answer) ends only that ping.
					Console.WriteLine("UDP Listener: " + e.Message);
				}
			} while (_run);
		}
		catch (SocketException e)
		{
			Console.WriteLine("UDP Listener socket failed.");
			Console.WriteLine(e.Message ?? "");
		}
		catch (Exception e)
		{
			Console.WriteLine(e.Message);
		}
		finally
		{
			udpServer.Dispose();
		}
		Console.WriteLine("UDP listener loop quit.");
	}

	/// <summary>
	/// Stops the thread by flipping the run-variable, closing the socket
	/// and setting the timeout for thread-join to 2 seconds.
	/// </summary>
	public void Stop()
	{
		Console.WriteLine("Stopping the UDP listener thread...");

		_run = false;
		udpServer.Close();
		_thread.Join(TimeSpan.FromSeconds(2));
	}
}
