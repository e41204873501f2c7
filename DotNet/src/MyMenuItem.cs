/*
 * Menu item holding extra text that MyForm shows in its status bar.
 */
using System.Windows.Forms;

namespace DotNet
{
	public class MyMenuItem : MenuItem
	{
		private string sStatusBarText;
		public MyMenuItem()
		{
		}

		public MyMenuItem(string sText) : base(sText)
		{
		}

		public string StatusBarText
		{
			get {return sStatusBarText;}
			set {sStatusBarText = value;}
		}
	}
}
