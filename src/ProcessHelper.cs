using System;
using System.Collections.Specialized;
using System.Diagnostics;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// Helper class for keen track of process previously spawned with the same app
	/// </summary>
	internal class ProcessHelper
	{
		/// <summary>
		/// This static instance of ListDictionary is used to keep the relationship of variuos processes spawned
		/// as the app. Due tot he fact this collection is static each new object of the TimberlineApplicationTaskTarget class
		/// will have access to this as well. This is needed when the task is for the same process as an existing one.
		/// </summary>
		static ListDictionary tasksProcessList = new ListDictionary();

		/// <summary>
		/// Get the process for a given application abbreviation
		/// </summary>
		/// <param name="appName"></param>
		/// <returns></returns>
        public static Process GetProcessForApp(string appName)
        {
            Process appProcess = null;           
            lock (tasksProcessList)
            {
                if (tasksProcessList.Contains(appName))
                {
                    appProcess = ((TasksProcess)tasksProcessList[appName]).ProcessForTasks;
                    bool isRunning = true;
                    try
                    {
                        // HasExited can throw, for example when the process is no longer
                        // reachable; that case is treated as exited.
                        isRunning = !appProcess.HasExited;
                    }
                    catch
                    {
                        isRunning = false;
                    }
                    if (!isRunning)
                    {
                        // A dead entry is removed here, so the caller gets null and can start a
                        // new process.
                        tasksProcessList.Remove(appName);
                        appProcess = null;
                    }
                }
            }
            return appProcess;
        }
		/// <summary>
		/// Add an abbreviation and process reference to the ListDictionary
		/// </summary>
		/// <param name="appName"></param>
		/// <param name="appProcess"></param>
		static void AddProcessForApp(string appName, Process appProcess)
		{
			// Callers must hold the lock on tasksProcessList. The first process recorded for a
			// name is kept; a later one under the same name is not added.
			if (!tasksProcessList.Contains(appName))
			{
				tasksProcessList.Add(appName, new TasksProcess(appProcess));
                // Exited is raised only when EnableRaisingEvents is true; the handler drops the
                // entry.
                appProcess.EnableRaisingEvents = true; 
                appProcess.Exited += new EventHandler(process_Exited);
			}
		}

		/// <summary>
		/// Add an application abbreviatin, process and TimberlineAppliactionTaskTarget to the ListDictionary
		/// </summary>
		/// <param name="appName"></param>
		/// <param name="appProcess"></param>
		/// <param name="taskTarget"></param>
        public static void AddProcessAndTargetForApp(string appName, Process appProcess, TimberlineApplicationTaskTarget taskTarget)
        {
            if (!string.IsNullOrEmpty(appName) && appProcess != null && taskTarget != null)
            {
                lock (tasksProcessList)
                {
                    AddProcessForApp(appName, appProcess);
                    // make sure tasksProcessList contians entry for appName.
                    if (((TasksProcess)tasksProcessList[appName]).ProcessForTasks == appProcess)
                    {
                        ((TasksProcess)tasksProcessList[appName]).AddTaskTarget(taskTarget);
                    }
                }
            }
        }
        /// <summary>
        /// Check if the TaskProcess of procid should exit or not.
        /// </summary>
        /// <param name="procID"></param>
        /// <returns></returns>
        public static bool CanProcessExit(int procID)
        {
            lock (tasksProcessList)
            {
                string key = GetTaskProcessKeyByProcID(procID);
                if (!string.IsNullOrEmpty(key))
                {
                    return ((TasksProcess)tasksProcessList[key]).ProcessCanExit();
                }

                // A process that is not tracked may always exit.
                return true;
            }
        }

        private static string GetTaskProcessKeyByProcID(int procID)
        {
            try
            {
                // Callers hold the lock. If reading a process Id throws, the loop stops and an
                // empty key is returned, so CanProcessExit answers true.
                foreach (System.Collections.DictionaryEntry tasksProcess in tasksProcessList)
                {
                    if (((TasksProcess)tasksProcess.Value).ProcessForTasks.Id == procID)
                    {
                        return (string)tasksProcess.Key;
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private static string GetTaskProcessKeyByProcess(Process proc)
        {
            foreach (System.Collections.DictionaryEntry tasksProcess in tasksProcessList)
            {
                // Matched by reference, because the sender of Exited is the same Process object
                // that was stored.
                if (((TasksProcess)tasksProcess.Value).ProcessForTasks == proc)
                {
                    return (string)tasksProcess.Key;
                }
            }
            return string.Empty;
        }

		/// <summary>
		/// Exited can arrive on a worker thread, so the lookup and removal are done under the same
		/// lock as every other access.
		/// </summary>
		private static void process_Exited(object sender, EventArgs e)
		{
            lock (tasksProcessList)
            {
                //It is possible to have multiple instances of a particular task. We need to unregister all of them.
                Process proc = sender as Process;
                if (proc != null)
                {
                    string key = GetTaskProcessKeyByProcess(proc);
                    if (!string.IsNullOrEmpty(key))
                    {
                        ((TasksProcess)tasksProcessList[key]).UnregisterAllTask();
                        tasksProcessList.Remove(key);
                    }
                }
            }
		}
	}
}
