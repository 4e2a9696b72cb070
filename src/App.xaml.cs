using System.Windows;

namespace Assembler
{
    /// <summary>
    /// Lógica de interacción para App.xaml
    /// </summary>
    public partial class App : Application
    {
		/// <summary>
		/// This stays null when the program starts without arguments, and ProssesArgs checks for
		/// that.
		/// </summary>
		public static string[] mArgs;
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			if (e.Args.Length > 0) {
				mArgs = e.Args;
			}
		}
	}
}
