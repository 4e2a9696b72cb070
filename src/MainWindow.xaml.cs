/*
 * Drives the WPF window. A file picked by dialog, drop, reload or command line goes through
 * LoadAssembly, which resets state, has the assembler read the file and lists each instruction.
 * Assembling hands the shared Config to the assembler. The tester runs on its own thread, and its
 * RAM, stack, tick, error and I/O-close events return through On* handlers that use
 * Dispatcher.Invoke to reach the UI thread. Command-line files are assembled in the constructor
 * before the controls exist, so every UI update is guarded by IsInitialized.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace Assembler
{
	/// <summary>
	/// Lógica de interacción para MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private Controller.MyAssembler assembler;
		private Controller.AssemblyTester tester;
		private Controller.DllLoader dll;
		private Config config = new Config();
		/// <summary>
		/// Watches key releases and raises OnMatch with an index that EasterEgg switches on.
		/// </summary>
		private Controller.KonamiDecoder Kcode;

		/// <summary>
		/// Flipped only after Show or Hide on the I/O window succeeds.
		/// </summary>
		private bool IOVisible = false;
		/// <summary>
		/// One box per instruction, indexed like the tester's PC so TestTick can highlight the next
		/// instruction.
		/// </summary>
		private TextBox[] ROMTextBoxes;
		/// <summary>
		/// These lists grow to match the tester's RAM and stack, and only Clear empties them.
		/// </summary>
		private List<TextBox> RAMTextBoxes;
		private List<TextBox> StackTextBoxes;
		/// <summary>
		/// The highlighted instruction, set back to normal style before the next one is marked.
		/// </summary>
		private TextBox NextCode;

		public MainWindow() {
			assembler = new Controller.MyAssembler();
			tester = new Controller.AssemblyTester();
			dll = new Controller.DllLoader();
			Loaded += onLoaded;

			// This runs before InitializeComponent. With arguments, the files are assembled and
			// the app shuts down while IsInitialized is still false.
			ProssesArgs();

			Kcode = new Controller.KonamiDecoder();
			KeyUp += Kcode.OnKeyUp;
			Kcode.OnMatch += EasterEgg;

			// DLL loader errors reach the error box only if dll_report_error is true here, and it
			// defaults to false.
			if (config.dll_report_error) {
				dll.error += OnError;
			}

			assembler.error += OnError;
			assembler.ar.error += OnError;
			assembler.ar.code.error += OnError;
			assembler.ar.code.num.error += OnError;

			tester.error += OnError;
			tester.RAMChange += OnRAMChange;
			tester.StackChange += OnStackChange;
			tester.Tick += OnTestTick;
			tester.IOClose += IOClose;

			InitializeComponent();

			RAMTextBoxes = new List<TextBox>();
			StackTextBoxes = new List<TextBox>();
			FileNameTextBox.IsReadOnly = true;
			AssemblyButton.IsEnabled = false;
			TestButton.IsEnabled = false;
			ReloadButton.IsEnabled = false;
			IOButton.Visibility = Visibility.Hidden;
			AssemblyButton.Visibility = Visibility.Hidden;

			DragEnter += FileDragEnter;
			Drop += FileDragDrop;
			AllowDrop = true;
		}

		private void onLoaded(object sender, RoutedEventArgs e)
		{
			// Plug-ins are loaded once the window is loaded. The I/O or assembly button stays
			// hidden when its plug-in is null.
			tester.LoadIO(dll.LoadIO());
			assembler.LoadCodeWriter(dll.LoadCodeWriter());

			if (tester.IO != null) {
				IOButton.Visibility = Visibility.Visible;
			}
			if (assembler.cw != null) {
				AssemblyButton.Visibility = Visibility.Visible;
			}
		}

		private void IOClose()
		{
			try {
				// Routes the I/O window's own close through IOClick, so the button text and
				// IOVisible stay in step.
				Dispatcher.Invoke(new Action(() => IOClick(null, null)));
			}
			catch (Exception er) {
				return;
			}
		}

		/// <summary>
		/// Index 0 toggles the tester's debug mode. Index 1 runs a background countdown of three
		/// one-second steps and then closes the window on the UI thread.
		/// </summary>
		private void EasterEgg(int i)
		{
			switch (i) {
				case 0:
					tester.Debug = !tester.Debug;
					if (tester.Debug) {
						OnError("Alerta - Modo debug activado. Salida a ./Debug.txt.");
					}
					else {
						OnError("Alerta - Modo debug desactivado.");
					}
					break;
				case 1:
					OnError("Alerta - Autodestrucción activada.");
					Thread destroy = new Thread(() => {
						Thread.Sleep(1000);
						OnError("Alerta - t -3.");
						Thread.Sleep(1000);
						OnError("Alerta - t -2.");
						Thread.Sleep(1000);
						OnError("Alerta - t -1.");
						Thread.Sleep(1000);
						try {
							Dispatcher.Invoke(new Action(() => Close()));
						}
						catch (Exception er) {
							OnError("Alerta - Autodestrucción falló.");
							return;
						}
					});
					destroy.Start();
					break;
			}
		}

		private void FileDragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
				e.Effects = DragDropEffects.Move;
			}
		}

		private void FileDragDrop(object sender, DragEventArgs e)
		{
			// Only the first dropped file is loaded; a drop that holds no files is ignored.
			if (!e.Data.GetDataPresent(DataFormats.FileDrop)) {
				return;
			}
			string path = Path.GetFullPath(((string[])e.Data.GetData(DataFormats.FileDrop))[0]);
			bool isTesting = false;

			// TestClick toggles between start and stop, so a running test is stopped before
			// loading and restarted afterwards on the new program.
			if (tester.TestThread != null && tester.TestThread.IsAlive) {
				isTesting = true;
				TestClick(null, null);
			}

			LoadAssembly(path);

			if (isTesting) {
				TestClick(null, null);
			}
		}

		private void ProssesArgs()
		{
			string[] args = App.mArgs;
			if (args != null && args.Length > 0) {
				// Assembling happens here, before Loaded fires, so the code writer must be loaded
				// now rather than in onLoaded.
				assembler.LoadCodeWriter(dll.LoadCodeWriter());
				foreach (string arg in args) {
					// Every argument except the marker "contextmenu" is loaded and assembled in
					// turn, then the application shuts down.
					if (arg == "contextmenu") {
						continue;
					}
					string path = Path.GetFullPath(arg);
					LoadAssembly(path);
					AssemblyClick(null, null);
				}
				Application.Current.Shutdown();
			}
		}

		private void Clear()
		{
			// Controls are touched only after InitializeComponent, while the assembler and tester
			// are cleared either way.
			if (IsInitialized) {
				CodeStackPanel.Children.Clear();
				RAMStackPanel.Children.Clear();
				StackStackPanel.Children.Clear();
				FileNameTextBox.Text = "";
				StatusTextBox.Text = "";
				ErrorTextBox.Text = "";
				TestStatusTextBox.Text = "";
				AssemblyButton.IsEnabled = false;
				ReloadButton.IsEnabled = false;
				TestButton.IsEnabled = false;
				OnTestTick(false);
				RAMTextBoxes.Clear();
				StackTextBoxes.Clear();
			}
			assembler.Clear();
			tester.Clear();
			GC.Collect();
		}

		private void LoadAssembly(string path)
		{
			Clear();
			// Clear has already run, so a missing file or a wrong extension leaves an empty window
			// showing only the error.
			if (!File.Exists(path)) {
				OnError("Error - Archivo  " + path + " no encontrado.");
				return;
			}
			if (Path.GetExtension(path).ToLower() != config.extension_in) {
				OnError("Error - " + Path.GetExtension(path).ToLower() + " no es un tipo de archivo válido.");
				return;
			}
			config.file_path = path;
			assembler.ReadFile(config.file_path);
			if (IsInitialized) {
				FileNameTextBox.ToolTip = path;
				// Paths of 50 or more characters are shortened to the root, the last folder and
				// the file name, e.g. "C:\...\src\prog.txt".
				FileNameTextBox.Text = ((path.Length >= 50) ? (Path.GetPathRoot(path) + "...\\" + Path.GetDirectoryName(path).Split(Path.DirectorySeparatorChar).Last() + Path.DirectorySeparatorChar + Path.GetFileName(path)) : path);
				AssemblyButton.IsEnabled = true;
				ReloadButton.IsEnabled = true;
				TestButton.IsEnabled = true;
				int i = 0;
				ROMTextBoxes = new TextBox[assembler.ar.code.codelist.Count];
				foreach (Code.Base basecode in assembler.ar.code.codelist) {
					TextBox t = new TextBox();
					t.AppendText("[ " + i.ToString("000") + " ]\t" + basecode.line);
					t.IsEnabled = false;
					t.IsUndoEnabled = false;
					// Entries before datalenght are red and the rest green. With datalenght 3,
					// entries 000 to 002 are red.
					if (i >= assembler.ar.datalenght) {
						t.Foreground = new SolidColorBrush(Colors.Green);
					}
					else {
						t.Foreground = new SolidColorBrush(Colors.Red);
					}
					t.FontSize = 11;
					CodeStackPanel.Children.Add(t);
					ROMTextBoxes[i] = t;
					i++;
				}
				// Code counts the ROM addresses after the data region. For example, romaddress 40
				// with datalenght 3 gives 37.
				StatusTextBox.Text = "Rom: " +
					assembler.ar.code.romaddress + "  Ram: " +
					assembler.ar.code.ramaddress + "  Variables: " +
					assembler.ar.code.variables + "  Code: " +
					(assembler.ar.code.romaddress - assembler.ar.datalenght);
				TestTick(false);
			}
		}

		private void ReloadClick(object sender, RoutedEventArgs e)
		{
			LoadAssembly(config.file_path);
		}

		private void OpenClick(object sender, RoutedEventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			openFileDialog.DefaultExt = config.extension_in;
			openFileDialog.Filter = config.extension_in + " | *" + config.extension_in;
			if (openFileDialog.ShowDialog() == true) {
				LoadAssembly(openFileDialog.FileName);
			}
		}

		private void AssemblyClick(object sender, RoutedEventArgs e)
		{
			// Notepad opens only when assembling succeeds and a result path exists. Either failure
			// reports the CodeWriter error.
			if (assembler.Assemble(config) && config.result_path != null) {
				Process.Start("notepad.exe", config.result_path);
			}
			else {
				OnError("Error - CodeWriter.dll falló en el ensamblado.");
			}
		}

		private void TestClick(object sender, RoutedEventArgs e)
		{
			// Starts the test when its thread is not alive and ends it otherwise. TestTick
			// restores the buttons when it gets end true.
			if (!tester.TestThread.IsAlive) {
				if (IsInitialized) {
					OpenButton.IsEnabled = false;
					AssemblyButton.IsEnabled = false;
					ReloadButton.IsEnabled = false;
					TestButton.Content = "Detener";
					TestButton.ToolTip = "Detener emulación";
				}

				// The tester runs the parsed instruction list with the same Config that sets the
				// display widths.
				tester.Start(assembler.ar.code.codelist, config);
			}
			else {
				tester.End();
			}
		}

		private void IOClick(object sender, RoutedEventArgs e)
		{
			if (tester.IO != null) {
				// Each branch flips IOVisible and the button text only after the plug-in call
				// returns without throwing.
				if (!IOVisible) {
					try {
						tester.IO.Show();
						IOButton.Content = "Ocultar I/O";
						IOButton.ToolTip = "Ocultar ventana de Input/Output";
						IOVisible = !IOVisible;
					}
					catch (Exception er) {
						OnError("Error - IO.dll falló al mostrarse.");
						return;
					}
				}
				else {
					try {
						tester.IO.Hide();
						IOButton.Content = "Mostrar I/O";
						IOButton.ToolTip = "Mostrar ventana de Input/Output";
						IOVisible = !IOVisible;
					}
					catch (Exception er) {
						OnError("Error - IO.dll falló al ocultarse.");
						return;
					}
				}
			}
		}

		private void TestSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			Slider slider = sender as Slider;
			double oldValue = tester.TestSpeed;
			tester.TestSpeed = slider.Value;
			slider.ToolTip = "Velocidad del Clock: " + tester.TestSpeed.ToString("F");
			// Crossing the value 10 is reported. Leaving it redraws RAM and stack at once and says
			// refresh is back. Reaching it marks the tooltip as maximum and says refresh is off.
			if (oldValue == 10 && tester.TestSpeed != 10) {
				RAMUpdate();
				StackUpdate();
				OnError("Alerta - Refresco de interfaz de testeo rehabilitado.");
			}
			if (oldValue != 10 && tester.TestSpeed == 10) {
				slider.ToolTip = "Velocidad del Clock: Maximo";
				OnError("Alerta - Refresco de interfaz de testeo deshabilitado.");
			}
			if (tester.TestSpeed == 0) {
				slider.ToolTip = "Velocidad del Clock: Pausado";
			}
		}


		private void OnRAMChange()
		{
			try {
				// The tester raises this off the UI thread, so the redraw is marshalled, and an
				// exception from Invoke is dropped.
				Dispatcher.Invoke(new Action(() => RAMUpdate()));
			}
			catch (Exception er) {
				return;
			}
		}

		private void RAMUpdate()
		{
			// Holds off dispatcher processing while many boxes change, and IsInitialized still
			// guards against missing controls.
			using (var duc = this.Dispatcher.DisableProcessing()) {
				if (IsInitialized) {
					// New boxes are appended until there is one per RAM entry. Boxes are never
					// removed here.
					if (RAMTextBoxes.Count < tester.RAM.Count) {
						for (int i = RAMTextBoxes.Count; i < tester.RAM.Count; i++) {
							TextBox t = new TextBox();
							t.IsEnabled = false;
							t.IsUndoEnabled = false;
							RAMStackPanel.Children.Add(t);
							RAMTextBoxes.Add(t);
						}
					}

					int count = 0;
					foreach (KeyValuePair<int, int> kvp in tester.RAM) {
						// The hex width is (alu_bits+3)/4 digits, e.g. 2 for 8 bits or 3 for 10
						// bits, and entries fill boxes in enumeration order.
						RAMTextBoxes[count].Text = "[" + kvp.Key.ToString("000") + "]  " + kvp.Value.ToString("x" + ((config.alu_bits + 3) / 4).ToString()).ToUpper();
						// With the sign bit set, the signed value is value minus 2^alu_bits. For 8
						// bits, F0h (240) shows as -16.
						if (config.two_complement && (kvp.Value & (1 << (config.alu_bits - 1))) > 0) { RAMTextBoxes[count].Text += "h    " + (-(1 << config.alu_bits) + kvp.Value).ToString() + " "; }
						else { RAMTextBoxes[count].Text += "h    " + kvp.Value.ToString() + " "; }
						count++;
					}
				}
			}
		}

		private void OnStackChange()
		{
			try {
				Dispatcher.Invoke(new Action(() => StackUpdate()));
			}
			catch (Exception er) {
				return;
			}
		}

		/// <summary>
		/// Mirrors RAMUpdate for tester.Stack, with the same widths and two's-complement display.
		/// </summary>
		private void StackUpdate()
		{
			using (var duc = this.Dispatcher.DisableProcessing()) {
				if (IsInitialized) {
					if (StackTextBoxes.Count < tester.Stack.Count) {
						for (int i = StackTextBoxes.Count; i < tester.Stack.Count; i++) {
							TextBox t = new TextBox();
							t.IsEnabled = false;
							t.IsUndoEnabled = false;
							StackStackPanel.Children.Add(t);
							StackTextBoxes.Add(t);
						}
					}

					int count = 0;
					foreach (KeyValuePair<int, int> kvp in tester.Stack) {
						StackTextBoxes[count].Text = "[" + kvp.Key.ToString("000") + "]  " + kvp.Value.ToString("x" + ((config.alu_bits + 3) / 4).ToString()).ToUpper();
						if (config.two_complement && (kvp.Value & (1 << (config.alu_bits - 1))) > 0) { StackTextBoxes[count].Text += "h    " + (-(1 << config.alu_bits) + kvp.Value).ToString() + " "; }
						else { StackTextBoxes[count].Text += "h    " + kvp.Value.ToString() + " "; }
						count++;
					}
				}
			}
		}

		private void OnTestTick(bool end)
		{
			try {
				// GC.Collect runs after each tick, once the UI update has returned.
				Dispatcher.Invoke(new Action(() => TestTick(end)));
				GC.Collect();
			}
			catch (Exception er) {
				return;
			}
		}

		private void TestTick(bool end)
		{
			using (var duc = this.Dispatcher.DisableProcessing()) {
				if (IsInitialized) {
					if (NextCode != null) {
						NextCode.FontWeight = FontWeights.Normal;
						NextCode.FontStyle = FontStyles.Normal;
					}
					// When PC is past the last instruction, no line is highlighted.
					if (ROMTextBoxes.Length > tester.PC) {
						NextCode = ROMTextBoxes[tester.PC];
						NextCode.FontWeight = FontWeights.UltraBold;
						NextCode.FontStyle = FontStyles.Italic;
					}
					TestStatusTextBox.Text = "RegA: " + tester.RegA.ToString("x" + ((config.alu_bits + 3) / 4).ToString()).ToUpper() + "h" +
						"    RegB: " + tester.RegB.ToString("x" + ((config.alu_bits + 3) / 4).ToString()).ToUpper() + "h" +
						"    PC: " + tester.PC +
						"    SP: " + tester.SP;

					// Only the final tick, with end true, re-enables the file buttons and resets
					// the test button to start.
					if (end) {
						OpenButton.IsEnabled = true;
						AssemblyButton.IsEnabled = true;
						ReloadButton.IsEnabled = true;
						TestButton.Content = "Probar";
						TestButton.ToolTip = "Iniciar emulación";
						GC.Collect();
					}
				}
			}
		}

		/// <summary>
		/// Every error and alert string, from any thread, is appended to the error box on the UI
		/// thread. An exception from Invoke is dropped so it never reaches the caller.
		/// </summary>
		private void OnError(string error)
		{
			try {
				Dispatcher.Invoke(new Action(() => Error(error)));
			}
			catch (Exception er) {
				return;
			}
		}

		private void Error(string error)
		{
			using (var duc = this.Dispatcher.DisableProcessing()) {
				if (IsInitialized) {
					ErrorTextBox.Text += error + "\n";
				}
			}
		}
	}
}
