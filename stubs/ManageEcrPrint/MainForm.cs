// Stand-in for the application's main module, which this project doesn't hold: a window and nothing more.
using System.Security;
using System.Windows.Forms;

namespace ManageEcrPrint
{
	public class MainForm : Form
	{
		public static void Start(SecureString password, bool isSenior)
		{
			Application.Run(new MainForm { Text = EcrPrintCommon.Titlu.Aplicatie(isSenior) });
		}
	}
}
