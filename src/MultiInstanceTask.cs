/*
 * Extends the single-instance task so that several instances of the same task can run at once, up
 * to a configurable cap. LoadFromXml reads the cap from the InstanceLimit attribute of the task
 * XML, and WriteTaskInfoAttributes writes it back under the same name, so a saved task keeps its
 * limit. On execution the task asks the active task registry for running instances of this task
 * ID. With none running it spawns directly; otherwise it shows SelectTaskInstanceForm and either
 * spawns a new instance or brings the chosen instance's window to the front.
 */
using System;
using System.Xml;
using Sage.Presentation.Common.ProcessExecution;
using Sage.UI.AppShell;
using Sage.UI.Desktop;

namespace Sage.ApplicationServices.UI.Desktop
{
	[System.Runtime.InteropServices.ComVisible(false)]
	public class MultiInstanceTask : SingleInstanceTask
	{
        /// <summary>
        /// Signifies that there is no limit in the <see cref="MultiInstanceTask.InstanceLimit"/> property value.
        /// </summary>
        private static readonly int INFINITE_LIMIT = -1;
        /// <summary>
        /// The name of the InstanceLimit XML attribute.
        /// </summary>
        protected static readonly string INSTANCE_LIMIT_ATTRIBUTE = "InstanceLimit";
        /// <summary>
        /// The maximum number of a specific selectable views in AppShell Portfolio allowed.
        /// </summary>
        private int _instanceLimit = INFINITE_LIMIT;

		public MultiInstanceTask()
		{
		}

        /// <summary>
        /// Tell the maximum number of a specific selectable views in AppShell Portfolio allowed.
        /// </summary>
        public int InstanceLimit
        {
            get
            {
                return _instanceLimit;
            }
            set
            {
                _instanceLimit = value;
            }
        }

        protected override void LoadFromXml(XmlNode taskNode)
        {
            base.LoadFromXml(taskNode);
            // Runs after the base load so that the attribute, when present, replaces the default
            // of -1; when it is absent the limit stays unlimited.
            SetInstanceLimit(taskNode);
        }

        protected override void ExecuteTask(ITaskReference outerTask)
        {
            if (!CanTaskExecute())
            {
                return;
            }
            ITaskInstance[] runningInstances = ActiveTaskRegistry.RunningTaskInstances(this.ID);
            if (runningInstances != null && runningInstances.Length > 0)
            {
                // Example: with InstanceLimit 3, two running instances allow a new one and three
                // do not; with -1 a new one is always offered.
                bool isNewInstanceAllowed = (this.InstanceLimit == INFINITE_LIMIT || runningInstances.Length < this.InstanceLimit);
                SelectTaskInstanceForm selectForm = new SelectTaskInstanceForm(_appshell.Theme, isNewInstanceAllowed, runningInstances);
                // Any result other than OK leaves everything as it is, and the form is disposed
                // either way.
                if (selectForm.ShowDialog(_appshell) == System.Windows.Forms.DialogResult.OK)
                {
                    if (selectForm.CreateNewInstance)
                    {
                        SpawnNewTaskInstance();
                    }
                    else
                    {
                        BringTimberlineTaskWindowToFront(selectForm.TaskInstance.WindowHandle);
                    }
                }
                selectForm.Dispose();
            }
            else
            {
                // The limit is not checked when nothing is running yet, so the first instance
                // always spawns here.
                SpawnNewTaskInstance();
            }
        }

        protected override void WriteTaskInfoAttributes(XmlDocument taskDocument, XmlElement taskInfoElement)
        {
            base.WriteTaskInfoAttributes(taskDocument, taskInfoElement);
            taskInfoElement.Attributes.Append(GetInstanceLimit(taskDocument));
        }

        private XmlAttribute GetInstanceLimit(XmlDocument taskDocument)
        {
            XmlAttribute instanceLimit = taskDocument.CreateAttribute(INSTANCE_LIMIT_ATTRIBUTE);
            instanceLimit.Value = Convert.ToString(this.InstanceLimit);
            return instanceLimit;
        }

        /// <summary>
        /// Sets the instance limit from the TaskInfo XML file.
        /// </summary>
        /// <param name="taskNode"></param>
        private void SetInstanceLimit(XmlNode taskNode)
        {
            XmlNode instanceNode = taskNode.Attributes.GetNamedItem(INSTANCE_LIMIT_ATTRIBUTE);

            if (instanceNode != null)
            {
                // A value that is not an integer makes Convert.ToInt32 throw, so loading fails
                // instead of falling back to unlimited.
                this.InstanceLimit = Convert.ToInt32(instanceNode.Value);
            }
        }
	}
}
