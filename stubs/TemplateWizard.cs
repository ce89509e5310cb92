// Stand-in for Visual Studio's Microsoft.VisualStudio.TemplateWizardInterface assembly, which no
// package registry serves: the interface Visual Studio calls on a .vstemplate wizard.
using System.Collections.Generic;
using EnvDTE;

namespace Microsoft.VisualStudio.TemplateWizard
{
	public enum WizardRunKind
	{
		AsNewItem = 1,
		AsNewProject = 2,
		AsMultiProject = 3
	}

	public interface IWizard
	{
		void BeforeOpeningFile(ProjectItem projectItem);
		void ProjectFinishedGenerating(Project project);
		void ProjectItemFinishedGenerating(ProjectItem projectItem);
		void RunFinished();
		void RunStarted(object automationObject, Dictionary<string, string> replacementsDictionary, WizardRunKind runKind, object[] customParams);
		bool ShouldAddProjectItem(string filePath);
	}
}
