/*
 * Toolbar button linked to a menu item whose click it triggers.
 */
using System.Windows.Forms;

namespace DotNet
{
	public class MyToolBarButton : ToolBarButton
	{
		private MyMenuItem menu;

		public MyToolBarButton()
		{
		}

		public MyMenuItem Menu
		{
			get {return menu;}
			set {menu = value;}
		}
	}
}
