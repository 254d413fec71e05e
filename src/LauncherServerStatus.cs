/*
 * Builds a short availability label and display colour for a game server, off the calling thread.
 * ReadAsync reads an address and two ports from an embedded resource, uses loopback instead for
 * the local transport, and asks Query for the status port's status byte; only status 1 or 2 goes
 * on to a handshake-only probe of the control port. Query speaks a small framed TCP protocol
 * parsed by Frame, and any caught failure gives the grey unconfirmed label.
 */
using System;
using System.IO;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Threading;

namespace DorsaVan {
internal sealed class LauncherServerStatus {
	internal readonly string Text;
	internal readonly Color Color;
	private LauncherServerStatus(string text, Color color) {
		Text = text;
		Color = color;
	}
	internal static Task<LauncherServerStatus> ReadAsync(ITransport transport) {
		return Task.Run(() => {
			bool local = transport is LocalUpdateTransport;
			string label = local ? "Local" : "Beta";
			try {
				if (local || transport is HttpsTransport) {
					using(Stream iniStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Pellaza.GameStatus.txt"))
					using(StreamReader ini = new StreamReader(iniStream)) {
						var officialAddress = IPAddress.Parse(ini.ReadLine());
						var address = local ? IPAddress.Loopback : officialAddress;
						int controlPort = int.Parse(ini.ReadLine(), System.Globalization.CultureInfo.InvariantCulture);
						int statusPort = int.Parse(ini.ReadLine(), System.Globalization.CultureInfo.InvariantCulture);
						// Status 0 and 3 give khaki labels. Any other value, or a caught exception
						// from the control probe, ends in the grey label at the end.
						int status = Query(address, statusPort, true);
						if (status == 0) return new LauncherServerStatus(label + " en mantenimiento", Color.Khaki);
						if (status == 3) return new LauncherServerStatus(label + " lleno", Color.Khaki);
						if (status == 1 || status == 2) {
							Query(address, controlPort, false);
							return new LauncherServerStatus(label + " disponible", Color.LightGreen);
						}
					}
				}
			} catch (SocketException) {
			} catch (IOException) {
			} catch (InvalidDataException) {
			} catch (InvalidOperationException) {
			} catch (ArgumentException) {
			} catch (FormatException) {
			} catch (OverflowException) {
			}
			return new LauncherServerStatus(label + " sin confirmar", Color.Silver);
		});
	}
	/// <summary>
	/// A frame is a 16-bit type and a 16-bit total size, read little-endian, where the size
	/// includes the 4-byte header; a size of 72 gives a 68-byte payload. A short read at end of
	/// stream raises EndOfStreamException.
	/// </summary>
	private static byte[] Frame(BinaryReader reader, int kind) {
		int type = reader.ReadUInt16(), size = reader.ReadUInt16();
		if (type != kind || size < 4 || size > 1024) throw new InvalidDataException();
		byte[] payload = reader.ReadBytes(size - 4);
		if (payload.Length != size - 4) throw new EndOfStreamException();
		return payload;
	}
	private static int Query(IPAddress address, int port, bool channel) {
		using(TcpClient client = new TcpClient(address.AddressFamily))
		using(Timer timeout = new Timer(delegate { client.Close(); }, null, 3000, Timeout.Infinite)) {
			client.Connect(address, port);
			using(NetworkStream stream = client.GetStream())
			using(BinaryReader reader = new BinaryReader(stream)) {
				byte[] version = Frame(reader, 8);
				if (version.Length != 1 || version[0] != 1 || Frame(reader, 11).Length != 68) throw new InvalidDataException();
				if (!channel) return 1;
				byte[] request = { 15, 0, 4, 0 };
				stream.Write(request, 0, request.Length);
				byte[] response = Frame(reader, 16);
				// Payload layout: a 4-byte entry count, then that many 3-byte entries (16-bit
				// port, status byte), then a final byte that must be 1. One entry gives 8 bytes
				// and a count of 1.
				if (response.Length < 8 || (response.Length - 5) % 3 != 0 || BitConverter.ToInt32(response, 0) != (response.Length - 5) / 3 || response[response.Length - 1] != 1) throw new InvalidDataException();
				for (int i = 4; i + 2 < response.Length - 1; i += 3)
					if (BitConverter.ToUInt16(response, i) == port) return response[i + 2];
			}
		}
		throw new InvalidDataException();
	}
}
}
