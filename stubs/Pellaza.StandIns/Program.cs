// Stand-in entry point: with a verb it plays the update server's publisher or the game server;
// without one it is the game client (copied as Metin2.exe or Config.exe), a plain window.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Pellaza.StandIns {
internal static class Program {
	[STAThread]
	private static int Main(string[] args) {
		string verb = args.Length > 0 ? args[0] : null;
		if (verb == "publish" && args.Length == 4) Publisher.Publish(args[1], args[2], args[3]);
		else if (verb == "launcher" && args.Length == 4) Publisher.Launcher(args[1], args[2], args[3]);
		else if (verb == "status" && args.Length == 4) {
			StatusServer.Start(int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture), byte.Parse(args[3], CultureInfo.InvariantCulture));
			Thread.Sleep(Timeout.Infinite);
		}
		else if (verb == null) Application.Run(new Form { Text = Path.GetFileName(Assembly.GetEntryAssembly().Location) });
		else {
			Console.Error.WriteLine("uso: publish CLIENTE SALIDA VERSION | launcher EXE SALIDA VERSION | status PUERTO_CONTROL PUERTO_CANAL ESTADO");
			return 2;
		}
		return 0;
	}
}
}
