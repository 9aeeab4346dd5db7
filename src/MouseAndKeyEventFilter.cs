using System.Windows.Forms;

namespace Sage.ApplicationServices.UI.Desktop
{
	/// <summary>
	/// This is the mouse event filter.
	/// </summary>
	public class MouseAndKeyEventFilter : IMessageFilter
	{
        /// <summary>
        /// Set to true to disable the filter.
        /// </summary>
        private bool _disableFilter;

        /// <summary>
        /// Lookup the state of the filter. When this is set to true, the normal filtering
        /// mechanism will not take place.
        /// </summary>
        public bool DisableFilter
        {
            get { return _disableFilter; }
            set { _disableFilter = value; }
        }

        #region IMessageFilter Members

        /// <summary>
        /// filters messages.
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public bool PreFilterMessage(ref Message m)
        {
            //Return if the filter is disabled.
            if (_disableFilter)
            {
                // False lets every message through unchanged.
                return false;
            }	
	        // Returning true drops the message before it reaches any control; ids in these two
	        // inclusive ranges are dropped, all others pass.
	        if ((m.Msg >= 0x200 && m.Msg <= 0x20A) || (m.Msg >= 0x100 && m.Msg <= 0x109))
            {
                //We dont want the desktop to process these messages - Stop them from being sent forward by returning true
                return true;
            }

            return false;
        }
        #endregion
    }
}
