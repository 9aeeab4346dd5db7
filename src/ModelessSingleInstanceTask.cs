using System.Runtime.InteropServices;

namespace Sage.ApplicationServices.UI.Desktop
{
	#region ModelessSingleInstanceTask Task

	/// <summary>
	/// Modeless version of standard single-instance task (see SingleInstanceTask).
	/// </summary>
	[ComVisible(false)]
	public class ModelessSingleInstanceTask : SingleInstanceTask
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public ModelessSingleInstanceTask()
		{
			// Sets the flag so this task, while open, does not disable the desktop window like a
			// modal task would.
			_target.PreventModelessDisablingDesktop = true;
		}
	}
	#endregion
}
