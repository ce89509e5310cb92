using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ObroVik.Tests
{
	/// <summary>
	/// Answers the modal dialogs shown while it lives: a WinForms timer hands each new open form
	/// to the answer, which returns false to have it closed; every dialog's text is kept in Seen.
	/// </summary>
	internal sealed class Dialogs : IDisposable
	{
		private readonly Timer timer = new Timer { Interval = 50 };
		private readonly HashSet<Form> handled = new HashSet<Form>();
		public readonly List<string> Seen = new List<string>();

		public Dialogs() : this(form => false)
		{
		}

		public Dialogs(Func<Form, bool> answer)
		{
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					if (!form.Visible || !handled.Add(form))
						continue;
					Seen.Add(TextOf(form));
					if (!answer(form))
						form.Close();
				}
			};
			timer.Start();
		}

		public string All
		{
			get { return string.Join("\n", Seen); }
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true).Single();
		}

		private static string TextOf(Control control)
		{
			string text = control.Text;
			// Mono's MessageBox draws its message instead of holding it in a control.
			FieldInfo message = control.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
			if (message != null)
				text += " " + message.GetValue(control);
			foreach (Control child in control.Controls)
				text += " " + TextOf(child);
			return text;
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
