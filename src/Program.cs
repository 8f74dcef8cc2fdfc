namespace Miyabi {
	internal static class Program {
		/// <summary>
		/// The Windows Forms UI thread needs a single-threaded apartment.
		/// </summary>
		[STAThread]
		static void Main() {
			// To customize application configuration such as set high DPI settings or default font,
			// see https://aka.ms/applicationconfiguration.
			ApplicationConfiguration.Initialize();
			Application.Run(new MainForm());
		}
	}
}
