/*
 * Hides the browser's context menu: the model is emptied before display, and the other handlers
 * return false so CefSharp handles an empty menu itself.
 */
using CefSharp;

namespace IXRIVIA.CEF
{
	public class CustomMenuHandler : IContextMenuHandler
	{
		#region IContextMenuHandler Members

		public void OnBeforeContextMenu( IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model )
		{
			// With no items left, no menu is shown on right-click.
			model.Clear();
		}

		public bool OnContextMenuCommand( IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags )
		{
			return false;
		}

		public void OnContextMenuDismissed( IWebBrowser browserControl, IBrowser browser, IFrame frame )
		{
		}

		public bool RunContextMenu( IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback )
		{
			return false;
		}

		#endregion IContextMenuHandler Members
	}
}
