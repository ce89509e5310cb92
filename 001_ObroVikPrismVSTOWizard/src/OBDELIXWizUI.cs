/*
 * Builds the new-project dialog in code as a fixed 460 by 340 dialog with public controls that the
 * caller reads after ShowDialog. The Office host radio buttons carry OBDELIXOfficeHostApp values
 * in Tag, and SupportedApps returns the checked one. Each button sets DialogResult, so clicking it
 * closes the dialog with that result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObroVik.Prism.VSTO.Wizard
{
	/// <summary>
	/// The new-project dialog: the language, the Office application and version, and the
	/// deployment options. Finish answers OK, Back answers Retry and Cancel answers Cancel.
	/// </summary>
	internal class OBDELIXWizUI : Form
	{
		public Label LbNote = new Label();
		public RadioButton CSharp = new RadioButton();
		public RadioButton VB = new RadioButton();
		public RadioButton Chrome = new RadioButton();
		public GroupBox ProjectApp = new GroupBox();
		public ComboBox cmbVersion = new ComboBox();
		public CheckBox ChkSetup = new CheckBox();
		public CheckBox ChkUser = new CheckBox();
		public CheckBox ChkUAC = new CheckBox();
		public Button btnBack = new Button();
		public Button btnNext = new Button();
		public Button btnCancel = new Button();

		/// <summary>
		/// Addin is the only OBDELIXNewProjectType value.
		/// </summary>
		private OBDELIXNewProjectType projectType = OBDELIXNewProjectType.Addin;

		/// <param name="vsVersion">The Visual Studio version, "8.0" or "9.0"; the caller hides ProjectApp for 8.0.</param>
		public OBDELIXWizUI(string vsVersion)
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			MinimizeBox = false;
			ClientSize = new Size(460, 340);

			LbNote.SetBounds(12, 12, 436, 20);

			GroupBox language = new GroupBox();
			language.Text = "Programming language";
			language.SetBounds(12, 40, 140, 110);
			Add(language, CSharp, "C#", 20);
			Add(language, VB, "Visual Basic", 45);
			Add(language, Chrome, "Oxygene", 70);

			ProjectApp.Text = "Office application";
			ProjectApp.SetBounds(164, 40, 284, 150);
			// Parallel arrays: index i pairs a button name with its host value, so both must stay
			// the same length and order.
			string[] names = { "Excel", "Word", "Outlook", "PowerPoint", "Project", "Visio", "InfoPath" };
			OBDELIXOfficeHostApp[] hosts = { OBDELIXOfficeHostApp.ohaExcel, OBDELIXOfficeHostApp.ohaWord,
				OBDELIXOfficeHostApp.ohaOutlook, OBDELIXOfficeHostApp.ohaPowerPoint, OBDELIXOfficeHostApp.ohaProject,
				OBDELIXOfficeHostApp.ohaVisio, OBDELIXOfficeHostApp.ohaInfoPath };
			for (int i = 0; i < names.Length; i++)
			{
				RadioButton host = new RadioButton();
				host.Name = names[i];
				host.Tag = hosts[i];
				// Excel starts checked, so SupportedApps has an answer before the user picks
				// anything.
				host.Checked = i == 0;
				// Two columns of rows 30 pixels apart: i = 5 (Visio) gives top 20 + 30 * 2 = 80
				// and left 12 + 136 = 148; Add first sets left to 12, and the next line overrides
				// it.
				Add(ProjectApp, host, names[i], 20 + 30 * (i / 2));
				host.Left = 12 + 136 * (i % 2);
			}

			Label version = new Label();
			version.Text = "Office version:";
			version.SetBounds(12, 204, 140, 20);
			cmbVersion.Name = "cmbVersion";
			cmbVersion.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbVersion.Items.AddRange(new object[] { "2003", "2007" });
			// Index 0 preselects "2003".
			cmbVersion.SelectedIndex = 0;
			cmbVersion.SetBounds(164, 200, 120, 24);

			ChkSetup.Text = "Create a setup project";
			ChkSetup.SetBounds(12, 234, 436, 22);
			ChkUser.Text = "Install for the current user only";
			ChkUser.SetBounds(12, 256, 436, 22);
			ChkUAC.Text = "Write the manifest location (UAC-compatible install)";
			ChkUAC.SetBounds(12, 278, 436, 22);

			AddButton(btnBack, "< Back", DialogResult.Retry, 196);
			AddButton(btnNext, "Finish", DialogResult.OK, 280);
			AddButton(btnCancel, "Cancel", DialogResult.Cancel, 364);
			// Enter triggers Finish and Escape triggers Cancel.
			AcceptButton = btnNext;
			ActiveControl = btnNext;
			CancelButton = btnCancel;

			// The buttons are absent here because AddButton has already added them.
			Controls.AddRange(new Control[] { LbNote, language, ProjectApp, version, cmbVersion, ChkSetup, ChkUser, ChkUAC });
		}

		public OBDELIXNewProjectType ProjectType
		{
			get { return projectType; }
			set { projectType = value; }
		}

		/// <summary>
		/// The Office application chosen in ProjectApp.
		/// </summary>
		public OBDELIXOfficeHostApp SupportedApps
		{
			get
			{
				// Returns the Tag of the first checked button; if none is checked the result is
				// ohaUnknown.
				foreach (Control control in ProjectApp.Controls)
				{
					RadioButton host = control as RadioButton;
					if (host != null && host.Checked)
						return (OBDELIXOfficeHostApp)host.Tag;
				}
				return OBDELIXOfficeHostApp.ohaUnknown;
			}
		}

		private static void Add(Control parent, RadioButton button, string text, int top)
		{
			button.Text = text;
			button.SetBounds(12, top, 120, 22);
			parent.Controls.Add(button);
		}

		private void AddButton(Button button, string text, DialogResult result, int left)
		{
			button.Text = text;
			button.DialogResult = result;
			button.SetBounds(left, 306, 80, 26);
			Controls.Add(button);
		}
	}
}
