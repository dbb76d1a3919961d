/*
 * Stand-in for the CMS host's admin plug-in attribute and web forms base page.
 */
using System;
using System.Web.UI;

namespace EPiServer.PlugIn
{
	public enum PlugInArea
	{
		AdminMenu
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class GuiPlugInAttribute : Attribute
	{
		public string DisplayName { get; set; }
		public string Description { get; set; }
		public string LanguagePath { get; set; }
		public PlugInArea Area { get; set; }
		public string UrlFromModuleFolder { get; set; }
		public int SortIndex { get; set; }
	}
}

namespace EPiServer.Shell.WebForms
{
	public class SystemMessageContainer
	{
		public string Heading { get; set; }
		public string Description { get; set; }
	}

	public class WebFormsBase : Page
	{
		public SystemMessageContainer SystemMessageContainer { get; } = new SystemMessageContainer();
	}
}
