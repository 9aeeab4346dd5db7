// Stand-in for the desktop shell's task library: the task base classes that tsDesktopTasks
// derives from, the registry of running task instances, folders, factories and the shell's
// interfaces. Written from the calls that src/ makes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Sage.Activation;
using Sage.Configuration;
using Sage.Diagnostics;
using Sage.Messaging;
using Sage.Messaging.Shared;
using Sage.Presentation.Common.ProcessExecution;
using Sage.UI.Themes;
using Sage.UI.WindowsAPI;

namespace Sage.UI.AppShell
{
    public interface IImageManager
    {
        int IndexOfIcon(string name);
    }

    public interface IGlobalDataStore
    {
        object GetData(string key);
    }

    public interface IAppShell : IWin32Window, ISynchronizeInvoke
    {
        string ID { get; }
        IImageManager ImageManager { get; }
        IGlobalDataStore GlobalDataStore { get; }
        ITheme Theme { get; }
        MessageBoard LocalMessageBoard { get; }
        MessageBoard BroadcastMessageBoard { get; }
        IntPtr WindowHandle { get; }
        TaskRegistry ActiveTaskRegistry { get; }
        void ShowContentWindow(Form window, BaseTask task);
        void ShowFolder(TaskFolder folder);
    }

    public interface ITask
    {
        string ID { get; }
        string ShortName { get; }
        void Execute(ITaskReference outerTask);
    }

    public interface ITaskReference
    {
        string Name { get; }
    }

    public class TaskReference : ITaskReference
    {
        private readonly ITask _task;

        public TaskReference(ITask task)
        {
            _task = task;
        }

        public ITask Task
        {
            get { return _task; }
        }

        public string Name
        {
            get { return _task.ShortName; }
        }
    }

    public interface IUseCounter
    {
        bool Increment();
        void Decrement();
        bool IsApplicable();
        int MaxCount { get; }
        int CurrentCount { get; }
    }

    public interface IUseCounterFactory
    {
        IUseCounter Create(object key);
        bool IsApplicable(object key);
    }

    public interface IModelessWindowTaskInitialization
    {
        void Initialize(IAppShell appshell, ITaskReference task);
    }

    public interface IRequireInitializeDocumentNumber
    {
        string CurrentDocument { get; set; }
    }

    public static class tsAppShellMessages
    {
        public const string APPSHELL_CLOSING = "AppShell.Closing";
    }

    /// <summary>The signed-in operator, from the settings; sign-in itself is not rebuilt.</summary>
    public class DesktopOperator
    {
        public DesktopOperator(IAppShell appshell)
        {
        }

        public string Id
        {
            get { return HostSettings.OperatorId; }
        }

        public string Password
        {
            get { return HostSettings.OperatorPassword; }
        }
    }

    public class SetupWizardWarning
    {
        /// <summary>1 to go ahead, 0 when the user cancels while a setup wizard is under way.</summary>
        public int Show()
        {
            if (!HostSettings.SetupWizardUnderWay)
            {
                return 1;
            }
            DialogResult result = MessageBox.Show("A setup wizard is under way. Run this task anyway?", "Setup Wizard",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            return result == DialogResult.OK ? 1 : 0;
        }
    }

    public interface ITaskInstance
    {
        ITask Task { get; }
        int ProcessId { get; }
        IntPtr WindowHandle { get; set; }
        string WindowTitle { get; set; }
        bool IsModal { get; set; }
    }

    /// <summary>The shell's running task instances.</summary>
    public class TaskRegistry
    {
        private class TaskInstance : ITaskInstance
        {
            public ITask Task { get; set; }
            public int ProcessId { get; set; }
            public IntPtr WindowHandle { get; set; }
            public string WindowTitle { get; set; }
            public bool IsModal { get; set; }
        }

        private readonly List<TaskInstance> _instances = new List<TaskInstance>();

        public ITaskInstance Register(ITask task, int processId)
        {
            TaskInstance instance = new TaskInstance { Task = task, ProcessId = processId };
            lock (_instances)
            {
                _instances.Add(instance);
            }
            return instance;
        }

        public void Unregister(ITask task, int processId)
        {
            RemoveWhere(i => i.Task == task && i.ProcessId == processId);
        }

        public void Unregister(ITask task, int processId, IntPtr windowHandle)
        {
            RemoveWhere(i => i.Task == task && i.ProcessId == processId && i.WindowHandle == windowHandle);
        }

        public void UnregisterAllTaskForProcess(int processId)
        {
            RemoveWhere(i => i.ProcessId == processId);
        }

        public ITaskInstance Find(string taskId, int processId)
        {
            return Where(i => i.Task.ID == taskId && i.ProcessId == processId).Find(i => true);
        }

        public ITaskInstance Find(string taskId, int processId, IntPtr windowHandle)
        {
            return Where(i => i.Task.ID == taskId && i.ProcessId == processId && i.WindowHandle == windowHandle).Find(i => true);
        }

        public ITaskInstance Find(int processId)
        {
            return Where(i => i.ProcessId == processId).Find(i => true);
        }

        public ITaskInstance FindModal(string taskId, int processId)
        {
            return Where(i => i.Task.ID == taskId && i.ProcessId == processId && i.IsModal).Find(i => true);
        }

        public ITaskInstance[] RunningTaskInstances(string taskId)
        {
            return Where(i => i.Task.ID == taskId).ToArray();
        }

        public ITaskInstance[] ModalTaskInstances()
        {
            return Where(i => i.IsModal).ToArray();
        }

        private List<ITaskInstance> Where(Predicate<TaskInstance> match)
        {
            lock (_instances)
            {
                return _instances.FindAll(match).ConvertAll(i => (ITaskInstance)i);
            }
        }

        private void RemoveWhere(Predicate<TaskInstance> match)
        {
            lock (_instances)
            {
                _instances.RemoveAll(match);
            }
        }
    }

    public abstract class BaseTask : ITask
    {
        protected IAppShell _appshell;
        protected string _ID;
        protected int _iconIndex;
        protected int _disabledIconIndex;
        private string _shortName;
        private string _longName;
        private XmlNode _extendedTaskDataNode;
        private XmlNode _definition;

        public string ID
        {
            get { return _ID; }
        }

        public string ShortName
        {
            get { return _shortName; }
            protected set { _shortName = value; }
        }

        public string LongName
        {
            get { return _longName; }
        }

        public int IconIndex
        {
            get { return _iconIndex; }
        }

        public string TypeDescription
        {
            get { return GetTypeDescription(); }
        }

        protected XmlNode ExtendedTaskDataNode
        {
            get { return _extendedTaskDataNode; }
        }

        public TaskRegistry ActiveTaskRegistry
        {
            get { return _appshell.ActiveTaskRegistry; }
        }

        public IMessageTargetDispatcher MessageTargetDispatcher
        {
            get { return _appshell.LocalMessageBoard.Dispatcher; }
        }

        protected Win32Window AppShellWindow
        {
            get { return new Win32Window(_appshell.WindowHandle); }
        }

        public void Initialize(IAppShell appshell, XmlNode taskNode)
        {
            _appshell = appshell;
            _definition = taskNode;
            LoadFromXml(taskNode);
            InitializeTask();
        }

        public void Execute(ITaskReference outerTask)
        {
            ExecuteTask(outerTask);
        }

        /// <summary>
        /// Creates a TaskInfo element with the task's definition, as the shell saves it: the attributes
        /// of the definition the task was loaded from, with what the task writes on top of them.
        /// </summary>
        public XmlElement WriteDefinition(XmlDocument document)
        {
            XmlElement taskInfo = _definition == null ? document.CreateElement("TaskInfo") : (XmlElement)document.ImportNode(_definition, false);
            taskInfo.SetAttribute("Type", GetType().FullName);
            WriteTaskInfoAttributes(document, taskInfo);
            return taskInfo;
        }

        protected virtual void InitializeTask()
        {
        }

        protected virtual string GetTypeDescription()
        {
            return GetType().Name;
        }

        protected abstract void ExecuteTask(ITaskReference outerTask);

        protected virtual bool CanTaskExecute()
        {
            return true;
        }

        protected virtual void LoadFromXml(XmlNode taskNode)
        {
            _ID = Attribute(taskNode, "ID");
            _shortName = Attribute(taskNode, "ShortName");
            _longName = Attribute(taskNode, "LongName");
            _extendedTaskDataNode = taskNode.SelectSingleNode("ExtendedTaskData");
            SetIcon(taskNode);
        }

        protected virtual void WriteTaskInfoAttributes(XmlDocument taskDocument, XmlElement taskInfoElement)
        {
            taskInfoElement.SetAttribute("ID", _ID);
            taskInfoElement.SetAttribute("ShortName", _shortName);
            taskInfoElement.SetAttribute("LongName", _longName);
            taskInfoElement.SetAttribute("IconIndex", Convert.ToString(_iconIndex));
            if (_extendedTaskDataNode != null)
            {
                taskInfoElement.AppendChild(taskDocument.ImportNode(_extendedTaskDataNode, true));
            }
        }

        protected virtual void SetIcon(XmlNode taskNode)
        {
            string iconIndex = Attribute(taskNode, "IconIndex");
            if (iconIndex != null)
            {
                _iconIndex = Convert.ToInt32(iconIndex);
            }
            else
            {
                SetDefaultIcon();
            }
        }

        protected virtual void SetDefaultIcon()
        {
        }

        protected static string Attribute(XmlNode node, string name)
        {
            XmlNode attribute = node.Attributes.GetNamedItem(name);
            return attribute == null ? null : attribute.Value;
        }
    }

    /// <summary>A task that starts a program.</summary>
    public class ExternalTask : BaseTask
    {
        private string _process;
        private string _arguments;

        public string Process
        {
            get { return _process; }
        }

        public string Arguments
        {
            get { return _arguments; }
        }

        protected virtual string ProcessAttributeName
        {
            get { return "Process"; }
        }

        public void Initialize(IAppShell appshell, string process, string arguments)
        {
            _appshell = appshell;
            _process = process;
            _arguments = arguments;
            _ID = arguments;
            ShortName = System.IO.Path.GetFileName(arguments);
            SetDefaultIcon();
        }

        protected override void LoadFromXml(XmlNode taskNode)
        {
            _process = Attribute(taskNode, ProcessAttributeName);
            _arguments = Attribute(taskNode, "Arguments");
            base.LoadFromXml(taskNode);
        }

        protected override void WriteTaskInfoAttributes(XmlDocument taskDocument, XmlElement taskInfoElement)
        {
            base.WriteTaskInfoAttributes(taskDocument, taskInfoElement);
            taskInfoElement.SetAttribute(ProcessAttributeName, _process);
            if (_arguments != null)
            {
                taskInfoElement.SetAttribute("Arguments", _arguments);
            }
        }

        protected override void ExecuteTask(ITaskReference outerTask)
        {
            if (CanTaskExecute())
            {
                SpawnNewTaskInstance();
            }
        }

        protected virtual bool VerifyApplicationNameAndArgs()
        {
            return !string.IsNullOrEmpty(_process);
        }

        protected virtual ProcessStartInfo CreateTaskInstanceStartInfo()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Paths.ResolveUrl(_process));
            startInfo.UseShellExecute = false;
            return startInfo;
        }

        protected virtual string CreateTaskInstanceCommandLineArgs()
        {
            return _arguments;
        }

        protected virtual void SpawnNewTaskInstance()
        {
            if (!VerifyApplicationNameAndArgs())
            {
                ErrorTrace.WriteLine(this, "No program to start for task {0}", _ID);
                TaskProcessFailedToStart(null);
                return;
            }
            ProcessStartInfo startInfo = CreateTaskInstanceStartInfo();
            startInfo.Arguments = CreateTaskInstanceCommandLineArgs();
            startInfo.RedirectStandardInput = startInfo.RedirectStandardOutput = !startInfo.UseShellExecute;
            System.Diagnostics.Process taskProcess = new System.Diagnostics.Process();
            taskProcess.StartInfo = startInfo;
            taskProcess.EnableRaisingEvents = true;
            taskProcess.SynchronizingObject = _appshell;
            taskProcess.Exited += TaskTerminationHandler;

            BeforeTaskProcessStarted(taskProcess);
            try
            {
                taskProcess.Start();
            }
            catch (Exception e)
            {
                ErrorTrace.WriteLine(this, "{0} failed to start: {1}", startInfo.FileName, e.Message);
                TaskProcessFailedToStart(taskProcess);
                return;
            }
            if (!startInfo.UseShellExecute)
            {
                MessageChannel.Attach(taskProcess, _appshell);
            }
            AfterTaskProcessStarted(taskProcess);
        }

        protected virtual void BeforeTaskProcessStarted(System.Diagnostics.Process taskProcess)
        {
        }

        protected virtual void AfterTaskProcessStarted(System.Diagnostics.Process taskProcess)
        {
        }

        protected virtual void TaskProcessFailedToStart(System.Diagnostics.Process taskProcess)
        {
        }

        protected virtual void TaskTerminationHandler(object sender, EventArgs e)
        {
        }
    }

    /// <summary>A folder of the shell, defined by its XML.</summary>
    public class TaskFolder
    {
        protected IAppShell _appshell;
        protected string _xmlTaskDefinition;
        private string _name;

        public string Name
        {
            get { return _name; }
        }

        public string XmlTaskDefinition
        {
            get { return _xmlTaskDefinition; }
        }

        public void Initialize(IAppShell appshell, string xml)
        {
            _appshell = appshell;
            _xmlTaskDefinition = xml;
            LoadFromXml();
        }

        protected virtual void LoadFromXml()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(_xmlTaskDefinition);
            _name = doc.DocumentElement.GetAttribute("ShortName");
        }

        protected void OnFolderContentsChanged()
        {
            _appshell.ShowFolder(this);
        }
    }

    public abstract class TaskFactoryBase
    {
        protected IAppShell _appshell;

        public void Initialize(IAppShell appshell)
        {
            _appshell = appshell;
        }

        public abstract ITask CreateTask(string fileNameAndPath);
    }

    /// <summary>Shows a form, named by the task definition, as a modeless window.</summary>
    public class ModelessWindowTask : BaseTask
    {
        protected string _formAssembly;
        protected string _formType;
        protected string _assemblyCodeBase;

        protected override void LoadFromXml(XmlNode taskNode)
        {
            base.LoadFromXml(taskNode);
            _formAssembly = Attribute(taskNode, "FormAssembly");
            _formType = Attribute(taskNode, "FormType");
            _assemblyCodeBase = Attribute(taskNode, "AssemblyCodeBase");
        }

        protected override void WriteTaskInfoAttributes(XmlDocument taskDocument, XmlElement taskInfoElement)
        {
            base.WriteTaskInfoAttributes(taskDocument, taskInfoElement);
            taskInfoElement.SetAttribute("FormAssembly", _formAssembly);
            taskInfoElement.SetAttribute("FormType", _formType);
            if (_assemblyCodeBase != null)
            {
                taskInfoElement.SetAttribute("AssemblyCodeBase", _assemblyCodeBase);
            }
        }

        protected Form CreateForm()
        {
            Form form = (Form)TypeFactory.CreateDotNetComponent(_formAssembly, _formType, _assemblyCodeBase);
            IModelessWindowTaskInitialization initialization = form as IModelessWindowTaskInitialization;
            if (initialization != null)
            {
                initialization.Initialize(_appshell, new TaskReference(this));
            }
            return form;
        }

        protected override void ExecuteTask(ITaskReference outerTask)
        {
            CreateForm().Show(_appshell);
        }
    }

    /// <summary>Shows a form, named by the task definition, as the shell's content window.</summary>
    public class SDIWindowTask : ModelessWindowTask
    {
        protected override void ExecuteTask(ITaskReference outerTask)
        {
            _appshell.ShowContentWindow(CreateForm(), this);
        }
    }
}
