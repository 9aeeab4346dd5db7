// Stand-in for the desktop shell (the host of tsDesktopTasks): its window loads a task file,
// creates and initializes each task, lists them, runs one on double-click or Enter, logs every
// message on its boards, and saves the task definitions when it closes. Also the shell's theme,
// its placeholder icons, and the document form that stands in for another program's window.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using Sage.Configuration;
using Sage.Messaging;
using Sage.Messaging.Shared;
using Sage.Resources;
using Sage.UI.AppShell;
using Sage.UI.Themes;

namespace Sage.UI.Themes
{
    public interface ITheme
    {
        Color BackColor { get; }
        Color ForeColor { get; }
        string ButtonStyle { get; }
    }
}

namespace Sage.UI.Controls
{
    using Sage.UI.Themes;

    public class DialogTheme : ITheme
    {
        private readonly ITheme _theme;

        public DialogTheme(ITheme theme)
        {
            _theme = theme;
        }

        public Color BackColor { get { return _theme.BackColor; } }
        public Color ForeColor { get { return _theme.ForeColor; } }
        public string ButtonStyle { get { return _theme.ButtonStyle; } }
    }
}

namespace Sage.Resources
{
    /// <summary>Blank placeholder icons under the names that the tasks ask for.</summary>
    public class PlaceholderIcons : Sage.UI.AppShell.IImageManager
    {
        private static readonly string[] Names = { "TimberlineTask", "TimberlineDisabledTask", "Report", "ReportDim", "Inquiry", "InquiryDim", "Macro", "MacroDim", "PRNFile" };
        private readonly ImageList _images = new ImageList();

        public PlaceholderIcons()
        {
            foreach (string name in Names)
            {
                _images.Images.Add(name, new Bitmap(16, 16));
            }
        }

        public ImageList Images
        {
            get { return _images; }
        }

        public string NameOf(int index)
        {
            return index >= 0 && index < Names.Length ? Names[index] : "(none)";
        }

        public int IndexOfIcon(string name)
        {
            return Array.IndexOf(Names, name);
        }
    }
}

namespace Sage.UI.Desktop
{
    public class DesktopWindow : Form, IAppShell, IMessageTargetDispatchers, IGlobalDataStore, ITheme
    {
        private readonly MessageBoard _local = new MessageBoard("LOCAL");
        private readonly MessageBoard _broadcast = new MessageBoard("BROADCAST");
        private readonly PlaceholderIcons _icons = new PlaceholderIcons();
        private readonly TaskRegistry _registry = new TaskRegistry();
        private readonly ListView _taskList = new ListView();
        private readonly ListBox _log = new ListBox();
        private readonly List<ITask> _tasks = new List<ITask>();
        private readonly List<TaskFolder> _folders = new List<TaskFolder>();
        private readonly List<string> _logLines = new List<string>();

        public DesktopWindow(string taskFile)
        {
            Text = "Desktop - " + Path.GetFileName(taskFile);
            Size = new Size(720, 520);
            _taskList.View = View.Details;
            _taskList.FullRowSelect = true;
            _taskList.MultiSelect = false;
            _taskList.HideSelection = false;
            _taskList.SmallImageList = _icons.Images;
            _taskList.Columns.Add("Task", 200);
            _taskList.Columns.Add("Type", 300);
            _taskList.Columns.Add("Icon", 160);
            _taskList.Dock = DockStyle.Fill;
            _taskList.DoubleClick += (s, e) => RunSelected();
            _taskList.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) RunSelected(); };
            _log.Dock = DockStyle.Bottom;
            _log.Height = 180;
            Controls.Add(_taskList);
            Controls.Add(_log);
            _local.MessageSent += OnMessageSent;
            _broadcast.MessageSent += OnMessageSent;
            Directory.CreateDirectory(HostSettings.DataFolder);
            CreateHandle();
            LoadTasks(taskFile);
        }

        public string ID { get { return "DESKTOP"; } }
        public IImageManager ImageManager { get { return _icons; } }
        public IGlobalDataStore GlobalDataStore { get { return this; } }
        public ITheme Theme { get { return this; } }
        public MessageBoard LocalMessageBoard { get { return _local; } }
        public MessageBoard BroadcastMessageBoard { get { return _broadcast; } }
        public IntPtr WindowHandle { get { return Handle; } }
        public TaskRegistry ActiveTaskRegistry { get { return _registry; } }
        public IMessageTargetDispatcher this[string name] { get { return name == "BROADCAST" ? _broadcast.Dispatcher : _local.Dispatcher; } }
        public string ButtonStyle { get { return "Standard"; } }
        public List<ITask> Tasks { get { return _tasks; } }
        public List<TaskFolder> Folders { get { return _folders; } }
        public List<string> LogLines { get { return _logLines; } }

        /// <summary>Where the definitions are written when the desktop closes.</summary>
        public static string SavedTasksFile
        {
            get { return Path.Combine(HostSettings.DataFolder, "tasks.saved.xml"); }
        }

        public object GetData(string key)
        {
            return key == ID + "DataFolder" ? HostSettings.DataFolder : null;
        }

        private void LoadTasks(string taskFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(taskFile);
            string folder = Path.GetDirectoryName(Path.GetFullPath(taskFile));
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                XmlElement entry = node as XmlElement;
                if (entry == null) continue;
                try
                {
                    if (entry.Name == "TaskFolder")
                    {
                        TaskFolder taskFolder = (TaskFolder)Create(entry.GetAttribute("Type"));
                        taskFolder.Initialize(this, entry.OuterXml);
                        _folders.Add(taskFolder);
                        AddItem(taskFolder.Name, "Folder", -1, taskFolder);
                    }
                    else if (entry.Name == "TaskFile")
                    {
                        TaskFactoryBase factory = (TaskFactoryBase)Create(entry.GetAttribute("Factory"));
                        factory.Initialize(this);
                        Add(factory.CreateTask(Path.Combine(folder, entry.GetAttribute("Path"))));
                    }
                    else
                    {
                        BaseTask task = (BaseTask)Create(entry.GetAttribute("Type"));
                        task.Initialize(this, entry);
                        Add(task);
                    }
                }
                catch (Exception e)
                {
                    Log("Failed to load " + entry.Name + " " + entry.GetAttribute("ID") + ": " + Innermost(e).Message);
                }
            }
        }

        private static object Create(string typeName)
        {
            Type type = Type.GetType(typeName) ?? Assembly.Load("tsDesktopTasks").GetType(typeName, true);
            return Activator.CreateInstance(type);
        }

        private void Add(ITask task)
        {
            BaseTask baseTask = task as BaseTask;
            _tasks.Add(task);
            AddItem(task.ShortName, baseTask == null ? string.Empty : baseTask.TypeDescription, baseTask == null ? -1 : baseTask.IconIndex, task);
        }

        private void AddItem(string name, string description, int icon, object tag)
        {
            ListViewItem item = new ListViewItem(new string[] { name, description, _icons.NameOf(icon) }, icon);
            item.Tag = tag;
            _taskList.Items.Add(item);
        }

        private void RunSelected()
        {
            if (_taskList.SelectedItems.Count == 1)
            {
                object tag = _taskList.SelectedItems[0].Tag;
                if (tag is ITask) Run((ITask)tag);
                else ShowFolder((TaskFolder)tag);
            }
        }

        public void Run(ITask task)
        {
            Log("Run " + task.ShortName);
            try
            {
                task.Execute(new TaskReference(task));
            }
            catch (Exception e)
            {
                Log("Task " + task.ShortName + " failed: " + Innermost(e).Message);
            }
        }

        public void ShowFolder(TaskFolder folder)
        {
            Log("Folder " + folder.Name + " reloaded at " + DateTime.Now.ToLongTimeString());
            foreach (ListViewItem item in _taskList.Items)
            {
                if (item.Tag == folder) item.Selected = true;
            }
        }

        public void ShowContentWindow(Form window, BaseTask task)
        {
            window.FormClosed += (s, e) => _local.SendMessage(new MessageTypeDescriptor("ContentWindow.Close:" + task.ID).Xml, null);
            window.Show(this);
        }

        private void OnMessageSent(object sender, MessageSentEventArgs e)
        {
            Log("[" + e.Board + "] " + e.MessageId + (e.Argument is int || e.Argument is string ? " (" + e.Argument + ")" : string.Empty));
        }

        public void Log(string line)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), line);
                return;
            }
            _logLines.Add(line);
            _log.Items.Add(line);
            _log.TopIndex = _log.Items.Count - 1;
        }

        private static Exception Innermost(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            _local.SendMessage(new MessageTypeDescriptor(tsAppShellMessages.APPSHELL_CLOSING).Xml, null);
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Tasks");
            doc.AppendChild(root);
            foreach (ITask task in _tasks)
            {
                if (task is BaseTask) root.AppendChild(((BaseTask)task).WriteDefinition(doc));
            }
            foreach (TaskFolder folder in _folders)
            {
                XmlDocument folderDoc = new XmlDocument();
                folderDoc.LoadXml(folder.XmlTaskDefinition);
                root.AppendChild(doc.ImportNode(folderDoc.DocumentElement, true));
            }
            doc.Save(SavedTasksFile);
        }
    }

    /// <summary>
    /// Stand-in for another program's document window: shows its document number, can ask the
    /// desktop to open another document, and tells the desktop when it closes.
    /// </summary>
    public class DocumentForm : Form, IModelessWindowTaskInitialization, IRequireInitializeDocumentNumber
    {
        private readonly Label _label = new Label { Dock = DockStyle.Top, Height = 40 };
        private readonly TextBox _document = new TextBox { Text = "2" };
        private readonly TextBox _position = new TextBox { Text = "300, 200" };
        private IAppShell _appshell;
        private string _taskId;
        private string _currentDocument;

        public DocumentForm()
        {
            Size = new Size(360, 200);
            StartPosition = FormStartPosition.Manual;
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
            Button open = new Button { Text = "Open document", AutoSize = true };
            open.Click += (s, e) => OpenDocument(_document.Text, _position.Text);
            panel.Controls.AddRange(new Control[] { new Label { Text = "Document", AutoSize = true }, _document, new Label { Text = "Position", AutoSize = true }, _position, open });
            Controls.Add(panel);
            Controls.Add(_label);
            ShowDocument();
        }

        public void Initialize(IAppShell appshell, ITaskReference task)
        {
            _appshell = appshell;
            _taskId = ((TaskReference)task).Task.ID;
            ShowDocument();
        }

        public string CurrentDocument
        {
            get { return _currentDocument; }
            set { _currentDocument = value; ShowDocument(); }
        }

        private void ShowDocument()
        {
            Text = "Document " + (_currentDocument ?? "(new)");
            _label.Text = "Task: " + (_taskId ?? "(none)") + "\nDocument number: " + (_currentDocument ?? "(new)");
        }

        public void OpenDocument(string documentId, string position)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement window = doc.CreateElement("DocumentWindow");
            window.SetAttribute("DocumentID", documentId);
            window.SetAttribute("TaskID", _taskId);
            window.SetAttribute("WindowPosition", position);
            doc.AppendChild(window);
            _appshell.LocalMessageBoard.SendMessage(new MessageTypeDescriptor("ModelessWindow.OpenDocument:" + _taskId).Xml, doc.OuterXml);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (_appshell != null)
            {
                _appshell.LocalMessageBoard.SendMessage(new MessageTypeDescriptor("ModelessWindow.CloseDocument:" + _taskId).Xml, null);
            }
        }
    }
}
