/*
 * Shows a message box titled with the application's product name and returns the button chosen.
 */
using System;
using System.Windows.Forms;

namespace Ixririo.Lib
{
	public class MessageBoxEx
	{

		// メッセージボックスを表示
		public static DialogResult Show(String text, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			return MessageBox.Show(text, Application.ProductName, buttons, icon);
		}

	}
}
