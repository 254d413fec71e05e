/*
 * Runs UpdaterForm against a Client fixture on one background STA thread fed through a queue.
 * Window posts a test to that thread and rethrows its failure on the test thread. Pump spins the
 * message loop until a condition holds or 60 seconds pass. Small helpers find the play button,
 * shown labels and context-menu items by their text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Pellaza.StandIns;
using Xunit;

namespace DorsaVan.Tests {
public class FormTests {
	// Mono's WinForms marshals every await to the first UI thread: all windows live on this one STA thread.
	static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();
	static FormTests() {
		// Marked background so the endless consumer never keeps the test process alive. It runs
		// queued actions in order, one at a time.
		Thread thread = new Thread(() => { foreach (Action action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}
	static void Window(Client client, Action<UpdaterForm> test) {
		Exception failure = null;
		using(ManualResetEventSlim done = new ManualResetEventSlim()) {
			Work.Add(() => {
				try {
					InstallationLayout layout = InstallationLayout.Resolve(client.Root);
					using(UpdaterForm form = new UpdaterForm(Client.Key, Client.Packs, layout, layout.CreateTransport())) test(form);
				} catch (Exception exception) { failure = exception; } finally { done.Set(); }
			});
			done.Wait();
		}
		// Rethrown on the test thread with the original exception kept as the inner one.
		if (failure != null) throw new Exception(failure.Message, failure);
	}
	static void Pump(Func<bool> done) {
		for (Stopwatch waited = Stopwatch.StartNew(); !done(); Thread.Sleep(20)) {
			Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "La ventana no terminó a tiempo.");
			// DoEvents lets the form's pending continuations and paints run, because this loop
			// occupies the only UI thread.
			Application.DoEvents();
		}
	}
	/// <summary>
	/// The play button is the single LauncherButton whose text is not the pause label. Single
	/// throws when there are none or several.
	/// </summary>
	static Button Play(Form form) { return form.Controls.OfType<LauncherButton>().Single(button => button.Text != "Pausar"); }
	static bool Shows(Form form, string text) { return form.Controls.OfType<Label>().Any(label => label.Text == text); }
	static ToolStripItem Option(Form form, string text) {
		// Reads the private menu field by reflection, so renaming that field breaks these helpers.
		return ((ContextMenuStrip)typeof(UpdaterForm).GetField("menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Items.Cast<ToolStripItem>().Single(item => item.Text == text);
	}
	[Fact]
	public void TheWindowUpdatesTheClientAndRepairsIt() {
		using(Client client = new Client()) Window(client, form => {
			form.Show();
			Pump(() => Play(form).Enabled && Play(form).Text == "Jugar");
			Assert.True(Shows(form, "Listo para jugar"));
			Assert.True(client.Matches("pack/locale.pck") && client.Matches("pack/new.pck"));
			File.WriteAllBytes(Path.Combine(client.Root, "pack/root.pck"), new byte[100]);
			Option(form, "Reparar archivos").PerformClick();
			Pump(() => Play(form).Enabled);
			Assert.True(client.Matches("pack/root.pck"));
			Assert.True(Shows(form, "Listo para jugar"));
		});
	}
	[Fact]
	public void AManifestSignedWithAnotherKeyShowsTheIntegrityError() {
		using(Client client = new Client())
		using(RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048)) {
			// Replaces the published manifest with one signed by a freshly generated key, which
			// the form must reject with the integrity error and a repair action.
			File.WriteAllText(Path.Combine(client.Updates, "current.json"), Publisher.Sign(new Dictionary<string, object> { { "schema", 1 } }, other.ToXmlString(true)));
			Window(client, form => {
				form.Show();
				Pump(() => Play(form).Enabled);
				Assert.True(Shows(form, "Actualización pendiente") && Shows(form, "Un archivo no pasó la comprobación. Pulsa Reparar."));
				Assert.Equal("Reparar", Play(form).Text);
				Assert.True(Option(form, "Ver detalle del error").Available);
			});
		}
	}
	[Fact]
	public void TheWindowFitsASmallScreen() {
		using(Client client = new Client()) Window(client, form => {
			Rectangle area = new Rectangle(50, 40, 400, 300);
			form.FitToWorkingArea(area);
			Assert.True(area.Contains(form.Bounds));
			// Expects the play button shrunk below 161 * 392 / 730 + 2, which is 88 in integer
			// math.
			Assert.True(Play(form).Width < 161 * 392 / 730 + 2);
		});
	}
}
}
