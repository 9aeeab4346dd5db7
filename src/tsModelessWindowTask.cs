/*
 * Opens and closes document windows for a modeless task through messages. LoadFromXml registers
 * two message targets whose IDs embed this task's ID. The open handler builds a form from the
 * configured assembly and type, initializes it from an XML payload and shows it at a given
 * position. The close handler unregisters the named task instance. ExecuteTask registers the task
 * once per process before delegating to the base, and both paths lock the shared
 * ActiveTaskRegistry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

using Sage.Activation;
using Sage.Messaging;
using Sage.UI.AppShell;

namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// A task that is modeless but behaves more like a modeless child form.
	/// </summary>
	public class tsModelessWindowTask : ModelessWindowTask
	{
		/// <summary>
		/// {0} is filled with the task ID in RegisterForMessages, so each task listens on its own
		/// ID, e.g. "ModelessWindow.OpenDocument:42".
		/// </summary>
		public static readonly string MODELESSWINDOW_CLOSE_DOCUMENT_MSG = "ModelessWindow.CloseDocument:{0}";
		public static readonly string MODELESSWINDOW_OPEN_DOCUMENT_MSG = "ModelessWindow.OpenDocument:{0}";

		/// <summary>
		/// Names expected in the open message's XML payload: a DocumentWindow element carrying
		/// DocumentID, TaskID and WindowPosition attributes.
		/// </summary>
		public static readonly string XML_ELEMENT_DOCUMENT = "DocumentWindow";
		public static readonly string XML_ATTRIBUTE_DOCUMENTID = "DocumentID";
		public static readonly string XML_ATTRIBUTE_TASKID = "TaskID";
		public static readonly string XML_ATTRIBUTE_WINDOWPOSITION = "WindowPosition";

		/// <summary>
		/// The handlers test only this prefix, so any text after the colon passes the check.
		/// </summary>
		private static readonly string MODELESSWINDOW_CLOSE_DOCUMENT_PREFIX = "ModelessWindow.CloseDocument";
		private static readonly string MODELESSWINDOW_OPEN_DOCUMENT_PREFIX = "ModelessWindow.OpenDocument";

		private static readonly string APP_ABBREVIATION_ATTRIBUTE = "AppAbbreviation";

		string _appAbbreviation;
		IUseCounter _useCountManager;

		public tsModelessWindowTask() : base()
		{
		}

		protected override bool CanTaskExecute()
		{
			return base.CanTaskExecute();
		}

		protected override void ExecuteTask(ITaskReference outerTask)
		{
			if (CanTaskExecute())
			{
				// Holding the lock makes the running-instance check and the registration one step,
				// so concurrent executions cannot both register; base.ExecuteTask also runs under
				// this lock.
				lock (this.ActiveTaskRegistry)
				{
					ITaskInstance[] instances = this.ActiveTaskRegistry.RunningTaskInstances(this.ID);
					if (instances == null || instances.Length == 0)
					{
						this.ActiveTaskRegistry.Register(this, System.Diagnostics.Process.GetCurrentProcess().Id);
					}
					base.ExecuteTask(outerTask);
				}
			}
		}

		protected override void LoadFromXml(XmlNode taskNode)
		{
			// Message registration comes after the base load; the registered message IDs embed
			// this.ID.
			base.LoadFromXml(taskNode);
			RegisterForMessages();
		}

		#region Message Handling

		/// <summary>
		/// The argument must be an XML string. Missing attributes leave defaults: a null document
		/// ID, no task lookup and position (0,0).
		/// </summary>
		private string ModelessWindowOpenMessageHandler(string xmlTypeDescriptor, object argument)
		{
			IMessageTypeDescriptorReader descriptor = new MessageTypeDescriptorReader(xmlTypeDescriptor);
			if (descriptor.MessageId.StartsWith(MODELESSWINDOW_OPEN_DOCUMENT_PREFIX))
			{
				ITaskInstance taskInstance = null;
				string documentID = null;
				string taskID = null;
				Point windowPosition = new Point();

				XmlDocument doc = new XmlDocument();
				doc.LoadXml((string)argument);
				XmlElement docWindowElem = (XmlElement)doc.SelectSingleNode("//" + XML_ELEMENT_DOCUMENT);
				if (docWindowElem != null)
				{
					XmlNode nodeAttribute = docWindowElem.Attributes.GetNamedItem(XML_ATTRIBUTE_DOCUMENTID);
					if (nodeAttribute != null)
						documentID = nodeAttribute.Value;
					nodeAttribute = docWindowElem.Attributes.GetNamedItem(XML_ATTRIBUTE_TASKID);
					if (nodeAttribute != null)
						taskID = nodeAttribute.Value;
					nodeAttribute = docWindowElem.Attributes.GetNamedItem(XML_ATTRIBUTE_WINDOWPOSITION);
					if (nodeAttribute != null)
					{
						PointConverter converter = new PointConverter();
						// Parses text such as "100, 200" into X=100, Y=200, using the culture's
						// list separator.
						windowPosition = (Point)converter.ConvertFromString(nodeAttribute.Value);
					}
				}
				// Without a TaskID no instance is found, so the form is shown without task
				// initialization.
				if (taskID != null)
					taskInstance = base.ActiveTaskRegistry.Find(taskID, System.Diagnostics.Process.GetCurrentProcess().Id);

				// A new form is created for every open message; the cast throws if the configured
				// type is not a Form.
				Form docWindow = (Form)TypeFactory.CreateDotNetComponent(this._formAssembly, this._formType, this._assemblyCodeBase);

				if (taskInstance != null && docWindow is IModelessWindowTaskInitialization)
				{
					((IModelessWindowTaskInitialization)docWindow).Initialize(this._appshell, new TaskReference(taskInstance.Task));
				}

				if (docWindow is IRequireInitializeDocumentNumber)
				{
					((IRequireInitializeDocumentNumber)docWindow).CurrentDocument = documentID;
				}

				docWindow.Show();
				// The desktop location is applied after Show, in desktop coordinates.
				docWindow.SetDesktopLocation(windowPosition.X, windowPosition.Y);
			}

			// Success is returned whether or not the message ID matched.
			SuccessResponse successResponse = new SuccessResponse();
			return successResponse.Xml;
		}

		private string ModelessWindowCloseMessageHandler(string xmlTypeDescriptor, object argument)
		{
			IMessageTypeDescriptorReader descriptor = new MessageTypeDescriptorReader(xmlTypeDescriptor);
			if (descriptor.MessageId.StartsWith(MODELESSWINDOW_CLOSE_DOCUMENT_PREFIX))
			{
				// The task ID is the text after the first colon: "ModelessWindow.CloseDocument:42"
				// gives "42". With no colon, IndexOf returns -1 and the whole message ID is used.
				string taskID = descriptor.MessageId.Substring(descriptor.MessageId.IndexOf(":") + 1);
				ITaskInstance taskInstance = null;

				if (taskID != null)
				{
					taskInstance = base.ActiveTaskRegistry.Find(taskID, System.Diagnostics.Process.GetCurrentProcess().Id);
					if (taskInstance != null)
					{
						Trace.WriteLine(">>> Before Lock in Close Handler");
						// This is the same lock as in ExecuteTask, so an unregister cannot
						// interleave with a check-and-register.
						lock (this.ActiveTaskRegistry)
						{
							this.ActiveTaskRegistry.Unregister(taskInstance.Task, System.Diagnostics.Process.GetCurrentProcess().Id);
						}
						Trace.WriteLine(">>> After Lock in Close Handler");
					}
				}
			}

			SuccessResponse successResponse = new SuccessResponse();
			return successResponse.Xml;
		}

		private void RegisterForMessages()
		{
			// Handlers are bound by method-name string, so renaming either handler method breaks
			// the binding.
			this.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(String.Format(MODELESSWINDOW_CLOSE_DOCUMENT_MSG, this.ID), this, "ModelessWindowCloseMessageHandler");
			this.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(String.Format(MODELESSWINDOW_OPEN_DOCUMENT_MSG, this.ID), this, "ModelessWindowOpenMessageHandler");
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
			// Hides the base property with new: this getter always returns false and the setter
			// discards values, but calls through a base-typed reference still reach the base
			// property.
			get
			{
				return false;
			}
			set
			{
			}
		}
		#endregion

	}
}
