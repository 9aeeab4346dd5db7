/*
 * Desktop shell task and folder types. ExternalTaskWrapper queues an optional CallContext
 * attribute from its task XML. Before the task runs, it shows a setup warning unless the oldest
 * context is SuppressSetupWarning, and it drops a context when the task will not run or when the
 * flag was used. HeaderSettingTaskFolder reads the File attribute of the first TaskInfo element in
 * its definition and subscribes to the broadcast FileIO.WriteHeader message for that file,
 * refreshing its contents whenever that message arrives.
 */
using System;
using System.Collections;
using System.Xml;

using Sage.ApplicationServices.UI;
using Sage.Diagnostics;
using Sage.LS1.Messaging;
using Sage.Messaging;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class ExternalTaskWrapper : ExternalTask
    {
		#region Constructors

		public ExternalTaskWrapper() : base()
        {
		}

		#endregion

		#region overrides

		/// <summary>
		/// Allow the task to load its own properties.
		/// </summary>
		/// <param name="taskNode">The xml snippet, in which to look for properties.</param>
		protected override void LoadFromXml(System.Xml.XmlNode taskNode)
		{
			base.LoadFromXml(taskNode);

			// Base properties load first. Each load with a non-empty CallContext attribute then
			// adds one queue entry.
			SetCurrentCallContext(taskNode);
		}

		#endregion

		#region Methods

        /// <summary>
        /// Either refusal removes the oldest call context so it does not apply to a later run. When
        /// the task is allowed after the warning was accepted, the context stays queued.
        /// </summary>
        protected override bool CanTaskExecute()
        {
            bool bGood = true;

            if (!(base.CanTaskExecute()))
            {
                RemoveCallContext();
                bGood = false;
            }
            else if( false == ContinueExcecute() )
            {
                RemoveCallContext();
                bGood = false;
            }

            return bGood;
        }

        bool ContinueExcecute()
        {
            bool bRetval = true;

            lock (this)
            {
                // The comparison is case-insensitive. With an empty queue CallContext is null,
                // which compares unequal, so the warning is shown. The task proceeds only if Show
                // returns a positive value; a matching flag is instead dequeued with no dialog.
                if (string.Compare(CallContext, _overrideSetupWarningFlag, true) != 0)
                {
                    SetupWizardWarning wiz = new SetupWizardWarning();

                    bRetval = (wiz.Show() > 0);
                }
                else
                {
                    this.RemoveCallContext();
                }
            }

            return bRetval;
        }

		private void SetCurrentCallContext(XmlNode taskNode)
		{
			// An absent or empty attribute leaves the queue unchanged.
			XmlNode callContext = taskNode.Attributes.GetNamedItem(CALL_CONTEXT_ATTRIBUTE);
			if (callContext != null)
			{
				string tempContext = callContext.Value;
				if ((tempContext != null) && (tempContext.Length > 0))
				{
					CallContext = tempContext;
				}
			}
		}


        protected static readonly string CALL_CONTEXT_ATTRIBUTE = "CallContext";

        protected bool _bMessagingInitialized = false;

        const string _overrideSetupWarningFlag = "SuppressSetupWarning";

        #endregion

        #region properties

        /// <summary>
        /// First in, first out: the getter peeks the oldest context, the setter appends, and
        /// RemoveCallContext drops the oldest, all under lock(_callContext).
        /// </summary>
        private readonly Queue _callContext = new Queue();

        public string CallContext
        {
            get
            {
                string currentCallContext = null;

                lock (_callContext)
                {
                    if (_callContext.Count > 0)
                    {
                        currentCallContext = _callContext.Peek() as string;
                    }
                }

                return currentCallContext;
            }

            set
            {
                // Null or empty values are rejected before anything is queued.
                ArgumentValidator.ValidateNonEmptyString(value, "callContext", "ExternalTaskWrapper");

                lock (_callContext)
                {
                    _callContext.Enqueue(value);
                }

            }
        }

        /// <summary>
        /// Does nothing on an empty queue.
        /// </summary>
        public void RemoveCallContext()
        {
            lock (_callContext)
            {
                if (_callContext.Count > 0)
                {
                    _callContext.Dequeue();
                }
            }
        }

        #endregion
	}

    public class HeaderSettingTaskFolder : TaskFolder
	{
		#region Constructor

		public HeaderSettingTaskFolder() : base()
        {
		}

		#endregion

		#region overrides

		/// <summary>
		/// Allow the task folder to load its own properties.
		/// </summary>
		protected override void LoadFromXml()
		{
			base.LoadFromXml();

            // Only the first TaskInfo element anywhere in the definition is used, and GetAttribute
            // returns an empty string when File is absent. A definition without TaskInfo throws
            // before any handler is registered.
            System.Xml.XPath.XPathNavigator navigator = new System.Xml.XPath.XPathDocument(new System.IO.StringReader(this._xmlTaskDefinition)).CreateNavigator();
            System.Xml.XPath.XPathNodeIterator iter = navigator.Select("//TaskInfo");
            if (iter.MoveNext())
            {
                _file = iter.Current.GetAttribute("File", string.Empty);
            }
            else
            {
                throw new InvalidOperationException("Invalid Xml Task Definition");
            }

            RegisterMessageHandlers();
		}

		#endregion

		#region Operations

        void RegisterMessageHandlers()
        {

            // A File of "gl" gives FileIO.WriteHeader.GL. The handler is bound by method name, so
            // renaming OnHeaderChanged breaks the subscription.
            string fileIO_Message = string.Format(FILE_IO_WRITE_HEADER, _file.ToUpper());
            GlobalMessageDispatcher.RegisterMessageTargetDelegate(fileIO_Message, this, "OnHeaderChanged");
        }

        protected IMessageTargetDispatcher GlobalMessageDispatcher
        {
            get
            {
                // _appshell must implement IMessageTargetDispatchers, or the cast throws
                // InvalidCastException.
                IMessageTargetDispatchers dispatchers = (IMessageTargetDispatchers)_appshell;
                return dispatchers["BROADCAST"];
            }
        }

        /// <summary>
        /// The message contents are ignored, so any header write for the file triggers a refresh.
        /// </summary>
        void OnHeaderChanged(string xmlTypeDescriptor, object argument)
        {
            base.OnFolderContentsChanged();
        }


        static readonly string FILE_IO_WRITE_HEADER = "FileIO.WriteHeader.{0}";

        private string _file;

        #endregion

	}
}
