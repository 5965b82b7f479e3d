/*
 * Covers a form with a full-size "Please wait..." panel, runs the action on a background thread,
 * then hides the panel on the UI thread. Call it on the form's UI thread, because it adds controls
 * directly. The panel is sized once from the client area, so later resizes do not change it.
 */
#region Imports

using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

#endregion

public static class Initializer
{
	public static void initialize(Form form, Action action)
	{
		var initializeInformationPanel = new Panel();
		var initializeInformation = new Label
			{
				Text = "Please wait...",
				TextAlign = ContentAlignment.MiddleCenter,
				Dock = DockStyle.Fill,
				Font = new Font("Microsoft YaHei UI",18),
			};
		initializeInformationPanel.Controls.Add(initializeInformation);
		form.Controls.Add(initializeInformationPanel);
		initializeInformationPanel.Width = form.ClientRectangle.Width;
		initializeInformationPanel.Height = form.ClientRectangle.Height;
		initializeInformationPanel.BringToFront();
		var thread = new Thread(delegate()
		{
			action();
			// A disposed form cannot take Invoke, so hiding the panel is skipped.
			if (form == null||form.IsDisposed)
				return;
            Trace.WriteLine("System.Diagnostics.Trace can prevent the exception occure!!");
			// The form can still close before Invoke; then Invoke throws and hiding is skipped too.
			try
			{
				// Panel controls belong to the UI thread, so Visible is changed through Invoke
				// rather than from this worker thread.
				form.Invoke((Action)(delegate()
					{
						initializeInformationPanel.Visible = false;
					}));
			}
			catch (InvalidOperationException)
			{
			}
		})
		{
			// As a background thread, it does not keep the process alive once the form's
			// foreground threads end.
			IsBackground = true
		};
		thread.Start();
	}
}
