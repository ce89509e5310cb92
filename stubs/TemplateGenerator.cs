// Stand-in for the template generator the wizard activates by ProgID
// (ADXVSTOUtils_DelphiPrism.TemplateGenerator), which ships with the product's activation and
// can't be had: GetTemplate returns plain templates of its own (Templates/), '^' ending each line,
// holding the placeholders the wizard replaces. IsRegistered stands for the product's activation
// and always answers 2, not activated.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ObroVik.StandIns
{
	[ProgId("ADXVSTOUtils_DelphiPrism.TemplateGenerator")]
	public class TemplateGenerator
	{
		public int IsRegistered()
		{
			return 2;
		}

		public string GetTemplate(int template)
		{
			Assembly assembly = typeof(TemplateGenerator).Assembly;
			string prefix = "ObroVik.StandIns.Templates." + template + ".";
			foreach (string name in assembly.GetManifestResourceNames())
			{
				if (name.StartsWith(prefix))
				{
					using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(name)))
						return reader.ReadToEnd().Replace("\r\n", "\n").TrimEnd('\n').Replace('\n', '^');
				}
			}
			throw new ArgumentOutOfRangeException("template", template, "No such template.");
		}
	}
}
