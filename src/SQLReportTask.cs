using System.Xml;
using Sage.Diagnostics;
using Sage.Messaging;
using Sage.Messaging.Shared;
using Sage.Presentation.Common;
using Sage.Presentation.Common.ProcessExecution;
using Sage.Presentation.Reporting;
using Sage.UI;
using Sage.UI.AppShell;
using Sage.UI.Desktop;
using Sage.Windows.Forms.CompositeControls;

namespace Sage.ApplicationServices.UI.Desktop
{
    /// <summary>
    /// Launches SQL Reporting
    /// </summary>
    public class SQLReportTask : BaseTask
    {
        public SQLReportTask()
        {

        }
        #region private consts
        private const string REPORT_PATH_ATTRIBUTE = "ReportPath";
        private const string GROUP_PATH_ATTRIBUTE = "GroupPath";
        private const string ACTIVITY_ID_ATTRIBUTE = "Activity";
        #endregion
        #region public methods
        /// <summary>
        /// Execute this task and tell the user where the SQL report is opened.
        /// </summary>
        /// <param name="outerTask">The task that executed this task.</param>
        protected override void ExecuteTask(ITaskReference outerTask)
        {

            // if cant execute exit.
            if (!CanTaskExecute())
                return;

            // Only a message is shown; the report path, group path and activity read at
            // initialization are not used here.
            System.Windows.Forms.MessageBox.Show("Open a SQL report on print hub");
        }
        #endregion
        #region overrides

        private string _groupPath;
        private string _reportPath;
        private string _activityId;

        protected override void InitializeTask()
        {
            // All three attributes must be present: GetNamedItem returns null for a missing one,
            // and reading Value on it throws.
            _reportPath = ExtendedTaskDataNode.Attributes.GetNamedItem(REPORT_PATH_ATTRIBUTE).Value;
            _groupPath = ExtendedTaskDataNode.Attributes.GetNamedItem(GROUP_PATH_ATTRIBUTE).Value;
            _activityId = ExtendedTaskDataNode.Attributes.GetNamedItem(ACTIVITY_ID_ATTRIBUTE).Value;
        }

        protected override string GetTypeDescription()
        {
            return string.Empty;
        }

        protected override void LoadFromXml(XmlNode taskNode)
        {
            base.LoadFromXml(taskNode);
            // The icon is looked up after the base has loaded the task.
            _iconIndex = _appshell.ImageManager.IndexOfIcon("Report");
        }

        /// <summary>
        /// writes the taskInfoElement
        /// </summary>
        /// <param name="taskDocument"></param>
        /// <param name="taskInfoElement"></param>
        protected override void WriteTaskInfoAttributes(System.Xml.XmlDocument taskDocument, System.Xml.XmlElement taskInfoElement)
        {
            base.WriteTaskInfoAttributes(taskDocument, taskInfoElement);
        }

        /// <summary>
        /// determines if the task instance can be created.
        /// </summary>
        /// <returns></returns>
        protected override bool CanTaskExecute()
        {
            return base.CanTaskExecute();
        }
        #endregion
    }
}
