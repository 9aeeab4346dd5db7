/*
 * Runs an external application task whose process starts in the AppShell data folder. The process
 * gets a NOCHAIN command line with the current operator's ID and password, plus any configured
 * arguments; the executable is named by the Application attribute through ProcessAttributeName.
 */
using System;
using System.Diagnostics;
using System.Xml;
using Sage.Messaging;
using Sage.Presentation.Common.ProcessExecution;
using Sage.UI.AppShell;
using Sage.UI.Desktop;

namespace Sage.ApplicationServices.UI.Desktop
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class NoChainTask : ExternalTaskWrapper
	{
		protected static readonly string APPLICATION_ATTRIBUTE        = "Application";
		private DesktopOperator _desktopOperator;

		protected override void LoadFromXml(XmlNode taskNode)
		{
			base.LoadFromXml(taskNode);
		}

		protected override ProcessStartInfo CreateTaskInstanceStartInfo()
		{
			ProcessStartInfo psi = base.CreateTaskInstanceStartInfo ();
			// The folder is looked up in the global data store under the shell ID followed by
			// DataFolder.
			psi.WorkingDirectory = (string)this._appshell.GlobalDataStore.GetData(_appshell.ID + "DataFolder");
			return psi;
		
		}

		protected override string CreateTaskInstanceCommandLineArgs()
		{
			return CreateNoChainCommandLine();
		}

		protected override string ProcessAttributeName
		{
			get { return NoChainTask.APPLICATION_ATTRIBUTE; }
		}

		protected DesktopOperator CurrentOperator
		{
			get
			{
				if (_desktopOperator == null)
				{
					_desktopOperator = new DesktopOperator(_appshell);
				}
				return _desktopOperator;
			}
		}

		private string CreateNoChainCommandLine()
		{
			//NOCHAIN < operatorname > < password >
			string noChainCommandLine = string.Format("NOCHAIN \"{0}\" \"{1}\"",
				CurrentOperator.Id, CurrentOperator.Password);

            if (Arguments != null && Arguments.Length > 0)
            {
                // Example: operator op1, password pw and Arguments X give NOCHAIN "op1" "pw" "X";
                // the whole argument string is wrapped in one pair of quotes.
                noChainCommandLine += " \"" + Arguments + "\"";
            }
			return noChainCommandLine.Trim();
		}

	}
}
