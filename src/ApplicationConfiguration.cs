/*
 * Enables Windows Forms visual styles and makes controls default to GDI text rendering rather than
 * GDI+.
 */
namespace Miyabi {
	static class ApplicationConfiguration {
		public static void Initialize() {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
		}
	}
}
