// Stand-in for the suite's report manager: the data manager that keeps an application's report
// list in a file in the data folder, the list and detail controls, and the setup dialog.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Sage.UI.AppShell;

namespace Sage.Presentation.Common
{
    public interface IDataManager
    {
        List<string> Items { get; }
        string Selected { get; set; }
        event EventHandler Changed;
        event EventHandler SelectionChanged;
        void Add();
        void Delete();
    }
}

namespace Sage.Presentation.Reporting
{
    using Sage.Presentation.Common;

    /// <summary>The report list of one application, kept in Reports_&lt;application&gt;.xml in the data folder.</summary>
    public class ReportManagerDataManager : IDataManager
    {
        private readonly string _file;
        private readonly string _dataFolder;
        private readonly List<string> _items = new List<string>();
        private string _selected;

        public event EventHandler Changed;
        public event EventHandler SelectionChanged;

        public ReportManagerDataManager(string appOrigin, IAppShell appshell)
        {
            _dataFolder = (string)appshell.GlobalDataStore.GetData(appshell.ID + "DataFolder");
            _file = Path.Combine(_dataFolder, "Reports_" + (appOrigin ?? "ALL") + ".xml");
            if (File.Exists(_file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(_file);
                foreach (XmlElement report in doc.DocumentElement.SelectNodes("Report"))
                {
                    _items.Add(report.GetAttribute("Name"));
                }
            }
        }

        public List<string> Items
        {
            get { return _items; }
        }

        public string Selected
        {
            get { return _selected; }
            set
            {
                _selected = value;
                if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
            }
        }

        public void Add()
        {
            int number = _items.Count + 1;
            while (_items.Contains("Report " + number)) number++;
            _items.Add("Report " + number);
            Save();
        }

        public void Delete()
        {
            _items.Remove(_selected);
            Save();
        }

        /// <summary>Moves the selected report one place down the list, the last one to the top.</summary>
        public void Move()
        {
            int index = _items.IndexOf(_selected);
            if (index < 0) return;
            _items.RemoveAt(index);
            _items.Insert(index + 1 > _items.Count ? 0 : index + 1, _selected);
            Save();
        }

        /// <summary>Prints the selected report to a file in the data folder; returns that file.</summary>
        public string Print()
        {
            if (_selected == null) return null;
            string file = Path.Combine(_dataFolder, _selected + ".prn");
            File.WriteAllText(file, _selected + Environment.NewLine + "Printed " + DateTime.Now + Environment.NewLine);
            return file;
        }

        private void Save()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Reports");
            foreach (string item in _items)
            {
                XmlElement report = doc.CreateElement("Report");
                report.SetAttribute("Name", item);
                root.AppendChild(report);
            }
            doc.AppendChild(root);
            Directory.CreateDirectory(_dataFolder);
            doc.Save(_file);
            if (Changed != null) Changed(this, EventArgs.Empty);
        }
    }

    public class ReportListTreeView : TreeView
    {
        private ReportManagerDataManager _dataManager;

        public event EventHandler<EventArgs> ListRfreshed;

        public void Initialize(IDataManager dataManager)
        {
            _dataManager = (ReportManagerDataManager)dataManager;
            _dataManager.Changed += (s, e) => Reload();
            AfterSelect += (s, e) => _dataManager.Selected = e.Node.Text;
            HideSelection = false;
            Reload();
        }

        private void Reload()
        {
            string selected = _dataManager.Selected;
            Nodes.Clear();
            foreach (string item in _dataManager.Items)
            {
                TreeNode node = Nodes.Add(item);
                if (item == selected) SelectedNode = node;
            }
            if (ListRfreshed != null) ListRfreshed(this, EventArgs.Empty);
        }

        public void OnMove(object sender, EventArgs e)
        {
            _dataManager.Move();
        }

        public void OnPrint(object sender, EventArgs e)
        {
            string file = _dataManager.Print();
            if (file != null) MessageBox.Show("Printed to " + file, "Print");
            Reload();
        }
    }

    public class ReportDetailPanel : Panel
    {
        private readonly Label _label = new Label();

        public void Initialize(IDataManager dataManager)
        {
            _label.Dock = DockStyle.Fill;
            Controls.Add(_label);
            dataManager.SelectionChanged += (s, e) => Show(dataManager);
            dataManager.Changed += (s, e) => Show(dataManager);
            Show(dataManager);
        }

        private void Show(IDataManager dataManager)
        {
            int index = dataManager.Items.IndexOf(dataManager.Selected);
            _label.Text = index < 0 ? "No report selected" : string.Format("Report: {0}\nPosition: {1} of {2}", dataManager.Selected, index + 1, dataManager.Items.Count);
        }
    }
}

namespace Sage.Windows.Forms.CompositeControls
{
    using System.Drawing;
    using Sage.Presentation.Common;

    /// <summary>A list beside a detail panel, with Add and Delete as the Display flags say.</summary>
    public class DataSetupForm : Form
    {
        private readonly ToolStrip _toolStrip = new ToolStrip();
        private IDataManager _dataManager;

        public string WindowTitle { get; set; }
        public string DetailHeader { get; set; }
        public bool DisplayAddButton { get; set; }
        public bool DisplayCopyButton { get; set; }
        public bool DisplayDeleteButton { get; set; }

        public void Initialize(string itemName, Control list, Control detail, IDataManager dataManager)
        {
            _dataManager = dataManager;
            Text = WindowTitle;
            Size = new Size(560, 360);
            if (DisplayAddButton) AddButtonToListToolStrip("Add", (s, e) => _dataManager.Add());
            if (DisplayDeleteButton) AddButtonToListToolStrip("Delete", (s, e) => _dataManager.Delete());

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
            Load += (s, e) => split.SplitterDistance = 300;
            list.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(list);
            split.Panel1.Controls.Add(_toolStrip);
            detail.Dock = DockStyle.Fill;
            split.Panel2.Controls.Add(detail);
            split.Panel2.Controls.Add(new Label { Text = DetailHeader, Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold) });
            Controls.Add(split);
        }

        public void AddButtonToListToolStrip(string text, EventHandler onClick)
        {
            _toolStrip.Items.Add(text, null, onClick);
        }
    }
}
