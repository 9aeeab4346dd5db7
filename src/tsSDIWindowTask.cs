/*
 * Runs an SDI window task that is gated by a setup warning and, when an app abbreviation is
 * configured, by a license use counter. LoadFromXml reads AppAbbreviation and CallContext, then
 * registers a close-message handler. ExecuteTask shows the warning if needed, takes a license,
 * registers once per process in the shared ActiveTaskRegistry and starts the window. The close
 * handler unregisters the task and releases the license. A warning suppression set through
 * CallContext applies only to the next execution.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

using Sage.Activation;
using Sage.Messaging;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	public class tsSDIWindowTask : SDIWindowTask
	{
		string _appAbbreviation;
		IUseCounter _useCountManager;
        /// <summary>
        /// Set from the CallContext attribute; ExecuteTask clears it at the end, whether or not the
        /// task ran.
        /// </summary>
        bool _bSuppressStartupWarningForCurrentContext;

		protected static readonly string CALL_CONTEXT_ATTRIBUTE = "CallContext";

		public tsSDIWindowTask() : base()
		{
		}

		protected override bool CanTaskExecute()
		{
			// Short-circuit: ContinueExcecute, which may show the warning dialog, runs only when
			// the base allows execution.
			return base.CanTaskExecute() && ContinueExcecute();
		}

		protected override void ExecuteTask(ITaskReference outerTask)
		{
			if (CanTaskExecute())
			{
				// With no abbreviation, no licenses are counted. Increment returning false means
				// every license is taken; the slot is claimed before the window opens.
				if (AppAbbreviation == null || UseCountManager.Increment())
				{
					// The lock covers only the check-and-register step; base.ExecuteTask runs
					// after the lock is released.
					lock (this.ActiveTaskRegistry)
					{
						ITaskInstance[] instances = this.ActiveTaskRegistry.RunningTaskInstances(this.ID);
						if (instances == null || instances.Length == 0)
						{
							this.ActiveTaskRegistry.Register(this, System.Diagnostics.Process.GetCurrentProcess().Id);
						}
					}
					base.ExecuteTask(outerTask);
				}
				else
				{
					int maxCount = UseCountManager.MaxCount;
					// maxCount 1 gives "1 user" and 3 gives "3 users".
					string msg = String.Format("This task is licensed for {0} user{1}. Currently all licenses are being used.\nNo additional operators can access the software at this time. Try again later or call your solution provider to allow additional operators access.", maxCount, maxCount > 1 ? "s" : "");
					MessageBox.Show(msg, this.ShortName, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
			}
            // The reset runs even when the task could not execute, so a suppression never carries
            // over to a later run.
            _bSuppressStartupWarningForCurrentContext = false;
		}

		protected override void LoadFromXml(XmlNode taskNode)
		{
			base.LoadFromXml(taskNode);
			SetAppAbbreviation(taskNode);
            this.SetCurrentCallContext(taskNode);
			RegisterForMessages();
		}

		protected override void SetIcon(XmlNode taskNode)
		{
			base.SetIcon(taskNode);
			// An index of 0 is treated as no icon from the base, and the default task icons are
			// used. If the icon already is the default one, the disabled icon is forced to match
			// it.
			if (_iconIndex == 0)
			{
				_iconIndex = this._appshell.ImageManager.IndexOfIcon("TimberlineTask");
				_disabledIconIndex = this._appshell.ImageManager.IndexOfIcon("TimberlineDisabledTask");
			}
			else if (_iconIndex == this._appshell.ImageManager.IndexOfIcon("TimberlineTask"))
			{
				_disabledIconIndex = this._appshell.ImageManager.IndexOfIcon("TimberlineDisabledTask");
			}
		}

		#region Message Handling

		private void RegisterForMessages()
		{
			// The ID is formatted with this task's ID, e.g. "ContentWindow.Close:42"; the handler
			// is bound by its method name.
			this.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(String.Format(CONTENTWINDOW_CLOSE_MSG, this.ID), this, "ContentWindowCloseMessageHandler");
		}

		private string ContentWindowCloseMessageHandler(string xmlTypeDescriptor, object argument)
		{
			IMessageTypeDescriptorReader descriptor = new MessageTypeDescriptorReader(xmlTypeDescriptor);
			if (descriptor.MessageId.StartsWith(CONTENTWINDOW_CLOSE_PREFIX))
			{
				Trace.WriteLine(">>> Before Lock in Close Handler");
				lock (this.ActiveTaskRegistry)
				{
					// Unregisters this task object directly instead of looking one up by ID.
					this.ActiveTaskRegistry.Unregister(this, System.Diagnostics.Process.GetCurrentProcess().Id);
				}
				Trace.WriteLine(">>> After Lock in Close Handler");
				// Decrements only when an abbreviation is set, mirroring the Increment in
				// ExecuteTask.
				if (this.AppAbbreviation != null)
				{
					this.UseCountManager.Decrement();
				}
			}
			SuccessResponse response = new SuccessResponse();
			return response.Xml;
		}

		#endregion

		#region Private methods
		private void SetAppAbbreviation(XmlNode taskNode)
		{
			XmlNode attribute = taskNode.Attributes.GetNamedItem(APP_ABBREVIATION_ATTRIBUTE);
			if (attribute != null)
			{
				AppAbbreviation = attribute.Value;
			}

		}

		/// <summary>
		/// Creates the counter lazily on first access and reuses it after that; it stays null while
		/// no abbreviation is set.
		/// </summary>
		private IUseCounter UseCountManager
		{
			get
			{
				if (_useCountManager == null && AppAbbreviation != null)
				{
					_useCountManager = AccountingUseCountManagerFactory.Create(AppAbbreviation);
				}
				return _useCountManager;
			}
		}

        private void SetCurrentCallContext(XmlNode taskNode)
        {
            XmlNode attribute = taskNode.Attributes.GetNamedItem(CALL_CONTEXT_ATTRIBUTE);
            if (attribute != null)
            {
                // The comparison ignores case, so "suppresssetupwarning" sets true; any other
                // value sets false, and a missing attribute leaves the flag unchanged.
                this._bSuppressStartupWarningForCurrentContext = string.Compare(attribute.Value, SUPPRESS_SETUP_WARNING, true) == 0;
            }

        }

		private bool ContinueExcecute()
		{
			// check to see if startup warning is suppressed
			if (!SuppressStartupWarning())
			{
				SetupWizardWarning setupWizardWarning = new SetupWizardWarning();
				// returns zero for a cancel, >0 to run the task
				int rc = setupWizardWarning.Show();
				// A positive result runs the task; zero or a negative result cancels it.
				return rc <= 0 ? false : true;
			}
			return true;
		}

        /// <summary>
        /// The per-context flag takes precedence. Otherwise the extended data's
        /// SuppressSetupWarning attribute is parsed by XmlConvert.ToBoolean, which accepts "true",
        /// "1", "false" and "0"; other text throws FormatException, which is caught, and the result
        /// stays false.
        /// </summary>
        private bool SuppressStartupWarning()
        {
            bool suppressStartupWarningFlag = this._bSuppressStartupWarningForCurrentContext;
            if (suppressStartupWarningFlag == false && this.ExtendedTaskDataNode != null)
            {
                XmlNode attribute = this.ExtendedTaskDataNode.Attributes.GetNamedItem(tsSDIWindowTask.SUPPRESS_SETUP_WARNING_ATTRIBUTE);
                if (attribute != null)
                {
                    try
                    {
                        suppressStartupWarningFlag = System.Xml.XmlConvert.ToBoolean(attribute.Value);
                    }
                    catch (FormatException)
                    {
                        // we ignore, return default
                    }
                }
            }
            return suppressStartupWarningFlag;
        }


        #endregion

        #region Accessors

        public string AppAbbreviation
		{
			get
			{
				return _appAbbreviation;
			}
			set
			{
				_appAbbreviation = value;
			}
		}

		/// <summary>
		/// This is a modeless task; however, it is a child window that most times expects to be modal when launching DataWindows.
		/// </summary>
		public new bool IsModal
		{
			get
			{
				return false;
			}
			set
			{
			}
		}
		#endregion

		private static readonly string APP_ABBREVIATION_ATTRIBUTE = "AppAbbreviation";

		private static readonly string CONTENTWINDOW_CLOSE_MSG = "ContentWindow.Close:{0}";
		private static readonly string CONTENTWINDOW_CLOSE_PREFIX = "ContentWindow.Close";
        /// <summary>
        /// The same text serves as the CallContext value that suppresses the warning and as the
        /// extended-data attribute name.
        /// </summary>
        private static readonly string SUPPRESS_SETUP_WARNING = "SuppressSetupWarning";
        private static readonly string SUPPRESS_SETUP_WARNING_ATTRIBUTE = "SuppressSetupWarning";
	}
}
