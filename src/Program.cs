/*
 * Ends at once when DesktopUpdate.LaunchLatest returns true, otherwise runs MainWindow.
 */
using System;
using System.Windows.Forms;

static class Program {
	[STAThread]
	static void Main() {
		if (DesktopUpdate.LaunchLatest()) return;
		Application.EnableVisualStyles();
		Application.Run(new MainWindow());
	}
}
