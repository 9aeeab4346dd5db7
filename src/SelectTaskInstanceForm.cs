/*
 * Modal dialog that lets the user pick one of a task's running instances or, when allowed, open a
 * new one. The caller passes the running instances and whether a new instance may be created. On
 * load the dialog applies the theme and lists each instance, tagging each list item with its
 * instance and adding an untagged entry for a new instance. When the dialog closes with OK, the
 * selected item's tag decides the result, which the caller reads afterwards through
 * CreateNewInstance and TaskInstance.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Sage.Diagnostics;
using Sage.UI.AppShell;
using Sage.UI.Controls;
using Sage.UI.Themes;
using Sage.Resources;

namespace Sage.ApplicationServices.UI.Desktop
{
	public class SelectTaskInstanceForm : System.Windows.Forms.Form
	{
		private Button _okBtn;
		private Button _cancelBtn;
		private ListView _instanceList;

        private DialogTheme _theme;
        private bool _allowCreateNewInstance;
        private ITaskInstance[] _runningInstances;
        private ITaskInstance _selectedInstance;
        private bool _createNewInstance;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        public SelectTaskInstanceForm(ITheme theme, bool allowCreateNewInstance, ITaskInstance[] runningInstances)
		{
            _runningInstances = runningInstances;
            _theme = new DialogTheme(theme);
            _allowCreateNewInstance = allowCreateNewInstance;
            if (_allowCreateNewInstance)
            {
                // Starts as true when a new instance is allowed; the closing handler overwrites it
                // only when OK is chosen with one item selected.
                _createNewInstance = true;
            }
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}
        
        public bool CreateNewInstance
        {
            get { return _createNewInstance; }
        }

        public ITaskInstance TaskInstance
        {
            get { return _selectedInstance; }
        }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SelectTaskInstanceForm));
			this._okBtn = new System.Windows.Forms.Button();
			this._cancelBtn = new System.Windows.Forms.Button();
			this._instanceList = new System.Windows.Forms.ListView();
			this.SuspendLayout();
			// 
			// _okBtn
			// 
			this._okBtn.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this._okBtn.BackColor = System.Drawing.Color.Transparent;
			this._okBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._okBtn.Location = new System.Drawing.Point(80, 152);
			this._okBtn.Name = "_okBtn";
			this._okBtn.TabIndex = 2;
			this._okBtn.Text = "&OK";
			// 
			// _cancelBtn
			// 
			this._cancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this._cancelBtn.BackColor = System.Drawing.Color.Transparent;
			this._cancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._cancelBtn.Location = new System.Drawing.Point(168, 152);
			this._cancelBtn.Name = "_cancelBtn";
			this._cancelBtn.TabIndex = 3;
			this._cancelBtn.Text = "&Cancel";
			// 
			// _instanceList
			// 
			this._instanceList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this._instanceList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this._instanceList.FullRowSelect = true;
			this._instanceList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this._instanceList.HideSelection = false;
			this._instanceList.LabelWrap = false;
			this._instanceList.Location = new System.Drawing.Point(8, 8);
			this._instanceList.MultiSelect = false;
			this._instanceList.Name = "_instanceList";
			this._instanceList.Size = new System.Drawing.Size(240, 128);
			this._instanceList.TabIndex = 1;
			this._instanceList.View = System.Windows.Forms.View.List;
			this._instanceList.DoubleClick += new System.EventHandler(this._instanceList_DoubleClick);
			this._instanceList.SelectedIndexChanged += new System.EventHandler(this._instanceList_SelectedIndexChanged);
			// 
			// SelectTaskInstanceForm
			// 
			this.AcceptButton = this._okBtn;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this._cancelBtn;
			this.ClientSize = new System.Drawing.Size(256, 190);
			this.Controls.Add(this._instanceList);
			this.Controls.Add(this._cancelBtn);
			this.Controls.Add(this._okBtn);
			this.HelpButton = true;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectTaskInstanceForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.Text = "Select Task Instance";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.SelectTaskInstanceForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion

        #region private methods
        private void ApplyTheme()
        {
            if (_theme != null)
            {
                this.BackColor = _theme.BackColor;
                this.ForeColor = _theme.ForeColor;
                // Parsing ignores case, but ButtonStyle must name a FlatStyle member or Enum.Parse
                // throws ArgumentException.
                this._okBtn.FlatStyle = (FlatStyle)Enum.Parse(typeof(FlatStyle), _theme.ButtonStyle, true);
                this._cancelBtn.FlatStyle = (FlatStyle)Enum.Parse(typeof(FlatStyle), _theme.ButtonStyle, true);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            ApplyTheme();
            PopulateTaskInstanceList();
        }

        private void PopulateTaskInstanceList()
        {
            _instanceList.Items.Clear();

            ListViewItem item;
            foreach (ITaskInstance inst in _runningInstances)
            {
                item = new ListViewItem(CreateInstanceDisplayName(inst));
                item.Tag = inst;
                _instanceList.Items.Add(item);
            }

            if (_allowCreateNewInstance)
            {
                // append to end of instances list
                ListViewItem newInstItem = new ListViewItem("<Open New Instance>");
                // The new-instance entry has no Tag, which is how the closing handler tells it
                // apart from real instances.
                _instanceList.Items.Add(newInstItem);
                // select the new instance instead of the first in the list
                _instanceList.Items[_runningInstances.Length].Selected = true;
            }
            else
            {
                _instanceList.Items[0].Selected = true;
            }
            // Gives the list keyboard focus so that arrow keys act on the preselected row at once.
            _instanceList.Select();
        }

        private string CreateInstanceDisplayName(ITaskInstance inst)
        {
            string friendlyName = inst.WindowTitle;

            // An instance without a window title is shown under its task's ShortName instead.
            if (friendlyName == null || friendlyName == string.Empty)
            {
                // try to build a window name based on the Task
                BaseTask task = inst.Task as BaseTask;
                friendlyName = task.ShortName;
            }
            return friendlyName;
        }
        #endregion

        private void SelectTaskInstanceForm_Closing(object sender, CancelEventArgs e)
        {
            // MultiSelect is off, so at most one item can be selected; with Cancel or no
            // selection, the result fields keep their earlier values.
            if (DialogResult == DialogResult.OK && _instanceList.SelectedItems.Count == 1)
            {
                ListViewItem item = _instanceList.SelectedItems[0];
                if (item.Tag == null)
                {
                    _createNewInstance = true;
                }
                else
                {
                    // TaskInstance stays null when the new-instance entry is picked.
                    _selectedInstance = (ITaskInstance)item.Tag;
                    _createNewInstance = false;
                }
            }
        }

        private void _instanceList_DoubleClick(object sender, System.EventArgs e)
        {
            // Double-clicking accepts the current selection as if OK were pressed, and goes
            // through the same closing handler.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void _instanceList_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // OK is enabled only while an item is selected, so it cannot be clicked with nothing
            // chosen.
            _okBtn.Enabled = _instanceList.SelectedItems.Count >= 1;
        }
    }
}
