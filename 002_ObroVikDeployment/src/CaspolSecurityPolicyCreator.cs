using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

#pragma warning disable 618

namespace ObroVik
{
	/// <summary>
	/// Grants an add-in full trust through a named code group in the user (or machine) policy
	/// level, as caspol.exe -ag does, and removes that group again. A runtime that enforces no
	/// code access security has no policy to change, and both calls then do nothing.
	/// </summary>
	public static class CaspolSecurityPolicyCreator
	{
		public static void AddSecurityPolicy(Component addin, bool allUsers, string name, string description,
			string assemblyPath, string assemblyGroupName, string assemblyGroupDescription)
		{
			AddSecurityPolicy(allUsers, name, description, assemblyPath, assemblyGroupName, assemblyGroupDescription);
		}

		/// <summary>
		/// Adds the group "name", which holds a child group "assemblyGroupName" that gives full
		/// trust to the assembly at assemblyPath. A group left under the same name is replaced.
		/// </summary>
		public static void AddSecurityPolicy(bool allUsers, string name, string description,
			string assemblyPath, string assemblyGroupName, string assemblyGroupDescription)
		{
			PolicyLevel level = GetPolicyLevel(allUsers);
			if (level == null)
				return;
			RemoveCodeGroup(level.RootCodeGroup, name);

			UnionCodeGroup group = new UnionCodeGroup(new AllMembershipCondition(),
				new PolicyStatement(new PermissionSet(PermissionState.None)));
			group.Name = name;
			group.Description = description;

			UnionCodeGroup assemblyGroup = new UnionCodeGroup(
				new UrlMembershipCondition(new Uri(Path.GetFullPath(assemblyPath)).AbsoluteUri),
				new PolicyStatement(new PermissionSet(PermissionState.Unrestricted)));
			assemblyGroup.Name = assemblyGroupName;
			assemblyGroup.Description = assemblyGroupDescription;

			group.AddChild(assemblyGroup);
			level.RootCodeGroup.AddChild(group);
			SecurityManager.SavePolicyLevel(level);
		}

		public static void RemoveSecurityPolicy(bool allUsers, string name)
		{
			PolicyLevel level = GetPolicyLevel(allUsers);
			if (level != null && RemoveCodeGroup(level.RootCodeGroup, name))
				SecurityManager.SavePolicyLevel(level);
		}

		private static PolicyLevel GetPolicyLevel(bool allUsers)
		{
			if (!SecurityManager.SecurityEnabled)
				return null;
			string label = allUsers ? "Machine" : "User";
			IEnumerator levels = SecurityManager.PolicyHierarchy();
			while (levels.MoveNext())
			{
				PolicyLevel level = (PolicyLevel)levels.Current;
				if (Globals.CompareOBDELIXStrings(level.Label, label))
					return level;
			}
			return null;
		}

		private static bool RemoveCodeGroup(CodeGroup parent, string name)
		{
			bool removed = false;
			foreach (CodeGroup child in parent.Children)
			{
				if (Globals.CompareOBDELIXStrings(child.Name, name))
				{
					parent.RemoveChild(child);
					removed = true;
				}
			}
			return removed;
		}
	}
}
