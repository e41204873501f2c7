/*
 * Runs MyForm as the main window inside the application message loop.
 */
namespace DotNet
{
	using System.Windows.Forms;

	public class EntryPoint
	{
		public static void Main()
		{
			MyForm frm = new MyForm();
			Application.Run( frm ); 
		}
	}
}
