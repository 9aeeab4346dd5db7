using System;
using System.Windows.Forms;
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
	/// Report manager task. This object is instantiated when you 
	/// click the main menu and select the report manager. this object will
	/// display a list of reports from which you see report details as 
	/// well as edit report details. the report detail dialog is used here.
	/// </summary>
	public class ReportManagerTask : BaseTask
	{
		protected readonly string		RptMnuMessage        = "ReportMenuChange";
		protected readonly string		RptMessageFormat     = "TaskStarted:{0}";
		protected readonly string		APP_ABBREVIATION_ATTRIBUTE = "Application";
		/// <summary>
		/// Stays null when the task XML has no Application attribute; it is passed as is to the
		/// data manager.
		/// </summary>
		private string appOrigin;


		public ReportManagerTask()
		{	
		}

		protected override void InitializeTask()
		{
		}

		protected override string GetTypeDescription()
		{
			return String.Empty;
		}

		/// <summary>
		/// loads from XML.
		/// </summary>
		/// <param name="taskNode"></param>
		protected override void LoadFromXml(XmlNode taskNode)
		{
			// The base loads first; the icon index is set after it.
			base.LoadFromXml(taskNode);
			SetAppAbbreviation(taskNode);
			this._iconIndex = this._appshell.ImageManager.IndexOfIcon("TimberlineTask");
		}
		
		/// <summary>
		/// determines application name or abbreviation from where this 
		/// object is called.
		/// </summary>
		/// <param name="taskNode"></param>
		private void SetAppAbbreviation(XmlNode taskNode)
		{
			XmlNode appNode = taskNode.Attributes.GetNamedItem(APP_ABBREVIATION_ATTRIBUTE);

			if (appNode != null)
			{
				appOrigin = appNode.Value;
			}	
		}


		/// <summary>
		/// writes the taskInfoElement
		/// </summary>
		/// <param name="taskDocument"></param>
		/// <param name="taskInfoElement"></param>
		protected override void WriteTaskInfoAttributes(System.Xml.XmlDocument taskDocument, System.Xml.XmlElement taskInfoElement)
		{
			base.WriteTaskInfoAttributes (taskDocument, taskInfoElement);
		}


		/// <summary>
		/// Creates the report details dialog when the user clicks report 
		/// managerfrom the main menu.
		/// </summary>
		/// <param name="outerTask"></param>
		protected override void ExecuteTask(ITaskReference outerTask)
		{
			if (!CanTaskExecute())
				return;

            // This one data manager is shared by the detail panel, the tree and the dialog.
            IDataManager dataManager = new ReportManagerDataManager(appOrigin, _appshell);

            ReportDetailPanel detailPanel = new ReportDetailPanel();
            // Both panels are initialized before they are handed to the dialog in Initialize.
            detailPanel.Initialize(dataManager);

            ReportListTreeView listTreeView = new ReportListTreeView();
            listTreeView.Initialize(dataManager);
            // Every list refresh broadcasts ReportMenuChange on the shell's message board.
            listTreeView.ListRfreshed += new EventHandler<EventArgs>(list_ListRfreshed);

			DataSetupForm dlg = new DataSetupForm();
			dlg.WindowTitle = "Reports Manager";
            dlg.DetailHeader = "Report Detail";
			dlg.DisplayAddButton = true;
			dlg.DisplayCopyButton = false;
			dlg.DisplayDeleteButton = true; 

                // pass in data and reference to list and detail panels
			dlg.Initialize("Report",
                listTreeView,
				detailPanel, 
				dataManager);

            // add 'move' button
            dlg.AddButtonToListToolStrip("Move", new EventHandler(listTreeView.OnMove));

            // add 'print' button
            dlg.AddButtonToListToolStrip("Print", new EventHandler(listTreeView.OnPrint));

            // Shown modally with no owner; this call blocks until the dialog closes.
            dlg.ShowDialog();
            dlg.Dispose();
		}

        private void list_ListRfreshed(object sender, EventArgs e)
        {
            // The message is built only from the ReportMenuChange type and carries no data.
            MessageTypeDescriptor message = new MessageTypeDescriptor(RptMnuMessage);
            _appshell.BroadcastMessageBoard.SendMessage(message.Xml, _appshell);
        }

		/// <summary>
		/// determines if the task instance can be created.
		/// </summary>
		/// <returns></returns>
		protected override bool CanTaskExecute()
		{
			return base.CanTaskExecute();
		}
	}
}
