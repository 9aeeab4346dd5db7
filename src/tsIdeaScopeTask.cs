/*
 * Launches a browser process at a configured URL and appends the registration name as an escaped
 * company query parameter. LoadFromXml must run first, because it fills the URL and icon index
 * that ExecuteTask and the task display rely on.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Sage.UI.AppShell;

using Sage.GoldInterop.tsxCore;

namespace Sage.ApplicationServices.UI.Desktop
{
	public class tsIdeaScopeTask : BaseTask
	{
		public tsIdeaScopeTask() : base()
		{

		}

		private string PROCESS_ATTRIBUTE = "Process";
		private string URL_ATTRIBUTE = "URL";
		private string ICONINDEX_ATTRIBUTE = "IconIndex";

		private string _process;
		private string _url;

		protected override void LoadFromXml(XmlNode taskNode)
		{
			// All three attributes are required: a missing one makes GetNamedItem return null, and
			// reading .Value then throws.
			this._process = taskNode.Attributes.GetNamedItem(PROCESS_ATTRIBUTE).Value;
			this._url = taskNode.Attributes.GetNamedItem(URL_ATTRIBUTE).Value;
			this._iconIndex = Convert.ToInt16(taskNode.Attributes.GetNamedItem(ICONINDEX_ATTRIBUTE).Value);
			base.LoadFromXml (taskNode);
		}

		protected override void ExecuteTask(ITaskReference outerTask)
		{
			tsApplicationInfo appInfo = new tsApplicationInfo("TS");
			string	name  = appInfo.RegistrationName();
			// A null registration name yields "company=" with no value; a name like "A&B" is sent
			// as "A%26B" so the query string stays intact.
			Process.Start("IExplore.Exe", this._url + "?company=" + (name == null ? "" : Uri.EscapeDataString(name)));

		}
	}
}
