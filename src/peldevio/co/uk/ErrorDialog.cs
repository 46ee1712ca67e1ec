/*
 * Shows an error in a new dialog on each ReportError call: a header holding the title, then the
 * message and a Close button, each tagged with a CSS class for styling. The dialog itself comes
 * from the ohJ handler, and its contents come from the plain forms handler.
 */
using System;
using CyreTro.Os.App;
using CyreTro.Org;

namespace peldevio.co.uk
{
    class ErrorDialog
    {
        private TabHandlers iHandlers;

        public ErrorDialog(TabHandlers aHandlers)
        {
            iHandlers = aHandlers;
        }

        public void ReportError(String aTitle, String aMessage)
        {
            var errorDialog = iHandlers.HandlerOhJ.CreateDialog(new JDialogOptions()).WithClass("dialog");
            var container = iHandlers.Handler.CreateContainer().WithClass("dialog-container");
            var headerContainer = iHandlers.Handler.CreateContainer().WithClass("dialog-header");
            var title = iHandlers.Handler.CreateLabel(aTitle).WithClass("dialog-title");
            var details = iHandlers.Handler.CreateLabel(aMessage).WithClass("dialog-details");
            var closeButton = iHandlers.Handler.CreateButton("Close").WithClass("dialog-closebutton");

            closeButton.Click += (s, e) =>
            {
                // Closing and then disposing releases each dialog once the user dismisses it.
                errorDialog.CloseDialog();
                errorDialog.Dispose();
            };

            headerContainer.Add(title);
            container.Add(headerContainer);
            container.Add(details);
            container.Add(closeButton);
            errorDialog.Add(container);

            errorDialog.OpenDialog();
        }
    }
}
