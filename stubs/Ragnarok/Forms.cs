// Stands in for the Ragnarok library, which can't be had: only the members that WhaleLibrary
// calls, written from its callers, over real Windows Forms.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Ragnarok.Forms
{
	public static class FormsUtil
	{
		/// <summary>
		/// Runs the action on the UI thread, that of the first open form; with no form open it
		/// runs on a thread of its own. With isWait false the caller goes on at once.
		/// </summary>
		public static void UIProcess(Action action, bool isWait)
		{
			var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
			if (form != null)
			{
				if (isWait)
					form.Invoke(action);
				else
					form.BeginInvoke(action);
				return;
			}

			var thread = new Thread(() => action()) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (isWait)
				thread.Join();
		}
	}

	public static class DialogUtil
	{
		public static void ShowError(string message)
		{
			MessageBox.Show(message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
