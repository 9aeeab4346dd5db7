/*
 * Creates a tsObjectTask for a file so that it runs through tsObject.exe under the accounting
 * path.
 */
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	public class tsObjectTaskFactory : TaskFactoryBase
	{
		public override ITask CreateTask(string fileNameAndPath) 
		{
			tsObjectTask objTask = new tsObjectTask();
			objTask.Initialize(this._appshell, "tspath://accounting/tsObject.exe" , fileNameAndPath);
			return objTask;
		}
	}
}
