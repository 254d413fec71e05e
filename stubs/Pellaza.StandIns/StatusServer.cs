// Stand-in for the game server's status query: answers LauncherServerStatus on 127.0.0.1 with a
// version frame, a 68-byte hello and, on request 15, the channel list holding one channel and its state.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Pellaza.StandIns {
internal static class StatusServer {
	internal static TcpListener[] Start(int controlPort, int channelPort, byte state) {
		TcpListener[] listeners = { new TcpListener(IPAddress.Loopback, controlPort), new TcpListener(IPAddress.Loopback, channelPort) };
		foreach (TcpListener listener in listeners) {
			listener.Start();
			Task.Run(async () => {
				while (true) {
					TcpClient client;
					try { client = await listener.AcceptTcpClientAsync(); } catch (Exception) { return; }
					_ = Task.Run(() => Serve(client, channelPort, state));
				}
			});
		}
		return listeners;
	}
	private static void Write(Stream stream, int type, byte[] payload) {
		byte[] frame = new byte[payload.Length + 4];
		BitConverter.GetBytes((ushort)type).CopyTo(frame, 0);
		BitConverter.GetBytes((ushort)frame.Length).CopyTo(frame, 2);
		payload.CopyTo(frame, 4);
		stream.Write(frame, 0, frame.Length);
	}
	private static void Serve(TcpClient client, int channelPort, byte state) {
		try {
			using(client)
			using(NetworkStream stream = client.GetStream()) {
				Write(stream, 8, new byte[] { 1 });
				Write(stream, 11, new byte[68]);
				byte[] request = new byte[4];
				int read = 0;
				for (int count; read < 4 && (count = stream.Read(request, read, 4 - read)) > 0;) read += count;
				if (read < 4 || BitConverter.ToUInt16(request, 0) != 15) return;
				byte[] channels = new byte[8];
				BitConverter.GetBytes(1).CopyTo(channels, 0);
				BitConverter.GetBytes((ushort)channelPort).CopyTo(channels, 4);
				channels[6] = state;
				channels[7] = 1;
				Write(stream, 16, channels);
			}
		} catch (IOException) { }
	}
}
}
