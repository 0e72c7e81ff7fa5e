/*
 * A hidden form whose handle is created in its constructor. InvokeModal marshals a form factory
 * onto the thread that created it, shows the returned form modally there and hands back its
 * DialogResult.
 */
using System;
using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension
{
	class GuiThreadInvoker : Form
	{
		private readonly ActionDelegate actionDelegate;
		private Func<Form> current;
		private DialogResult result;

		public GuiThreadInvoker()
		{
			this.actionDelegate = InvokeAction;

			if (!IsHandleCreated)
			{
				this.CreateHandle();
			}
		}

		public DialogResult InvokeModal(Func<Form> action)
		{
			current = action;
			Invoke(this.actionDelegate);
			return result;
		}

		private void InvokeAction()
		{
			Form current = this.current();
			result = current.ShowDialog();
		}

		private delegate void ActionDelegate();
	}
}
