using Sage.Diagnostics;
using System;
using System.Windows.Forms;

namespace Sage.ApplicationServices.UI.Desktop
{
    /// <summary>
	/// Class for display and log errors
    /// </summary>

    internal class Thrower
    {
		/// <summary>
		/// Send an exception as a string to the log and throw the same exeption agin.
		/// </summary>
		/// <param name="err"></param>
		internal static void LogAndThrow(System.SystemException err)
		{
			ErrorTrace.WriteLine(null, "LogAndThrow where error = {0}", err.Message);
			// Message and StackTrace are read into the log text before the exception is thrown
			// again.
			string err2String = string.Format("{0}\nStackTrace:\n{1}", err.Message, err.StackTrace);
			LogError(err2String, "tsDesktopTasks");
			// The caller always gets the exception after it is logged.
			throw err;
		}

		/// <summary>
		/// Send a warning string to the log and send this warning string to the user with
		/// Message Box.
		/// </summary>
		/// <param name="warn"></param>
		internal static void LogAndDisplay(string warn, string caption)
		{
            WarningTrace.WriteLine(null, "LogAndDisplay where warning = {0}", warn);
            // The warning is logged before the message box, so it is recorded even if the box is
            // never closed.
            LogWarning(warn, caption);
			MessageBox.Show(warn, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
	    }

		/// <summary>
		/// Send a warning string to the log only
		/// </summary>
		/// <param name="warn"></param>
		internal static void LogWarning(string warn, string caption)
		{
            WarningTrace.WriteLine(null, "LogWarning where warning = {0}", warn);
            // The event log source here is always "tsDesktopTasks"; LogError uses the caption
            // passed in as the source.
            EventLogger.WriteMessage("tsDesktopTasks", warn, MessageType.Warning);
		}

		/// <summary>
		/// Send an error string to the log only
		/// </summary>
		/// <param name="err"></param>
		internal static void LogError(string err, string caption)
		{
            ErrorTrace.WriteLine(null, "LogError where error = {0}", err);
            EventLogger.WriteMessage(caption, err, MessageType.Error);
		}
	}
}
