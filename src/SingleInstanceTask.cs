/*
 * Launches an external application process for a task described by an XML node, and keeps one
 * running instance per task: if exactly one instance is registered, its window is brought forward
 * instead of starting another. LoadFromXml fills the task settings through the Set* helpers, and
 * WriteTaskInfoAttributes writes them back through the matching Get* helpers. A launch first takes
 * a license from the use counter, then either reuses a cached process or falls back to the base
 * spawn. It then pumps messages while waiting on _mainTaskWindowSetEvent before raising the task
 * window. A shared TaskState value, moved along by the launch path, the internal On* callbacks and
 * the termination handler, decides which status message is posted to the local message board and
 * whether the use count is given back.
 */
using System;
using System.Collections.Generic;

namespace Sage.ApplicationServices.UI.Desktop
{
    using System.Xml;
    using System.Collections;
    using System.Diagnostics;
    using Messaging = Sage.Messaging;
    using Sage.UI.AppShell;
    using Sage.UI.WindowsAPI;
    using System.Windows.Forms;
    using System.Threading;
    using System.Runtime.InteropServices;
    using Sage.Configuration;
    using Sage.Messaging;
    using Sage.Diagnostics;
    using Sage.Configuration.Core;

    /// <summary>
    /// A task object for launching a custom built Timberline application
    /// </summary>
    [ComVisible(false)]
    public class SingleInstanceTask : ExternalTaskWrapper
    {
        #region Constants
        /// <summary>
        /// XML attribute names read by the Set* helpers and written by the Get* helpers;
        /// APPLICATION_ATTRIBUTE is also what ProcessAttributeName returns.
        /// </summary>
        protected static readonly string APPLICATION_ATTRIBUTE = "Application";
        protected static readonly string TIMBERLINE_TASK_ID_ATTRIBUTE = "TimberlineTaskID";
        protected static readonly string HAS_HUB_ATTRIBUTE = "HasHub";
        protected static readonly string IS_HOSTED_ATTRIBUTE = "IsHosted";
        protected static readonly string IS_MODAL_ATTRIBUTE = "IsModal";
        protected static readonly string NEED_CONTEXT_HELP_ATTRIBUTE = "NeedContextHelp";
        protected static readonly string NEED_PRINT_ATTRIBUTE = "NeedPrint";
        protected static readonly string TASK_ARGUMENTS_ATTRIBUTE = "TaskArguments";
        protected static readonly string WINDOW_STRATEGY_ATTRIBUTE = "WindowStrategy";
        protected static readonly string APP_ABBREVIATION_ATTRIBUTE = "AppAbbreviation";
        protected static readonly string DESCRIPTION_ATTRIBUTE = "Description";
        protected static readonly string IS_SIZABLE_ATTRIBUTE = "IsSizable";

        protected static readonly string APP_DATA_ELEMENT = "<AppData />";
        protected static readonly string TASK_DATA_ELEMENT = "<TaskData />";

        /// <summary>
        /// Upper bound on TimberlineTaskID length, enforced by its setter: a 50-character ID is
        /// accepted, a 51-character one is rejected.
        /// </summary>
        public const int MAX_TIMBERLINE_TASK_ID = 50;
        /// <summary>
        /// Startup wait in milliseconds: 60 * 1000 = 60000, i.e. 60 seconds.
        /// AfterTaskProcessStarted uses it for the polling loop and again for the one extra wait
        /// after a modal window was seen.
        /// </summary>
        private readonly int TASK_STARTUP_LIMIT = 60 * 1000;
        /// <summary>
        /// Attribute names for process caching; when CacheTimeoutMinutes is absent the timeout
        /// stays at the 60-minute default below.
        /// </summary>
        private const string _processCacheAttribute = "CacheProcess";
        private const string _usePassThruAttribute = "UsePassThru";
        private const string _cacheTimeoutMinutesAttribute = "CacheTimeoutMinutes";
        private const int _cacheTimeOutMinutesDefault = 60;
        /// <summary>
        /// Initial icon index assigned by the constructor, before any image-manager lookup replaces
        /// it.
        /// </summary>
        private const int _timberlineTaskIconIndex = 7;
        /// <summary>
        /// Window strategy kept when the XML has no WindowStrategy attribute; only "WSReport" and
        /// "WSInquiry" change the icons.
        /// </summary>
        private const string _defaultWindowStratagy = "WSMDIChild";

        /// <summary>
        /// Message type formats posted to the local message board, with the task's _ID in place of
        /// {0}.
        /// </summary>
        private const string _taskStartedMessageFormat = "TaskStarted:{0}";
        private const string _taskFailedToStartMessageFormat = "TaskFailedToStart:{0}";
        private const string _taskCompletedMessageFormat = "TaskCompleted:{0}";
        private const string _taskNotCompletedMessageFormat = "TaskNotCompleted:{0}";

        /// <summary>
        /// Task lifecycle: SpawnNewTaskInstance moves to ProcessStarted, OnTaskStarted to
        /// TaskStarted, OnTaskClosed to TaskEnded, OnProcessClosing to ProcessEnding, and the
        /// termination handler or a failed start returns to Uninitialized.
        /// </summary>
        protected enum TaskState
        {
            Uninitialized,
            ProcessStarted,
            TaskStarted,
            TaskEnded,
            ProcessEnding
        }

        #endregion
        #region Member data
        /// <summary>
        /// Must be non-empty and at most MAX_TIMBERLINE_TASK_ID characters when set through the
        /// property; CreateTaskInstanceCommandLineArgs refuses to build arguments without it.
        /// </summary>
        private string _timberlineTaskID;
        private bool _hasHub;
        /// <summary>
        /// Defaults to true, like _isSizable; a present attribute overrides it only with the exact
        /// text "true".
        /// </summary>
        private bool _isHosted = true;
        private bool _isModal;
        private bool _needContextHelp;
        private bool _needPrint;
        private bool _isSizable = true;
        private string _windowStrategy = _defaultWindowStratagy;
        private bool _usePassThru = false;
        private bool _cacheProcess = false;
        private string _taskArguments;
        /// <summary>
        /// While this holds a handle, AfterTaskProcessStarted keeps polling past the 60-second
        /// startup limit.
        /// </summary>
        private int? _modalWindowHwnd = null;
        // Hold on to these application settings for performance
        private string _appAbbreviation;
        private string _description;
        private string _appName;
        private int _cacheTimeoutMinutes = _cacheTimeOutMinutesDefault;
        /// <summary>
        /// Created in the constructor with this task. It is registered for messages once in
        /// LoadFromXml, used to send the reuse message to a cached process, and stored with that
        /// process in ProcessHelper.
        /// </summary>
        internal readonly TimberlineApplicationTaskTarget _target;
        /// <summary>
        /// Starts unsignaled and is reset before each spawn so a stale signal cannot end the next
        /// wait at once. AfterTaskProcessStarted waits on it, and TaskTerminationHandler sets it so
        /// that wait ends if the process exits.
        /// </summary>
        private AutoResetEvent _mainTaskWindowSetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Added as an application message filter in BeforeTaskProcessStarted and removed in
        /// AfterTaskProcessStarted's finally block; the Enable/Disable methods cast it to its
        /// concrete type.
        /// </summary>
        private System.Windows.Forms.IMessageFilter _msgFilter = new MouseAndKeyEventFilter();
        /// <summary>
        /// Created on first use by the UseCountManager property.
        /// </summary>
        private IUseCounter _useCountManager;
        private TaskState _taskState = TaskState.Uninitialized;
        private Process _currentProcess = null;

        #endregion

        #region Constructors
        /// <summary>
        /// Creates a new object with default values
        /// </summary>        
        public SingleInstanceTask()
        {
            // Default icon index
            _iconIndex = _timberlineTaskIconIndex;
            // The target keeps a reference back to this task; MessageTarget exposes it.
            _target = new TimberlineApplicationTaskTarget(this);
        }


        #endregion

        #region Overridable methods

        /// <summary>
        /// Override to provide a type description
        /// </summary>
        /// <returns>The TimberlineTask's task type description</returns>
        protected override string GetTypeDescription()
        {
            // An explicit description wins. Otherwise the text is "Timberline application:
            // <LongName>", or "Timberline task: <LongName>" when a task ID is set.
            string description = _description;
            if (description == null || description.Length == 0)
            {
                description = String.Format("Timberline application: {0}", LongName);
                if (_timberlineTaskID != null && _timberlineTaskID.Length > 0)
                {
                    description = String.Format("Timberline task: {0}", LongName);
                }
            }
            return description;
        }

        /// <summary>
        /// Override to handle creation of an instance from xml
        /// </summary>
        /// <param name="taskNode">A TimberlineTask's XML node. Passed from a TimberlineTaskProvider object at extension load time</param>
        protected override void LoadFromXml(XmlNode taskNode)
        {
            // The base class loads its own attributes first; each helper below then reads one
            // attribute from the same node.
            base.LoadFromXml(taskNode);

            // Throws when the node has no TimberlineTaskID attribute, so such a node cannot be
            // loaded at all.
            SetTimberlineTaskID(taskNode);
            SetAppAbbreviation(taskNode);
            SetHasHub(taskNode);
            SetIsHosted(taskNode);
            SetIsModal(taskNode);
            SetNeedContextHelp(taskNode);
            SetNeedPrint(taskNode);
            SetTaskArguments(taskNode);
            // Runs after the other helpers and may replace the icon indexes for report or inquiry
            // strategies.
            SetWindowStrategy(taskNode);
            SetDescription(taskNode);
            SetIsSizable(taskNode);
            SetProcessCacheFlag(taskNode);
            SetCacheTimeOutMinutes(taskNode);
            SetUsePassThruFlag(taskNode);

            // The base-class flag makes registration with the app shell happen once per task
            // object, even if the node is loaded again.
            if (!_bMessagingInitialized)
            {
                MessageTarget.RegisterForMessages(_appshell);
                _bMessagingInitialized = true;
            }
        }

        protected override void WriteTaskInfoAttributes(XmlDocument taskDocument, XmlElement taskInfoElement)
        {
            // Mirrors LoadFromXml. AppAbbreviation is written only when it is non-null, and
            // UsePassThru is not among the attributes written here.
            base.WriteTaskInfoAttributes(taskDocument, taskInfoElement);

            taskInfoElement.Attributes.Append(GetTimberlineTaskID(taskDocument));
            if (_appAbbreviation != null)
                taskInfoElement.Attributes.Append(GetAppAbbreviation(taskDocument));
            taskInfoElement.Attributes.Append(GetHasHub(taskDocument));
            taskInfoElement.Attributes.Append(GetIsHosted(taskDocument));
            taskInfoElement.Attributes.Append(GetIsModal(taskDocument));
            taskInfoElement.Attributes.Append(GetNeedContextHelp(taskDocument));
            taskInfoElement.Attributes.Append(GetNeedPrint(taskDocument));
            taskInfoElement.Attributes.Append(GetTaskArguments(taskDocument));
            taskInfoElement.Attributes.Append(GetWindowStrategy(taskDocument));
            taskInfoElement.Attributes.Append(GetDescription(taskDocument));
            taskInfoElement.Attributes.Append(GetIsSizable(taskDocument));
            taskInfoElement.Attributes.Append(GetProcessCacheFlag(taskDocument));
            taskInfoElement.Attributes.Append(GetCacheTimeOutMinutes(taskDocument));
        }

        protected override void SetDefaultIcon()
        {
            // Replaces the constructor's index with the image manager's index for the named icons.
            _iconIndex = _appshell.ImageManager.IndexOfIcon("TimberlineTask");
            _disabledIconIndex = _appshell.ImageManager.IndexOfIcon("TimberlineDisabledTask");
        }

        private void SetReportIcons()
        {
            _iconIndex = _appshell.ImageManager.IndexOfIcon("Report");
            _disabledIconIndex = _appshell.ImageManager.IndexOfIcon("ReportDim");
        }

        private void SetInquiryIcons()
        {
            _iconIndex = _appshell.ImageManager.IndexOfIcon("Inquiry");
            _disabledIconIndex = _appshell.ImageManager.IndexOfIcon("InquiryDim");
        }

        protected void BringTimberlineTaskWindowToFront(IntPtr handle)
        {
            // Brings the window forward and restores it if minimized.
            Sage.UI.WindowsAPI.Win32Window targetWindow = new Win32Window(handle);
            targetWindow.SetForegroundWindow();
            if (targetWindow.Minimized)
            {
                targetWindow.ShowWindow(Win32Const.SW_RESTORE);
            }


            // Scarry - but this handles the problem we saw win8
            // for some reason in PJ when a modal from another task
            // was open and the user clicked on a toolbar button
            // for a previously opened instance of the task, the
            // main window was sometimes not bought to front
            // so we get the window's active window (and it appears
            // you always get back the "visible" window even
            // if from GetActiveWindow or GetLastActivePopup

            if (!targetWindow.IsWindowVisible())
            {
                // A hidden main window (for example, while another task's modal window is up) is
                // replaced by the first visible window on the same thread. If none is visible, the
                // original window is kept.
                ArrayList windows = Win32Window.GetThreadWindows(targetWindow.ThreadId);

                foreach (Win32Window win in windows)
                {
                    if (win.IsWindowVisible())
                    {
                        targetWindow = win;
                        break;
                    }
                }

                // SetActiveWindow only affects windows attached to the calling thread's input
                // queue, so the target's thread input is joined to the shell's thread for the call
                // and detached afterwards.
                targetWindow.AttachThreadInput(AppShellWindow.ThreadId);
                targetWindow.SetActiveWindow();
                targetWindow.DetachThreadInput(AppShellWindow.ThreadId);
            }
        }

        /// <summary>
        /// Executes the task
        /// </summary>
        /// <param name="outerTask">A TaskReference object for the currently running task</param>
        protected override void ExecuteTask(ITaskReference outerTask)
        {
            // Exactly one registered instance means the window is brought forward and nothing is
            // launched. Zero instances, or more than one, fall through to CanTaskExecute and a new
            // spawn.
            VerboseTrace.WriteLine(this, "ExecuteTask where TaskID = {0} and outerTask.Name = {1}", _ID, (outerTask != null ? outerTask.Name.ToString() : "null"));
            ITaskInstance[] oInstances = ActiveTaskRegistry.RunningTaskInstances(_ID);
            if (oInstances != null
                 && oInstances.Length == 1)
            {
                BringTimberlineTaskWindowToFront(oInstances[0].WindowHandle);
                return;
            }
            else
            {
                if (CanTaskExecute())
                {
                    SpawnNewTaskInstance();
                    return;
                }
            }
        }

        protected override void SpawnNewTaskInstance()
        {
            // Increment returns false when no license is free. In that case a message box is
            // shown, the state is reset and the failed-to-start message is posted.
            VerboseTrace.WriteLine(this, "SpawnNewTaskInstance where current use count = {0}", UseCountManager.CurrentCount.ToString());
            if (UseCountManager.Increment())
            {
                bool cacheProcessHit = false;
                // Set before any launch so a termination with no start report sends the
                // failed-to-start message.
                TheTaskState = TaskState.ProcessStarted;
                if (IsModal)
                {
                    // A modal task disables the shell window. TaskTerminationHandler enables it
                    // again once no modal instances remain; AfterTaskProcessStarted does so if the
                    // process has already gone.
                    AppShellWindow.EnableWindow(false);
                }
                _mainTaskWindowSetEvent.Reset();
                if (_cacheProcess)
                {
                    // With caching on, an existing process for this application name is reused.
                    // BeforeTaskProcessStarted records it as _currentProcess, the target sends it
                    // the reuse message, and AfterTaskProcessStarted waits for its window.
                    Process procToCache = ProcessHelper.GetProcessForApp(this.ApplicationName);
                    if (procToCache != null)
                    {
                        cacheProcessHit = true;
                        BeforeTaskProcessStarted(procToCache);
                        _target.SendReuseTaskMessage(procToCache);
                        AfterTaskProcessStarted(_currentProcess);
                    }
                }
                // With no cached process found, or caching off, the base class starts a fresh
                // process.
                if (!cacheProcessHit)
                {
                    base.SpawnNewTaskInstance();
                    return;
                }
            }
            else
            {
                int licensedUsers = UseCountManager.MaxCount;
                string caption = ApplicationName;
                // The plural suffix follows MaxCount: 1 gives "licensed for 1 user", 5 gives
                // "licensed for 5 users".
                string msg = string.Format(
                    "This application is licensed for {0} user{1}. Currently all licenses are being used.\nNo additional operators can access the software at this time. Try again later or call your solution provider to allow additional operators access."
                    , licensedUsers, (licensedUsers > 1 ? "s" : "")
                );
                MessageBox.Show(msg, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
                TheTaskState = TaskState.Uninitialized;
                OnTaskFailedToStart();
            }
        }

        protected override void BeforeTaskProcessStarted(Process taskProcess)
        {
            VerboseTrace.WriteLine(this, "BeforeTaskProcessStarted");
            // The filter stays installed until AfterTaskProcessStarted's finally block removes it.
            Application.AddMessageFilter(TheMessageFilter);
            _currentProcess = taskProcess;

            if (_cacheProcess)
            {
                // Registering the process and target under the application name lets a later
                // SpawnNewTaskInstance find it through GetProcessForApp.
                ProcessHelper.AddProcessAndTargetForApp(ApplicationName, taskProcess, MessageTarget);
            }
        }

        protected override void TaskTerminationHandler(object sender, EventArgs e)
        {
            VerboseTrace.WriteLine(this, "TaskTerminationHandler");

            // With caching on, OnTaskClosed has already given back the count when the state is
            // TaskEnded, and ProcessEnding is skipped too. Without caching, each termination
            // decrements.
            if (_cacheProcess)
            {
                if (TheTaskState != TaskState.TaskEnded &&
                    TheTaskState != TaskState.ProcessEnding)
                {
                    UseCountManager.Decrement();
                }
            }
            else
            {
                UseCountManager.Decrement();
            }

            // Releases any AfterTaskProcessStarted still waiting, since the window will never be
            // reported now.
            _mainTaskWindowSetEvent.Set();
            Process taskProcess = (Process)sender;
            // Unregisters this process from the shared registry under its lock.
            lock (ActiveTaskRegistry)
            {
                ActiveTaskRegistry.Unregister(this, taskProcess.Id);
            }

            // The shell window is re-enabled only when no modal task instances remain registered.
            if (ActiveTaskRegistry.ModalTaskInstances().Length == 0)
            {
                Win32Window win32Window = new Win32Window(_appshell.WindowHandle);
                if (!win32Window.IsWindowEnabled())
                {
                    win32Window.EnableWindow(true);
                }
            }
            // Send messages if necessary
            switch (TheTaskState)
            {
                case TaskState.TaskStarted:
                    SendTaskNotCompletedMessage();
                    break;
                case TaskState.ProcessStarted:
                    SendTaskFailedToStartMessage();
                    break;
                case TaskState.TaskEnded:
                    // Don't think we need this, but it's explicit so it reminds you
                    // that this state just passes through as though nothing has happened
                    break;
                case TaskState.ProcessEnding:
                    // Don't think we need this, but it's explicit so it reminds you
                    // that this state just passes through as though nothing has happened
                    break;
            }

            // Reset before the base handler so the next launch starts from a clean state.
            TheTaskState = TaskState.Uninitialized;

            base.TaskTerminationHandler(sender, e);
        }

        /// <summary>
        /// Setting DisableFilter turns the filter off without removing it from the application;
        /// _msgFilter is assigned only in its initializer, so the cast holds.
        /// </summary>
        public void DisableMouseAndKeyEventFilter()
        {
            ((MouseAndKeyEventFilter)_msgFilter).DisableFilter = true;
        }

        /// <summary>
        /// Turns the same filter back on.
        /// </summary>
        public void EnableMouseAndKeyEventFilter()
        {
            ((MouseAndKeyEventFilter)_msgFilter).DisableFilter = false;
        }

        protected override void AfterTaskProcessStarted(Process taskProcess)
        {
            VerboseTrace.WriteLine(this, "AfterTaskProcessStarted");
            try
            {
                try
                {
                    // Wait for the task to signal that its main window is set.
                    // Keep waiting past the startup limit while a modal window
                    // handle is reported by the task.
                    DateTime start = DateTime.Now;
                    // Elapsed time is measured between start and inter, which is refreshed after
                    // each poll.
                    DateTime inter = DateTime.Now;
                    bool taskWindowSet = false;

                    VerboseTrace.WriteLine(this, "***before call to WaitOne");
                    bool modalWindowHandleWasPresent = false;
                    // Polls the event every 50 ms and calls DoEvents between polls so the UI
                    // thread keeps processing messages. It stops when the event is set, or when
                    // 60000 ms have passed and no modal handle is reported. With no modal handle
                    // and no signal, that is about 1200 polls.
                    while ((((inter - start).Ticks / TimeSpan.TicksPerMillisecond < TASK_STARTUP_LIMIT)
                        || _modalWindowHwnd != null)
                        && taskWindowSet == false)
                    {
                        taskWindowSet = _mainTaskWindowSetEvent.WaitOne(50, false);
                        if (_modalWindowHwnd != null)
                        {
                            modalWindowHandleWasPresent = true;
                        }
                        Application.DoEvents();
                        inter = DateTime.Now;
                    }
                    VerboseTrace.WriteLine(this, "###after call to WaitOne");
                    // If a modal window handle was seen at any point and the window is still not
                    // reported, one more blocking wait of up to 60 seconds is made.
                    if (!taskWindowSet)
                    {
                        if (modalWindowHandleWasPresent)
                        {
                            taskWindowSet = MainTaskWindowSetEvent.WaitOne(TASK_STARTUP_LIMIT, false);
                            Application.DoEvents();
                        }
                    }
                    Win32Window win32Window;
                    // Uses the window registered for this process id; an unregistered process
                    // yields a null window, which skips the activation below.
                    win32Window = this.GetTaskInstanceWindow(taskProcess.Id);

                    if (taskWindowSet && !win32Window.IsNull)
                    {
                        //
                        // Cached "pj" processes are left where they are.
                        //
                        string taskName = taskProcess.ProcessName.ToLower();
                        // Lower-cases the process name, so cached processes whose names start with
                        // "pj" in any case keep their z-order. All others are raised to the top
                        // with SWP_NOMOVE and SWP_NOSIZE, so position and size stay unchanged.
                        if ((_cacheProcess == false) || (taskName.StartsWith("pj") == false))
                        {
                            win32Window.SetWindowPos(IntPtr.Zero, 0, 0, 0, 0,
                                                     (Win32Const.SWP_NOMOVE | Win32Const.SWP_NOSIZE));
                        }

                        //
                        // Get the topmost window and activate it
                        //
                        int iosThreadID = AppShellWindow.ThreadId;
                        // Activates the task's topmost window, joining thread input to the shell's
                        // thread as in BringTimberlineTaskWindowToFront.
                        Win32Window topmost = this.GetTopmostTaskWindow(win32Window);
                        topmost.AttachThreadInput(iosThreadID);
                        topmost.SetActiveWindow();
                        topmost.DetachThreadInput(iosThreadID);
                    }
                }
                catch (InvalidOperationException)
                {
                    // Process members throw InvalidOperationException once the process has exited;
                    // a modal task then gives the shell window back here.
                    if (_isModal)
                    {
                        AppShellWindow.EnableWindow(true);
                    }

                    // The process has already closed itself so there is nothing to worry about.
                }
            }
            finally
            {
                // Runs on every path, so the filter added in BeforeTaskProcessStarted is always
                // removed.
                Application.RemoveMessageFilter(TheMessageFilter);
                Application.DoEvents();
            }
        }

        // Get the correct window of the desired task
        private Win32Window GetTaskInstanceWindow(int processId)
        {
            // Starts from a null handle so an unregistered process id gives a window whose IsNull
            // is true.
            IntPtr handle = IntPtr.Zero;
            ITaskInstance instance = ActiveTaskRegistry.Find(processId);
            if (instance != null)
                handle = instance.WindowHandle;
            return new Win32Window(handle);
        }

        // Gets the topmost window of the task instead
        // of always returning the first popup window
        private Win32Window GetTopmostTaskWindow(Win32Window inWindow)
        {
            Win32Window result;
            // Prefers the current foreground window when it is a different window in the same
            // process, such as a dialog. Otherwise it takes the top child window, and falls back
            // to inWindow when that is null.
            if (Win32Window.ForegroundWindow.Handle != inWindow.Handle && Win32Window.ForegroundWindow.ProcessId == inWindow.ProcessId)
                result = Win32Window.ForegroundWindow;
            else
                result = inWindow.GetTopWindow();
            if (result.IsNull)
                result = inWindow;
            return result;
        }

        protected override string CreateTaskInstanceCommandLineArgs()
        {
            VerboseTrace.WriteLine(this, "CreateTaskInstanceCommandLineArgs where TimberlineTaskID = {0}", _timberlineTaskID != null ? _timberlineTaskID.ToString() : "null");
            // Refuses to build arguments without a task ID.
            if (_timberlineTaskID == null || _timberlineTaskID.Length == 0)
            {
                Thrower.LogAndThrow(new InvalidOperationException("Empty or null Timberline Task ID"));
            }
            // The command line is "DESKTOP", then the shell ID, then this task's _ID; e.g. shell
            // ID S1 and task ID T9 give "DESKTOP S1 T9".
            string cLineArgs = String.Format("DESKTOP {0} {1}", _appshell.ID,
                    _ID);
            return cLineArgs;
        }

        protected override ProcessStartInfo CreateTaskInstanceStartInfo()
        {
            VerboseTrace.WriteLine(this, "CreateTaskInstanceStartInfo");
            ProcessStartInfo psi = base.CreateTaskInstanceStartInfo();
            // The working directory is read from the shell's global data store under the key
            // formed by the shell ID followed by "DataFolder".
            psi.WorkingDirectory = (String)_appshell.GlobalDataStore.GetData(_appshell.ID + "DataFolder");
            return psi;
        }

        protected override bool VerifyApplicationNameAndArgs()
        {
            VerboseTrace.WriteLine(this, "VerifyApplicationNameAndArgs");
            // Both the process name and the task ID must be non-empty.
            return Process != null && Process.Length > 0
                && _timberlineTaskID != null && _timberlineTaskID.Length > 0;

        }

        protected override string ProcessAttributeName
        {
            get
            {
                // The process name is read from the Application attribute.
                return APPLICATION_ATTRIBUTE;
            }
        }
        #endregion

        #region private methods
        private void SetTimberlineTaskID(XmlNode taskNode)
        {
            // Missing attribute is reported as an ArgumentException. The value then goes through
            // the TimberlineTaskID setter, which enforces the 1 to 50 character range.
            if (taskNode.Attributes.GetNamedItem(TIMBERLINE_TASK_ID_ATTRIBUTE) == null)
            {
                Thrower.LogAndThrow(new ArgumentException("No 'TimberlineTaskID' node found in task description", "taskDescription"));
            }
            TimberlineTaskID = taskNode.Attributes.GetNamedItem(TIMBERLINE_TASK_ID_ATTRIBUTE).Value;
        }

        private void SetAppAbbreviation(XmlNode taskNode)
        {
            // Falls back to AppLookup on the process name when the attribute is absent.
            XmlNode appNameNode = taskNode.Attributes.GetNamedItem(APP_ABBREVIATION_ATTRIBUTE);
            if (appNameNode != null)
            {
                _appAbbreviation = appNameNode.Value;
            }
            else
            {
                // this covers DLLTaskProvider and other derived classes
                // e.g, D2010TaskProvider that don't have this settings in their taskDescription
                _appAbbreviation = AppLookup.GetAppAbbreviation(Process);
            }
        }

        private void SetHasHub(XmlNode taskNode)
        {
            // Only the exact lowercase text "true" gives true, so "True" or "1" give false. An
            // absent attribute keeps the field's default. The boolean setters below follow the
            // same rule.
            XmlNode hasHubNode = taskNode.Attributes.GetNamedItem(HAS_HUB_ATTRIBUTE);
            if (hasHubNode != null)
            {
                _hasHub = hasHubNode.Value == "true";
            }
        }
        private void SetIsHosted(XmlNode taskNode)
        {
            XmlNode isHostedNode = taskNode.Attributes.GetNamedItem(IS_HOSTED_ATTRIBUTE);
            if (isHostedNode != null)
            {
                _isHosted = isHostedNode.Value == "true";
            }
        }
        private void SetIsModal(XmlNode taskNode)
        {
            XmlNode isModalNode = taskNode.Attributes.GetNamedItem(IS_MODAL_ATTRIBUTE);
            if (isModalNode != null)
            {
                _isModal = isModalNode.Value == "true";
            }
        }
        private void SetNeedContextHelp(XmlNode taskNode)
        {
            XmlNode contextHelpNode = taskNode.Attributes.GetNamedItem(NEED_CONTEXT_HELP_ATTRIBUTE);
            if (contextHelpNode != null)
            {
                _needContextHelp = contextHelpNode.Value == "true";
            }
        }
        private void SetNeedPrint(XmlNode taskNode)
        {
            XmlNode needPrintNode = taskNode.Attributes.GetNamedItem(NEED_PRINT_ATTRIBUTE);
            if (needPrintNode != null)
            {
                _needPrint = needPrintNode.Value == "true";
            }
        }
        private void SetTaskArguments(XmlNode taskNode)
        {
            // An absent attribute leaves the current value, null by default; the same holds for
            // SetDescription.
            XmlNode taskArgumentsNode = taskNode.Attributes.GetNamedItem(TASK_ARGUMENTS_ATTRIBUTE);
            if (taskArgumentsNode != null)
            {
                _taskArguments = taskArgumentsNode.Value;
            }
        }
        private void SetDescription(XmlNode taskNode)
        {
            XmlNode descriptionNode = taskNode.Attributes.GetNamedItem(DESCRIPTION_ATTRIBUTE);
            if (descriptionNode != null)
            {
                _description = descriptionNode.Value;
            }
        }
        private void SetIsSizable(XmlNode taskNode)
        {
            XmlNode isSizableNode = taskNode.Attributes.GetNamedItem(IS_SIZABLE_ATTRIBUTE);
            if (isSizableNode != null)
            {
                _isSizable = isSizableNode.Value == "true";
            }
        }
        private void SetWindowStrategy(XmlNode taskNode)
        {
            XmlNode windowStrategyNode = taskNode.Attributes.GetNamedItem(WINDOW_STRATEGY_ATTRIBUTE);
            if (windowStrategyNode != null)
            {
                // Only "WSReport" and "WSInquiry" swap the icons; any other value keeps the
                // default icons.
                _windowStrategy = windowStrategyNode.Value;
                // Set icons to report if necessary
                if (_windowStrategy == "WSReport")
                {
                    SetReportIcons();
                }
                else if (_windowStrategy == "WSInquiry")
                {
                    SetInquiryIcons();
                }
            }
        }
        private void SetProcessCacheFlag(XmlNode taskNode)
        {
            XmlNode processCacheNode = taskNode.Attributes.GetNamedItem(_processCacheAttribute);
            // Convert.ToBoolean accepts "true"/"false" in any case with surrounding whitespace,
            // and throws FormatException for other text. That differs from the exact "true" match
            // used by the other flags.
            if (processCacheNode != null && processCacheNode.Value != null)
            {
                _cacheProcess = System.Convert.ToBoolean(processCacheNode.Value);
            }
        }

        private void SetUsePassThruFlag(XmlNode taskNode)
        {
            XmlNode usePassThru = taskNode.Attributes.GetNamedItem(_usePassThruAttribute);
            if (usePassThru != null && usePassThru.Value != null)
            {
                _usePassThru = System.Convert.ToBoolean(usePassThru.Value);
            }
        }
        private void SetCacheTimeOutMinutes(XmlNode taskNode)
        {
            VerboseTrace.WriteLine(this, "SetCacheTimeOutMinutes");
            XmlNode cacheTimeoutMinutes = taskNode.Attributes.GetNamedItem(_cacheTimeoutMinutesAttribute);
            if (cacheTimeoutMinutes != null && cacheTimeoutMinutes.Value != null)
            {
                // Convert.ToInt32 throws FormatException for non-numeric text and
                // OverflowException for values outside the int range.
                _cacheTimeoutMinutes = Convert.ToInt32(cacheTimeoutMinutes.Value);
                VerboseTrace.WriteLine(this, "_cacheTimeoutMinutes = {0}", _cacheTimeoutMinutes.ToString());
            }
        }

        private XmlAttribute GetTimberlineTaskID(XmlDocument taskDocument)
        {
            // Each Get* helper creates an attribute owned by the given document;
            // WriteTaskInfoAttributes appends it to the task info element.
            XmlAttribute timberlineTaskIDAttribute = taskDocument.CreateAttribute(TIMBERLINE_TASK_ID_ATTRIBUTE);
            timberlineTaskIDAttribute.Value = _timberlineTaskID;
            return timberlineTaskIDAttribute;
        }

        private XmlAttribute GetAppAbbreviation(XmlDocument taskDocument)
        {
            XmlAttribute appNameAttribute = taskDocument.CreateAttribute(APP_ABBREVIATION_ATTRIBUTE);
            if (_appAbbreviation != null)
            {
                appNameAttribute.Value = _appAbbreviation;
            }
            return appNameAttribute;
        }

        private XmlAttribute GetHasHub(XmlDocument taskDocument)
        {
            XmlAttribute hasHubAttribute = taskDocument.CreateAttribute(HAS_HUB_ATTRIBUTE);
            // Written as lowercase "true"/"false", which the matching Set* helper reads back.
            // IsHosted, IsModal, NeedContextHelp, NeedPrint and IsSizable use the same form.
            hasHubAttribute.Value = _hasHub ? "true" : "false";
            return hasHubAttribute;
        }

        private XmlAttribute GetIsHosted(XmlDocument taskDocument)
        {
            XmlAttribute isHostedAttribute = taskDocument.CreateAttribute(IS_HOSTED_ATTRIBUTE);
            isHostedAttribute.Value = _isHosted ? "true" : "false";
            return isHostedAttribute;
        }

        private XmlAttribute GetIsModal(XmlDocument taskDocument)
        {
            XmlAttribute isModalAttribute = taskDocument.CreateAttribute(IS_MODAL_ATTRIBUTE);
            isModalAttribute.Value = _isModal ? "true" : "false";
            return isModalAttribute;
        }

        private XmlAttribute GetNeedContextHelp(XmlDocument taskDocument)
        {
            XmlAttribute contextHelpAttribute = taskDocument.CreateAttribute(NEED_CONTEXT_HELP_ATTRIBUTE);
            contextHelpAttribute.Value = _needContextHelp ? "true" : "false";
            return contextHelpAttribute;
        }

        private XmlAttribute GetNeedPrint(XmlDocument taskDocument)
        {
            XmlAttribute needPrintAttribute = taskDocument.CreateAttribute(NEED_PRINT_ATTRIBUTE);
            needPrintAttribute.Value = _needPrint ? "true" : "false";
            return needPrintAttribute;
        }

        private XmlAttribute GetTaskArguments(XmlDocument taskDocument)
        {
            XmlAttribute taskArgumentsAttribute = taskDocument.CreateAttribute(TASK_ARGUMENTS_ATTRIBUTE);
            taskArgumentsAttribute.Value = _taskArguments;
            return taskArgumentsAttribute;
        }

        private XmlAttribute GetDescription(XmlDocument taskDocument)
        {
            XmlAttribute descriptionAttribute = taskDocument.CreateAttribute(DESCRIPTION_ATTRIBUTE);
            descriptionAttribute.Value = _description;
            return descriptionAttribute;
        }
        private XmlAttribute GetIsSizable(XmlDocument taskDocument)
        {
            XmlAttribute isSizableAttribute = taskDocument.CreateAttribute(IS_SIZABLE_ATTRIBUTE);
            isSizableAttribute.Value = _isSizable ? "true" : "false";
            return isSizableAttribute;
        }

        private XmlAttribute GetWindowStrategy(XmlDocument taskDocument)
        {
            XmlAttribute windowStrategyAttribute = taskDocument.CreateAttribute(WINDOW_STRATEGY_ATTRIBUTE);
            windowStrategyAttribute.Value = _windowStrategy;
            return windowStrategyAttribute;
        }

        private XmlAttribute GetProcessCacheFlag(XmlDocument taskDocument)
        {
            XmlAttribute cacheProcessAttribute = taskDocument.CreateAttribute(_processCacheAttribute);
            // Convert.ToString on a bool gives "True" or "False", which SetProcessCacheFlag's
            // Convert.ToBoolean reads back.
            cacheProcessAttribute.Value = System.Convert.ToString(_cacheProcess);
            return cacheProcessAttribute;
        }

        private XmlAttribute GetCacheTimeOutMinutes(XmlDocument taskDocument)
        {
            XmlAttribute cacheTimeoutAttribute = taskDocument.CreateAttribute(_cacheTimeoutMinutesAttribute);
            // Written as the decimal text of the timeout, e.g. "60" for the default.
            cacheTimeoutAttribute.Value = System.Convert.ToString(_cacheTimeoutMinutes);
            return cacheTimeoutAttribute;
        }

        #endregion

        #region overritten base class members
        protected override void TaskProcessFailedToStart(Process taskProcess)
        {
            VerboseTrace.WriteLine(this, "TaskProcessFailedToStart");
            // Resets the state and posts the failed-to-start message.
            OnTaskFailedToStart();
        }

        #endregion


        #region TimberlineApplicationTaskTarget internal utilities

        internal void OnTaskStarted()
        {
            VerboseTrace.WriteLine(this, "OnTaskStarted");
            // The task reported its start, so a later termination without a close report sends
            // TaskNotCompleted.
            TheTaskState = TaskState.TaskStarted;
            SendTaskStartedMessage();
        }

        internal void OnTaskFailedToStart()
        {
            VerboseTrace.WriteLine(this, "OnTaskFailedToStart");
            TheTaskState = TaskState.Uninitialized;
            SendTaskFailedToStartMessage();
        }

        internal void OnTaskClosed()
        {
            VerboseTrace.WriteLine(this, "OnTaskClosed");
            // TaskStarted means a normal completion. A close from any other state is reported as a
            // failed start.
            if (TheTaskState == TaskState.TaskStarted)
            {
                SendTaskCompletedMessage();
            }
            else
            {
                SendTaskFailedToStartMessage();
            }

            // With caching on, the count is given back here; the TaskEnded state set below makes
            // TaskTerminationHandler skip its own decrement.
            if (_cacheProcess)
            {
                UseCountManager.Decrement();
            }

            TheTaskState = TaskState.TaskEnded;
        }

        internal void OnProcessClosing()
        {
            VerboseTrace.WriteLine(this, "OnProcessClosing");
            // We weren't expecting the process to just close without informing us.
            // It should be sending a close command instead.
            if (TheTaskState != TaskState.TaskEnded)
            {
                SendTaskFailedToStartMessage();
            }
            TheTaskState = TaskState.ProcessEnding;
        }
        #endregion

        #region Task state/signal convenience functions
        // Send notification of state change
        private void SendTaskStartedMessage()
        {
            VerboseTrace.WriteLine(this, "SendTaskStartedMessage where ID = {0}", _ID.ToString());

            // Builds the message type from the format and this task's _ID and posts its XML to the
            // shell's local message board. The other Send* methods differ only in the format.
            Messaging.MessageTypeDescriptor message = new Messaging.MessageTypeDescriptor(String.Format(_taskStartedMessageFormat, _ID));
            _appshell.LocalMessageBoard.SendMessage(message.Xml, null);
        }

        private void SendTaskCompletedMessage()
        {
            VerboseTrace.WriteLine(this, "SendTaskCompletedMessage where ID = {0}", _ID.ToString());

            Messaging.MessageTypeDescriptor message = new Messaging.MessageTypeDescriptor(String.Format(_taskCompletedMessageFormat, _ID));
            _appshell.LocalMessageBoard.SendMessage(message.Xml, null);
        }

        private void SendTaskFailedToStartMessage()
        {
            VerboseTrace.WriteLine(this, "SendTaskFailedToStartMessage where ID = {0}", _ID.ToString());

            Messaging.MessageTypeDescriptor message = new Messaging.MessageTypeDescriptor(String.Format(_taskFailedToStartMessageFormat, _ID));
            _appshell.LocalMessageBoard.SendMessage(message.Xml, null);
        }

        private void SendTaskNotCompletedMessage()
        {
            VerboseTrace.WriteLine(this, "SendTaskNotCompletedMessage where ID = {0}", _ID.ToString());

            Messaging.MessageTypeDescriptor message = new Messaging.MessageTypeDescriptor(String.Format(_taskNotCompletedMessageFormat, _ID));
            _appshell.LocalMessageBoard.SendMessage(message.Xml, null);
        }

        // Protected members
        protected Sage.UI.AppShell.IUseCounter UseCountManager
        {
            get
            {
                // Created once on first access, a pass-through counter when UsePassThru is set,
                // otherwise one keyed by AppAbbreviation. Later changes to either setting do not
                // replace it.
                if (_useCountManager == null)
                {
                    if (_usePassThru)
                    {
                        _useCountManager = AccountingUseCountManagerFactory.CreatePassThru();
                    }
                    else
                    {
                        _useCountManager = AccountingUseCountManagerFactory.Create(AppAbbreviation);
                    }
                }
                return _useCountManager;
            }
        }
        #endregion

        #region public members
        public System.Threading.AutoResetEvent MainTaskWindowSetEvent
        {
            get
            {
                // The same event the wait loop polls; setting it ends AfterTaskProcessStarted's
                // wait.
                return _mainTaskWindowSetEvent;
            }
        }

        /// <summary>
        /// Direct import of user32 SetForegroundWindow taking the window handle as an int.
        /// </summary>
        [DllImport("USER32.DLL")]
        public static extern bool SetForegroundWindow(int hWnd);

        public string TimberlineTaskID
        {
            get
            {
                return _timberlineTaskID;
            }
            set
            {
                // Errors go through Thrower.LogAndThrow: null or empty as ArgumentNullException,
                // longer than 50 characters as ArgumentOutOfRangeException.
                if (value == null || value.Length == 0)
                {
                    Thrower.LogAndThrow(new ArgumentNullException("value", "Empty or null Timberline task ID"));
                }
                else if (value.Length > MAX_TIMBERLINE_TASK_ID)
                {
                    Thrower.LogAndThrow(new ArgumentOutOfRangeException("value", MAX_TIMBERLINE_TASK_ID, string.Format("Invalid Timberline task ID. The maximum length of a Timberline task ID is {0}", MAX_TIMBERLINE_TASK_ID)));
                }
                _timberlineTaskID = value;
            }
        }

        public bool HasHub
        {
            get
            {
                return _hasHub;
            }
            set
            {
                _hasHub = value;
            }
        }

        public bool IsHosted
        {
            get
            {
                return _isHosted;
            }
            set
            {
                _isHosted = value;
            }
        }

        /// <summary>
        /// Read by SpawnNewTaskInstance, BeforeTaskProcessStarted, the termination handler and
        /// OnTaskClosed to choose the cached-process path.
        /// </summary>
        internal bool CacheProcess
        {
            get
            {
                return _cacheProcess;
            }
            set
            {
                _cacheProcess = value;
            }
        }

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

        public string ApplicationName
        {
            get
            {
                // Resolved lazily and cached once found. A null abbreviation, or no match in the
                // installed list, leaves _appName null, so the lookup is tried again on the next
                // call.
                if (_appName == null)
                {
                    if (_appAbbreviation != null)
                    {
                        //
                        // Main needs special handling.
                        //
                        String abbreviation = _appAbbreviation;
                        // A trailing "_d" or "_D" is dropped before matching; e.g. "TS_d" becomes
                        // "TS", which maps to "Timberline Main".
                        if (abbreviation.EndsWith("_d") || abbreviation.EndsWith("_D"))
                        {
                            abbreviation = abbreviation.Remove(abbreviation.Length - 2, 2);
                        }
                        if (String.Compare(abbreviation, "TS", true) == 0)
                        {
                            _appName = "Timberline Main";
                        }
                        else 
                        {
                            Sage.GoldInterop.tsxInstalledApps appList = new Sage.GoldInterop.tsxInstalledApps();
                            // The installed applications are scanned for the first
                            // case-insensitive abbreviation match, and its display name is used.
                            foreach (Sage.GoldInterop.tsxInstalledApps.tsInstalledAppInfo info in appList.GetApplicationInfo())
                            {
                                if (String.Compare(abbreviation, info.Abbreviation, true) == 0)
                                {
                                    _appName = info.DisplayName;
                                    break;
                                }
                            }
                        }
                    }
                }
                return _appName;
            }
        }

        internal TimberlineApplicationTaskTarget MessageTarget
        {
            get
            {
                return _target;
            }
        }
        
        public int? ModalWindowHwnd
        {
            get
            {
                // Read by AfterTaskProcessStarted; a non-null handle keeps the startup wait going.
                return _modalWindowHwnd;
            }
            set
            {
                _modalWindowHwnd = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to determine if the TimberlineTask is modal
        /// </summary>
        public bool IsModal
        {
            get
            {
                return _isModal;
            }
            set
            {
                _isModal = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to determine if the TimberlineTask provides context help callbacks
        /// </summary>
        public bool NeedContextHelp
        {
            get
            {
                return _needContextHelp;
            }
            set
            {
                _needContextHelp = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to determine if the TimberlineTask requires printing turned on
        /// </summary>
        public bool NeedPrint
        {
            get
            {
                return _needPrint;
            }
            set
            {
                _needPrint = value;
            }
        }

        /// <summary>
        /// Gets or sets any arguments that should be passed to the TimberlineTask
        /// </summary>
        public string TaskArguments
        {
            get
            {
                return _taskArguments;
            }
            set
            {
                _taskArguments = value;
            }
        }

        /// <summary>
        /// Gets or sets a description for this TimberlineTask object
        /// </summary>
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// Gets or sets a value to determine if the task window is user-sizable
        /// </summary>
        public bool IsSizable
        {
            get
            {
                return _isSizable;
            }
            set
            {
                _isSizable = value;
            }
        }

        public string WindowStrategy
        {
            get
            {
                return _windowStrategy;
            }
            // Setting this property does not update the icons; only SetWindowStrategy swaps them
            // during load.
            set
            {
                _windowStrategy = value;
            }
        }

        protected System.Windows.Forms.IMessageFilter TheMessageFilter
        {
            get
            {
                // The filter installed by BeforeTaskProcessStarted and removed by
                // AfterTaskProcessStarted.
                return _msgFilter;
            }
        }

        protected TaskState TheTaskState
        {
            get
            {
                // Shared by the launch path, the On* callbacks and TaskTerminationHandler to
                // decide which message to send and when the use count is given back.
                return _taskState;
            }
            set
            {
                _taskState = value;
            }
        }

        protected Process CurrentProcess
        {
            get
            {
                // Set by BeforeTaskProcessStarted to the process being started or reused.
                return _currentProcess;
            }
            set
            {
                _currentProcess = value;
            }
        }
        #endregion

    }
}
