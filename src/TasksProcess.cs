using System;
using System.Collections;
using System.Diagnostics;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// This class holds the relationship between the same running process and its target
	/// since there can be multiple taks rs spawning the same process.
	/// </summary>
	internal class TasksProcess
	{
		Process theProcess;

        ArrayList taskTargetList = new ArrayList();

		/// <summary>
		/// Private, so an instance always has a process.
		/// </summary>
		private TasksProcess()
		{
		}

		public TasksProcess(Process p)
		{
			ProcessForTasks = p;
		}

		public System.Diagnostics.Process ProcessForTasks
		{
			get {return theProcess;}
			protected set {theProcess = value;}
		}

        public void AddTaskTarget(TimberlineApplicationTaskTarget target)
        {
            lock (taskTargetList)
            {
                // A target is added at most once.
                if (!taskTargetList.Contains(target))
                {
                    taskTargetList.Add(target);
                }
            }
        }

        /// <summary>
        /// False while any target's task still has a registered instance for that target's cached
        /// process id; true when there are no targets.
        /// </summary>
        public bool ProcessCanExit()
        {
            lock (taskTargetList)
            {
                foreach (TimberlineApplicationTaskTarget target in taskTargetList)
                {
                    BaseTask task = (BaseTask)target.Task;
                    ITaskInstance inst = task.ActiveTaskRegistry.Find(task.ID, target.CacheProcessID);
                    if (inst != null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
		/// <summary>
        /// Unregister the all tasks associated with this process
		/// </summary>
        public void UnregisterAllTask()
        {
            // Only the first target is used, because all targets here share one process id. With
            // no targets nothing happens.
            if (taskTargetList.Count > 0)
            {
                int processId = ((TimberlineApplicationTaskTarget)taskTargetList[0]).CacheProcessID;
                ((BaseTask)((TimberlineApplicationTaskTarget)taskTargetList[0]).Task).ActiveTaskRegistry.UnregisterAllTaskForProcess(processId);
            }

        }
    }

}
