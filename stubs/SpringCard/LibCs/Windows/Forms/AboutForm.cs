// Stand-in for SpringCard.LibCs.Windows.Forms.AboutForm: the About window of a program (its name, version, copyright
// and the versions of its modules).
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace SpringCard.LibCs.Windows.Forms
{
	public partial class AboutForm : Form
	{
		private static AboutForm instance;

		public AboutForm()
		{
			StringBuilder modules = new StringBuilder();
			foreach (AppInfo.AssemblyInfo module in AppInfo.GetAssembliesInfo(AppInfo.AssemblyInfoSelect.All))
				modules.AppendLine(module.Name + " " + module.Version);

			Text = T._("About {0}", AppInfo.Name);
			ClientSize = new Size(420, 300);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;

			Label title = new Label { Text = AppInfo.Name + " " + AppInfo.FullVersion + "\n" + AppInfo.Copyright, Location = new Point(12, 12), Size = new Size(396, 36) };
			TextBox list = new TextBox { Text = modules.ToString(), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(12, 54), Size = new Size(396, 196) };
			Button close = new Button { Text = T._("Close"), DialogResult = DialogResult.OK, Location = new Point(320, 262), Size = new Size(88, 28) };
			close.Click += (sender, e) => Close();
			Controls.AddRange(new Control[] { title, list, close });
			AcceptButton = close;
			CancelButton = close;
		}

		/* Opens the window, or brings the open one forward */
		public static void DoShowDetached()
		{
			if (instance == null)
			{
				instance = new AboutForm();
				instance.FormClosed += (sender, e) => instance = null;
				instance.Show();
			}
			else
			{
				instance.BringToFront();
			}
		}
	}
}
