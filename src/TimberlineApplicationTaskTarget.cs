/*
 * Serves as the desktop-side message target for one task's launched process. RegisterForMessages
 * binds handlers to message names built from Task.ID, and each handler replies with success or
 * error response XML. The init handler records the process in the active task registry and returns
 * its start-up parameters. The window handlers attach handles and titles to registry entries and
 * enable or disable the shell window. The close handlers unregister entries and re-enable the
 * shell once no modal entries remain, and a cached process id, set when the task allows caching,
 * is closed by an hourly timer started after the task closes or by release messages.
 */
using System;
using System.Diagnostics;


using System.Runtime.InteropServices;
using System.Threading;


using System.Xml;
using System.Xml.XPath;
using Microsoft.Win32;
using Sage.Messaging;
using Sage.UI.AppShell;
using Sage.UI.WindowsAPI;
using Sage.Xml;

namespace Sage.ApplicationServices.UI.Desktop
{
    /// <summary>
    /// The dispatcher is handed each handler's name as a string in RegisterForMessages, so renaming
    /// a handler method means changing the matching string in both the register and unregister
    /// calls.
    /// </summary>
    [ComVisible(false)]
    class TimberlineApplicationTaskTarget
    {
        #region Member Variables
        /// <summary>
        /// The task this target serves. Its ID is formatted into every per-task message name, and
        /// the object itself is used as a lock around registration and initialisation.
        /// </summary>
        private readonly SingleInstanceTask _task;

        /// <summary>
        /// Starts at -1, meaning no cached process. It is set by the init handler when
        /// Task.CacheProcess is true and by SendReuseTaskMessage. It goes back to -1 on release, or
        /// when the stored process can no longer be found.
        /// </summary>
        private int _cachedProcessId = _unInitializedProcessID;
        /// <summary>
        /// Format strings whose {0} is Task.ID; for a Task.ID of 7 the init message name becomes
        /// "Task.Init:7". Because each name carries the ID, several targets can share one
        /// dispatcher without catching each other's task messages.
        /// </summary>
        private string TASK_INIT_MSG = "Task.Init:{0}";
        private string TASK_WINDOW_CREATED_MSG = "Task.WindowCreated:{0}";
        private string TASK_EXIT_MSG = "Task.Exit:{0}";
        private string TASK_MAIN_WIN_MSG = "Task.MainWindow:{0}";
        private string TASK_MODELESS_WIN_MSG = "Task.ModelessWindow:{0}";
        /// <summary>
        /// This one is only sent, never registered: the main-window handler posts it to the local
        /// board after the shell window is re-enabled.
        /// </summary>
        private string TASK_ENABLED_APPSHELL_WIN_MSG = "Task.EnabledAppShellWindow:{0}";
        private string TASK_MODAL_DIALOG_INTRO_BEGIN = "Task.ModalWindowBegin:{0}";
        private string TASK_MODAL_DIALOG_INTRO_END = "Task.ModalWindowEnd:{0}";


        private readonly string TASK_INIT_PREFIX = "Task.Init";
        private readonly string TASK_WINDOW_CREATED_PREFIX = "Task.WindowCreated";
        private readonly string TASK_EXIT_PREFIX = "Task.Exit";
        private readonly string TASK_MAIN_WIN_PREFIX = "Task.MainWindow";
        private readonly string TASK_MODELESS_WIN_PREFIX = "Task.ModelessWindow";
        private readonly string TASK_MODAL_DIALOG_INTRO_BEGIN_PREFIX = "Task.ModalWindowBegin";
        private readonly string TASK_MODAL_DIALOG_INTRO_END_PREFIX = "Task.ModalWindowEnd";

        /// <summary>
        /// Target ids placed in the success or error responses so a reply names the handler that
        /// produced it; both the process-exit and task-closed replies use the exit id.
        /// </summary>
        private readonly string TASK_INIT_TARGET_ID = "Application.Init.Target";
        private readonly string TASK_EXIT_TARGET_ID = "Application.Exit.Target";
        private readonly string TASK_CREATE_TARGET_ID = "Application.WindowCreate.Target";
        private readonly string TASK_MAIN_WIN_TARGET_ID = "Application.MainWindow.Target";
        private readonly string TASK_MODELESS_WIN_TARGET_ID = "Application.ModelessWindow.Target";
        private readonly string TASK_MODAL_DIALOG_INTRO_BEGIN_TARGET_ID = "Application.ModalWindowBegin.Target";
        private readonly string TASK_MODAL_DIALOG_INTRO_END_TARGET_ID = "Application.ModalWindowEnd.Target";

        /// <summary>
        /// Registered without the task ID, so every registered target receives it and releases its
        /// own cached process.
        /// </summary>
        private readonly string DATA_FOLDER_CHANGED = "DATA_FOLDER_CHANGED";

        /// <summary>
        /// Set by RegisterForMessages; the handlers and SendReuseTaskMessage read its window handle
        /// and local message board, so registration must happen before any of them run.
        /// </summary>
        private IAppShell _appshell;
        /// <summary>
        /// Each instance has its own idle timer, so starting or releasing it on one instance leaves
        /// the timers of the others running.
        /// </summary>
        private System.Threading.Timer _inactiveProcessTimer;

        /// <summary>
        /// Names of the return parameters in the Task.Init reply, added in this numbered order by
        /// TaskInitMessageHandler.
        /// </summary>
        private readonly string INIT_RET_PARAM1 = "TimberlineTaskID";
        private readonly string INIT_RET_PARAM2 = "WindowStrategy";
        private readonly string INIT_RET_PARAM3 = "TaskArguments";
        private readonly string INIT_RET_PARAM4 = "OperatorID";
        private readonly string INIT_RET_PARAM5 = "OperatorPassword";
        private readonly string INIT_RET_PARAM6 = "IsHosted";
        private readonly string INIT_RET_PARAM7 = "IsModal";
        private readonly string INIT_RET_PARAM8 = "NeedPrint";
        private readonly string INIT_RET_PARAM9 = "NeedContextHelp";
        private readonly string INIT_RET_PARAM10 = "HasHub";
        private readonly string INIT_RET_PARAM11 = "IsSizable";
        private readonly string INIT_RET_PARAM12 = "AppData";
        private readonly string INIT_RET_PARAM13 = "TaskData";
        #endregion
        
        #region Constants
        /// <summary>
        /// Task.Closed and FreeTaskProcess are formatted with Task.ID and registered; ReuseProcess
        /// and CloseProcess are formatted with a process id and only sent to the local message
        /// board.
        /// </summary>
        private const string _taskClosedMessage = "Task.Closed:{0}";
        private const string _releaseCachedProcessMessage = "FreeTaskProcess:{0}";
        private const string _reuseTaskMessage = "ReuseProcess:{0}";
        /// <summary>
        /// Used as both the due time and the period of the idle timer, so the first release attempt
        /// comes an hour after the task closes and retries follow hourly.
        /// </summary>
        private const int CACHE_TIMEOUT_MINUTES = 60;
        private const string _releaseProcessMessage = "CloseProcess:{0}";

        /// <summary>
        /// Sentinel for no cached process; every check compares against it rather than against
        /// zero.
        /// </summary>
        private const int _unInitializedProcessID = -1;
        /// <summary>
        /// Names of the two extra return parameters appended after the numbered ones in the init
        /// reply.
        /// </summary>
        private const string _stayAliveMessageParameter = "StayAlive";
        private const string _callingProcessIDParameter = "CallingProcessID";
        #endregion

        /// <summary>
        /// Only stores the task; no message names are registered and the shell is unknown until
        /// RegisterForMessages is called.
        /// </summary>
        public TimberlineApplicationTaskTarget( SingleInstanceTask task )
        {
            _task = task;
        }

        /// <summary>
        /// True only when an id is stored and that process still exists without having exited. The
        /// running check resets the id to -1 when the process is gone, which also disposes the idle
        /// timer, so calling this can clear the cache as a side effect.
        /// </summary>
        public bool HasCachedProcess()
        {
            bool result;
            lock (this)
            {
                result = CacheProcessID != _unInitializedProcessID && CachedProcessIsRunning();
            }

            return result;
        }

        /// <summary>
        /// Stores the shell under the instance lock, then registers eleven name/handler pairs under
        /// the Task lock. The FreeTaskProcess name and the shell-closing message both route to
        /// ReleaseCachedProcessMessageHandler, and the shell-closing and data-folder messages are
        /// not tied to a task ID.
        /// </summary>
        public void RegisterForMessages( IAppShell appshell )
        {
            lock (this)
            {
                _appshell = appshell;
            }

            lock (Task)
            {
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_INIT_MSG, Task.ID), this, "TaskInitMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_EXIT_MSG, Task.ID), this, "HandleProcessClosedMessage");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(_taskClosedMessage, Task.ID), this, "HandleTaskClosedMessage");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_WINDOW_CREATED_MSG, Task.ID), this, "TaskWindowCreatedMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_MAIN_WIN_MSG, Task.ID), this, "TaskMainWindowMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODELESS_WIN_MSG, Task.ID), this, "TaskModelessWindowMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(_releaseCachedProcessMessage, Task.ID), this, "ReleaseCachedProcessMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(tsAppShellMessages.APPSHELL_CLOSING, this, "ReleaseCachedProcessMessageHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(DATA_FOLDER_CHANGED, this, "OnDataFolderChanged");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODAL_DIALOG_INTRO_BEGIN, Task.ID), this, "TaskModalDialogIntroMessageBeginHandler");
                Task.MessageTargetDispatcher.RegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODAL_DIALOG_INTRO_END, Task.ID), this, "TaskModalDialogIntroMessageEndHandler");
            }
        }

        /// <summary>
        /// Mirrors RegisterForMessages pair for pair, since a registration is matched by name,
        /// target and handler name together. It leaves the shell reference, the cached id and any
        /// running idle timer untouched.
        /// </summary>
        public void UnRegisterForMessages()
        {
            lock (Task)
            {
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_INIT_MSG, Task.ID), this, "TaskInitMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_EXIT_MSG, Task.ID), this, "HandleProcessClosedMessage");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(_taskClosedMessage, Task.ID), this, "HandleTaskClosedMessage");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_WINDOW_CREATED_MSG, Task.ID), this, "TaskWindowCreatedMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(this.TASK_MAIN_WIN_MSG, Task.ID), this, "TaskMainWindowMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODELESS_WIN_MSG, Task.ID), this, "TaskModelessWindowMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(_releaseCachedProcessMessage, Task.ID), this, "ReleaseCachedProcessMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(tsAppShellMessages.APPSHELL_CLOSING, this, "ReleaseCachedProcessMessageHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(DATA_FOLDER_CHANGED, this, "OnDataFolderChanged");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODAL_DIALOG_INTRO_BEGIN, Task.ID), this, "TaskModalDialogIntroMessageBeginHandler");
                Task.MessageTargetDispatcher.UnRegisterMessageTargetWithReturnDelegate(string.Format(TASK_MODAL_DIALOG_INTRO_END, Task.ID), this, "TaskModalDialogIntroMessageEndHandler");
            }
        }

        /// <summary>
        /// Stores p.Id as the cached id, which through the setter disposes any pending idle timer,
        /// then posts the reuse message with Task.ID as its argument; for process 4312 the message
        /// name is "ReuseProcess:4312".
        /// </summary>
        public void SendReuseTaskMessage( Process p )
        {
            CacheProcessID = p.Id;
            string reuseTaskMessage = string.Format( _reuseTaskMessage, _cachedProcessId );
            Sage.Messaging.MessageTypeDescriptor mtd = new Sage.Messaging.MessageTypeDescriptor(reuseTaskMessage);
            _appshell.LocalMessageBoard.SendMessage( mtd.Xml, Task.ID );
        }

        public void ReleaseCachedProcess()
        {
            lock (this)
            {
                // Check if the process is active prior to releasing it
                // if a dialog popped up asking to create a new DataFolder the 
                // task that has the DataFolder open will not exit until the dialog
                // is closed/dismissed
                if ( this.HasCachedProcess() && ProcessHelper.CanProcessExit( this.CacheProcessID ) )
                {
                    // The close request goes out with a null argument, naming the process only
                    // through the formatted message name.
                    MessageTypeDescriptor mtd = new Sage.Messaging.MessageTypeDescriptor(string.Format(_releaseProcessMessage, this.CacheProcessID));
                    _appshell.LocalMessageBoard.SendMessage( mtd.Xml, null );
                    try
                    {
                        // Wait for the Process to Exit
                        Process.GetProcessById(CacheProcessID).WaitForExit(5000);
                    }
                    catch (Exception)
                    {
                    }
                    // The id is reset whether or not the process exited within the five-second
                    // wait. If it has already gone, GetProcessById throws, the empty catch
                    // swallows it, and the reset still happens. Resetting through the setter also
                    // disposes the idle timer, which stops the hourly retries.
                    this.CacheProcessID = _unInitializedProcessID;
                }
            }
        }

        /// <summary>
        /// GetProcessById throws ArgumentException when no process with that id is running; that
        /// case clears the cached id and reports false, while an exited but still listed process
        /// just reports false.
        /// </summary>
        private bool CachedProcessIsRunning()
        {
            var result = false;
            try
            {
                var p = Process.GetProcessById(CacheProcessID);
                if (!p.HasExited)
                {
                    result = true;
                }
            }
            catch (ArgumentException)
            {
                CacheProcessID = _unInitializedProcessID;
            }

            return result;
        }

        /// <summary>
        /// Returns the text of the first WindowTitle element anywhere in the descriptor, or an
        /// empty string when there is none; malformed XML makes the XPathDocument constructor
        /// throw.
        /// </summary>
        private string ParseMtdForTitle(string mtd)
        {
            string result = string.Empty;
            var mtdDoc = new XPathDocument(new System.IO.StringReader(mtd));
            var nav = mtdDoc.CreateNavigator();
            var iter = nav.Select("//WindowTitle");
            if(iter.MoveNext())
            {
                result = iter.Current.Value;
            }
            return result;
        }

        /// <summary>
        /// Reads the first HWND element as an int; "&lt;HWND&gt;132456&lt;/HWND&gt;" gives 132456.
        /// It returns 0 when the element is absent, and callers treat 0 as no handle supplied.
        /// Non-numeric text makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private int ParseMtdForTaskHWND(string mtd)
        {
            var mtdDoc = new XPathDocument(new System.IO.StringReader(mtd));
            var nav = mtdDoc.CreateNavigator();
            var iter = nav.Select("//HWND");
            if(iter.MoveNext())
            {
                return Convert.ToInt32(iter.Current.Value);
            }
            return 0;
        }
        #region Procedures
        #region Properties
        /// <summary>
        /// Every assignment, even one repeating the current value, disposes the idle timer, so the
        /// timer can only outlive a change if it is started afterwards; HandleTaskClosedMessage is
        /// the only caller that starts it.
        /// </summary>
        public int CacheProcessID
        {
            get { return _cachedProcessId; }
            protected set
            {
                lock (this)
                {
                    _cachedProcessId = value;
                    ReleaseInactiveProcessTimer();
                }
            }
        }

        /// <summary>
        /// When true, a modeless window neither disables the shell window nor marks its registry
        /// entry modal, so closing it has no effect on the modal count.
        /// </summary>
        public bool PreventModelessDisablingDesktop { get; set; }

        public SingleInstanceTask Task
        {
            get
            {
                return _task;
            }
        }
        #endregion
        #region Private Properties
        /// <summary>
        /// Disposes any earlier timer first, so an instance holds at most one. The callback
        /// receives this instance as state, fires after 60 minutes and then every 60 minutes. It
        /// keeps firing until a release succeeds and resets the id, or until the running check
        /// finds the process gone.
        /// </summary>
        private void InitializeInactiveProcessTimer()
        {
            ReleaseInactiveProcessTimer();
            lock (this)
            {
                _inactiveProcessTimer = new Timer(new TimerCallback(CheckForInactiveProcess), this,
                                                  new TimeSpan(0, CACHE_TIMEOUT_MINUTES, 0),
                                                  new TimeSpan(0, CACHE_TIMEOUT_MINUTES, 0));
            }
        }

        /// <summary>
        /// Does nothing when no timer exists; nulling the field lets the next
        /// InitializeInactiveProcessTimer start fresh.
        /// </summary>
        private void ReleaseInactiveProcessTimer()
        {
            lock (this)
            {
                if (_inactiveProcessTimer != null)
                {
                    _inactiveProcessTimer.Dispose();
                    _inactiveProcessTimer = null;
                }
            }
        }
        #endregion

        #region Private Procedures

        /// <summary>
        /// Runs on a thread-pool thread. The cast recovers the instance passed as timer state, and
        /// the lock it takes is the same one ReleaseCachedProcess takes, which Monitor allows to be
        /// re-entered on the same thread.
        /// </summary>
        private static void CheckForInactiveProcess( object state )
        {
            var this1 = state as TimberlineApplicationTaskTarget;
            lock (this1)
            {
                //cast back and release process
                this1.ReleaseCachedProcess();
            }
        }

        /// <summary>
        /// The argument is the launched process id. Under the Task lock this caches the id when the
        /// task allows caching, registers the process in the active task registry with the task's
        /// modal flag, and builds the reply parameters. The Task lock is taken before the registry
        /// lock, so other code taking them in the opposite order could deadlock against this
        /// handler.
        /// </summary>
        protected virtual string TaskInitMessageHandler(string xmlTypeDescriptor, object argument)
        {
            string result;
            lock (Task)
            {
                int targetProcessID = (int)argument;
                if (Task.CacheProcess)
                {
                    CacheProcessID = targetProcessID;
                }

                System.Diagnostics.Trace.WriteLine(">>> Before Lock in Init Handler");

                lock (Task.ActiveTaskRegistry)
                {
                    var activeTaskInstance = Task.ActiveTaskRegistry.Register(Task, targetProcessID);                    
                    activeTaskInstance.IsModal = Task.IsModal;
                }

                System.Diagnostics.Trace.WriteLine(">>> After Lock in Init Handler");

                // The operator object built from the shell supplies the id and password that are
                // returned to the process.
                DesktopOperator _operator = new DesktopOperator(_appshell);
                var respMtd = new Sage.Messaging.SuccessResponse(TASK_INIT_TARGET_ID);
                var retParams = respMtd.ReturnParams;
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM1, Task.TimberlineTaskID, "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM2, Task.WindowStrategy, "xsd:string"));
                // A non-empty CallContext wins over TaskArguments; with an empty CallContext and
                // TaskArguments "/x", "/x" is sent. The choice is XML-escaped because it travels
                // inside the response XML, and a null choice is sent as null.
                var callContext = Task.CallContext != null && Task.CallContext.Length > 0
                                      ? Task.CallContext
                                      : Task.TaskArguments;
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM3, callContext != null ? XmlStringEscape.Escape(callContext) : null, "xsd:string"));
                Task.RemoveCallContext();

                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM4, _operator.Id, "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM5, _operator.Password, "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM6, Task.IsHosted ? "true" : "false", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM7, Task.IsModal ? "true" : "false", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM8, Task.NeedPrint ? "true" : "false", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM9, Task.NeedContextHelp ? "true" : "false", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM10, Task.HasHub ? "true" : "false", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM11, Task.IsSizable ? "true" : "false", "xsd:string"));
                // AppData and TaskData are always returned as empty elements.
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM12, "<ApplicationData />", "xsd:string"));
                retParams.Add(new Sage.Messaging.ReturnParam(INIT_RET_PARAM13, "<TaskData />", "xsd:string"));
                // Convert.ToString on a bool yields "True" or "False", capitalised unlike the
                // lowercase flags above. It is true whenever any process id is cached at this
                // point, not only one cached by this call.
                retParams.Add(new Sage.Messaging.ReturnParam(_stayAliveMessageParameter, Convert.ToString(CacheProcessID != _unInitializedProcessID), "xsd:string"));
                // CallingProcessID is the id of the desktop process itself, not of the task
                // process.
                retParams.Add(new Sage.Messaging.ReturnParam(_callingProcessIDParameter, Convert.ToString(System.Diagnostics.Process.GetCurrentProcess().Id), "xsd:string"));

                result = respMtd.Xml;
            }
            return result;
        }

        /// <summary>
        /// The argument is the id of the exiting process, and every registry entry for that process
        /// is removed. The cached id and idle timer are left alone, so the cache is cleared later
        /// by the running check rather than here.
        /// </summary>
        protected virtual string HandleProcessClosedMessage(string message, object argument)
        {
            int processID;

            processID = (int)argument;


            lock ( Task.ActiveTaskRegistry )
            {
                Task.ActiveTaskRegistry.Unregister(Task, processID);
            }

            // Setting the event on exit as well as on window arrival leaves it signalled whichever
            // of the two comes first.
            Task.MainTaskWindowSetEvent.Set();
            
                // Verify the Modal Windows are Clear first
            if ( Task.ActiveTaskRegistry.ModalTaskInstances().Length == 0 )
            {
                Win32Window _currentTsAppShellWindow = new Win32Window(_appshell.WindowHandle);
                // Reenable AppShell - If not already enabled
                if ( !_currentTsAppShellWindow.IsWindowEnabled() )
                {
                    _currentTsAppShellWindow.EnableWindow(true);
                }
            }

            Task.OnProcessClosing();

            var respMtd = new Sage.Messaging.SuccessResponse(TASK_EXIT_TARGET_ID);
            return respMtd.Xml;
        }

        /// <summary>
        /// Releases any cached process; because the data-folder message is not tied to a task ID,
        /// every registered target does this at once.
        /// </summary>
        private string OnDataFolderChanged(string message, object argument)
        {
            ReleaseCachedProcess();
            return new SuccessResponse().Xml;
        }

        /// <summary>
        /// The argument is the process id. When the descriptor carries an HWND, only the entry for
        /// that window is removed; otherwise every entry for the process is removed.
        /// </summary>
        private string HandleTaskClosedMessage(string message, object argument)
        {
            int processID = (int)argument;
            int hWnd = ParseMtdForTaskHWND(message);

            lock (Task.ActiveTaskRegistry)
            {
                if (hWnd != 0)
                {
                    Task.ActiveTaskRegistry.Unregister(Task, processID, new IntPtr(hWnd));
                }
                else
                {
                    Task.ActiveTaskRegistry.Unregister(Task, processID);
                }
            }
            
            Task.MainTaskWindowSetEvent.Set();
            
            // Verify the Modal Windows are Clear first
            if (Task.ActiveTaskRegistry.ModalTaskInstances().Length == 0)
            {
                Win32Window _appshellWindow = new Win32Window( _appshell.WindowHandle );
                // Reenable AppShell - If not already enabled
                if (!_appshellWindow.IsWindowEnabled())
                {
                    _appshellWindow.EnableWindow(true);
                }
            }

            // A task that allows caching and still has a cached id starts the 60-minute idle timer
            // here. The process then stays alive for reuse until the timer, a data-folder change,
            // shell closing or a FreeTaskProcess message releases it.
            if ( this.Task.CacheProcess && ( this.CacheProcessID != _unInitializedProcessID ) )
            {
                InitializeInactiveProcessTimer();
            }

            Task.OnTaskClosed();

            return new Sage.Messaging.SuccessResponse(TASK_EXIT_TARGET_ID).Xml;
            
        }

        /// <summary>
        /// Attaches the reported title to a registry entry. With no HWND the entry is found by
        /// process alone. With a handle the search tries an exact handle match, then an entry with
        /// a zero handle, then a modal entry, and binds the handle to the one found. When no entry
        /// is found, an empty string is returned instead of a response.
        /// </summary>
        protected virtual string TaskWindowCreatedMessageHandler(string xmlTypeDescriptor, object argument)
        {
            string retVal = string.Empty;
            int processID = (int)argument;
            int hWnd = ParseMtdForTaskHWND(xmlTypeDescriptor);

            System.Diagnostics.Trace.WriteLine(">>> Before Lock in Created Handler");

            lock (Task.ActiveTaskRegistry)
            {
                if (hWnd == 0)
                {
                    var _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID);
                    if (_activeTask != null)
                    {
                        _activeTask.WindowTitle = ParseMtdForTitle(xmlTypeDescriptor);
                        var respMtd = new Sage.Messaging.SuccessResponse(TASK_CREATE_TARGET_ID);
                        retVal = respMtd.Xml;
                    }
                }
                else
                {
                    // For example, handle 6699 from process 500 with no entry yet holding 6699
                    // falls through to the entry for process 500 whose handle is still zero, which
                    // then takes 6699.
                    var _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID, new IntPtr(hWnd));
                    if (_activeTask == null)
                    {
                        _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID, IntPtr.Zero);

                        if ( _activeTask == null )
                        {
                            _activeTask = Task.ActiveTaskRegistry.FindModal(Task.ID, processID);
                        }

                        if ( _activeTask != null )
                        {
                            _activeTask.WindowHandle = new IntPtr(hWnd);
                        }
                    }
                    
                    if (_activeTask != null)
                    {
                        _activeTask.WindowTitle = ParseMtdForTitle(xmlTypeDescriptor);
                        var respMtd = new Sage.Messaging.SuccessResponse(TASK_CREATE_TARGET_ID);
                        retVal = respMtd.Xml;
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine(">>> After Lock in Created Handler");
            return retVal;
        }

        /// <summary>
        /// The argument is the main window handle and the descriptor carries ProcessId and possibly
        /// HWND. The HWND value only chooses the search path, while the handle bound is always the
        /// argument. A descriptor without ProcessId skips the registry update but still counts as a
        /// started task.
        /// </summary>
        protected virtual string TaskMainWindowMessageHandler(string xmlTypeDescriptor, object argument)
        {
            var success = false;
            string retVal = string.Empty;
            try
            {
                var mtdReader = new Sage.Messaging.MessageTypeDescriptorReader(xmlTypeDescriptor);
                var hWnd = new IntPtr((int)argument);

                var wnd = new Win32Window(hWnd);

                if ( !wnd.IsNull && wnd.IsWindow() )
                {
                    var iter = mtdReader.Select( "//ProcessId" );

                    if (iter.MoveNext())
                    {
                        int processID = Convert.ToInt32( iter.Value );
                        int _hWnd = 0;

                        System.Diagnostics.Trace.WriteLine(">>> Before Lock in Main Handler");

                        lock (Task.ActiveTaskRegistry)
                        {
                            _hWnd = ParseMtdForTaskHWND(xmlTypeDescriptor);
                            if (_hWnd != 0)
                            {
                                var _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID, hWnd);
                                if (_activeTask == null)
                                {
                                    _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID, IntPtr.Zero);

                                    if ( _activeTask == null )
                                    {
                                        _activeTask = Task.ActiveTaskRegistry.FindModal(Task.ID, processID);
                                    }

                                    if (_activeTask != null)
                                    {
                                        _activeTask.WindowHandle = hWnd;
                                    }
                                }
                            }
                            else
                            {
                                // Without an HWND in the descriptor, the entry for the process is
                                // bound to the window and takes the task's current modal flag.
                                var _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID);
                                _activeTask.WindowHandle = hWnd;
                                _activeTask.IsModal = Task.IsModal;
                            }
                        }

                        System.Diagnostics.Trace.WriteLine(">>> After Lock in Main Handler");
                    }
                    Task.MainTaskWindowSetEvent.Set();
                    var _currentTsAppShellWindow = new Win32Window(_appshell.WindowHandle);
                    // Renable AppShell - If not already enabled
                    if (!Task.IsModal && !_currentTsAppShellWindow.IsWindowEnabled())
                    {
                        _currentTsAppShellWindow.EnableWindow(true);
                    }

                    // Renable AppShell - Notify any other listeners
                    string enabledWindowXml = new Sage.Messaging.MessageTypeDescriptor(string.Format(TASK_ENABLED_APPSHELL_WIN_MSG, Task.ID)).Xml;
                    
                    _appshell.LocalMessageBoard.SendMessage( enabledWindowXml, null );

                    // Success is flagged only after OnTaskStarted returns, so an exception
                    // anywhere earlier, including the invalid-handle path below, makes the finally
                    // block call OnTaskFailedToStart.
                    Task.OnTaskStarted();

                    success = true;
                    var respMtd = new Sage.Messaging.SuccessResponse(TASK_MAIN_WIN_TARGET_ID);
                    retVal = respMtd.Xml;
                }
                else
                {
                    string msg = "Main Window passed from task to Desktop is not a valid HWND.";
                    // The event is set before throwing so it is signalled even when the window
                    // handle is rejected.
                    Task.MainTaskWindowSetEvent.Set();
                    var respMtd = new Sage.Messaging.ErrorResponse(TASK_MAIN_WIN_TARGET_ID, msg);
                    retVal = respMtd.Xml;
                    throw new ArgumentException(msg);
                }
            }
            finally
            {
                if (!success)
                {
                    this.Task.OnTaskFailedToStart();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Binds the argument window to the process's registry entry and, unless
        /// PreventModelessDisablingDesktop is set, disables the shell window. Unlike the
        /// main-window handler, it signals neither start nor failure on the task, and a descriptor
        /// without ProcessId still gets a success reply.
        /// </summary>
        protected virtual string TaskModelessWindowMessageHandler(string xmlTypeDescriptor, object argument)
        {
            string retVal = string.Empty;
            var mtdReader = new Sage.Messaging.MessageTypeDescriptorReader(xmlTypeDescriptor);
            var hWnd = new IntPtr((int)argument);

            var wnd = new Win32Window(hWnd);
            if ( !wnd.IsNull && wnd.IsWindow() )
            {
                var iter = mtdReader.Select( "//ProcessId" );

                if (iter.MoveNext())
                {
                    int processID = Convert.ToInt32( iter.Value );
                    
                    System.Diagnostics.Trace.WriteLine(">>> Before Lock in Modeless");

                    lock( Task.ActiveTaskRegistry )
                    {
                        var _activeTask = Task.ActiveTaskRegistry.Find(Task.ID, processID);
                        _activeTask.WindowHandle = hWnd;
                        // Unless PreventModelessDisablingDesktop is set, a modeless task is registered as modal
                        // so the shell stays disabled until this window closes. The close handlers check the modal count.
                        if (!PreventModelessDisablingDesktop)
                            _activeTask.IsModal = true;
                    }

                    System.Diagnostics.Trace.WriteLine(">>> After Lock in Modeless");

                    Task.MainTaskWindowSetEvent.Set();
                    var _currentTsAppShellWindow = new Win32Window(_appshell.WindowHandle);
                    if (!PreventModelessDisablingDesktop)
                        _currentTsAppShellWindow.EnableWindow(false);
                }
                var respMtd = new Sage.Messaging.SuccessResponse(TASK_MODELESS_WIN_TARGET_ID);
                retVal = respMtd.Xml;
            }
            else
            {
                string msg = "Main Window passed from task to Desktop is not a valid HWND.";
                Task.MainTaskWindowSetEvent.Set();
                var respMtd = new Sage.Messaging.ErrorResponse(TASK_MODELESS_WIN_TARGET_ID, msg);
                retVal = respMtd.Xml;
                throw new ArgumentException(msg);
            }

            return retVal;
        }

        /// <summary>
        /// Shared by the per-task FreeTaskProcess message and the shell-closing message; the reply
        /// carries no target id.
        /// </summary>
        protected virtual string ReleaseCachedProcessMessageHandler(string xmlTypeDescriptor, object argument)
        {
            ReleaseCachedProcess();
            return new Sage.Messaging.SuccessResponse().Xml;
        }

        /// <summary>
        /// The argument is the modal dialog's handle. It is brought to the foreground and stored on
        /// the task until the matching end message clears it.
        /// </summary>
        protected virtual string TaskModalDialogIntroMessageBeginHandler(string xmlTypeDescriptor, object argument)
        {
            var mtdReader = new Sage.Messaging.MessageTypeDescriptorReader(xmlTypeDescriptor);
            var modalWindow = new Win32Window(new IntPtr((int)argument));
            modalWindow.SetForegroundWindow();
            Task.ModalWindowHwnd = (int?)argument;
            var respMtd = new Sage.Messaging.SuccessResponse(TASK_MODAL_DIALOG_INTRO_BEGIN_TARGET_ID);
            return respMtd.Xml;
        }

        /// <summary>
        /// Clears the stored modal dialog handle regardless of which dialog the end message names.
        /// </summary>
        protected virtual string TaskModalDialogIntroMessageEndHandler(string xmlTypeDescriptor, object argument)
        {
            var mtdReader = new Sage.Messaging.MessageTypeDescriptorReader(xmlTypeDescriptor);
            Task.ModalWindowHwnd = null;
            var respMtd = new Sage.Messaging.SuccessResponse(TASK_MODAL_DIALOG_INTRO_END_TARGET_ID);
            return respMtd.Xml;
        }
        #endregion
        #endregion
    }
}
