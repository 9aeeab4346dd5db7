using System;
using System.Diagnostics;
using System.IO;

using Sage.Configuration;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	public class tsObjectTask : ExternalTaskWrapper
	{
		public tsObjectTask() : base() {}

		protected override void SetDefaultIcon() 
		{
			// Lower-casing makes the match case-insensitive, so ".MAC" counts as a macro.
			string extension = Path.GetExtension(this.Arguments).ToLower(); 
			if (extension == ".mac") 
			{ 
				this._iconIndex = this._appshell.ImageManager.IndexOfIcon("Macro");
				this._disabledIconIndex = this._appshell.ImageManager.IndexOfIcon("MacroDim");
			}
			else if (extension == ".prn") 
			{
				this._iconIndex = this._appshell.ImageManager.IndexOfIcon("PRNFile");
				// PRN files use the same icon for the enabled and disabled states.
				this._disabledIconIndex = this._appshell.ImageManager.IndexOfIcon("PRNFile");
			}
			else 
				base.SetDefaultIcon();
		}

		protected override ProcessStartInfo CreateTaskInstanceStartInfo()
		{
			ProcessStartInfo startInfo = base.CreateTaskInstanceStartInfo();
			// Need to ShellExecute the external task in tsObject.exe
			startInfo.UseShellExecute = true;
			// The working directory is read from the shell data store under the shell ID plus
			// "DataFolder".
			startInfo.WorkingDirectory = (string)this._appshell.GlobalDataStore.GetData(this._appshell.ID + "DataFolder");
			return startInfo;
		}

		protected override string CreateTaskInstanceCommandLineArgs()
		{
			return CreateCommandLine();
		}

		/// <summary>
		/// Special case for programs that are executed using tsObject.exe. This method adds the operator id
		/// and password to the command line being used to start the process.
		/// </summary>
		private string CreateCommandLine()
		{
			DesktopOperator operInfo = new DesktopOperator(this._appshell);
			// Only the resolved path is quoted, so it may contain spaces. The operator id and
			// password follow as bare arguments.
			return string.Format("\"{0}\" {1} {2}", Paths.ResolveUrl(this.Arguments), operInfo.Id, operInfo.Password);
		}
	}
}
