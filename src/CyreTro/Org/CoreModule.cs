/*
 * Defines the core module, which serves its own web files and builds the basic controls for a tab.
 * The constructor maps file extensions to content types and points a resource folder at a
 * subfolder of the app root named after the module id, and GetResource hands requests to it.
 * Initialise adds the stylesheets and script to the page. Each Create method takes a fresh module
 * control from the Module base for the given tab and wraps it in the matching control class.
 * SetRoot changes which control sits at the start of the page body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CyreTro.Os.App;

namespace CyreTro.Org
{
    public class CoreModule
        : Module
    {
        /// <summary>
        /// Used both as the id passed to the Module base and as the name of the resource subfolder.
        /// </summary>
        private const string kModuleId = "cyretro.org.core";

        private readonly ResourceFolder iResourceFolder;

        public CoreModule(string aAppRoot)
            : base(kModuleId)
        {
            // Maps the three served extensions to their content types for the resource folder.
            var types = new Dictionary<string, string>();
            types.Add(".html", "text/html");
            types.Add(".css", "text/css");
            types.Add(".js", "text/javascript");

            // For an app root of "app" the folder is "app/cyretro.org.core".
            string folder = Path.Combine(aAppRoot, kModuleId);
            iResourceFolder = new ResourceFolder("http", types, folder);
        }

        public override IXappResource GetResource(IEnumerable<string> aPath, string aQuery)
        {
            // Lookups go straight to the folder, with the path and query passed on unchanged.
            return iResourceFolder.GetResource(aPath, aQuery);
        }

        protected override void Initialise(IXappFormsHtmlHandler aHandler)
        {
            aHandler.AddStyleSheet("normalize.css");
            aHandler.AddStyleSheet("core.css");
            aHandler.AddBodyScript("core.js");
        }

        public void SetRoot(IXappFormsTabHandler aTabHandler, IBasicControl aOld, IBasicControl aNew)
        {
            // With no previous root, only the new control is moved.
            if (aOld != null)
            {
                aTabHandler.Eval(String.Format("$('#0').append($('#{0}'))", aOld.Id));
            }

            // prepend moves the existing element with that id to the start of body, so the new
            // root appears before anything already there.
            aTabHandler.Eval(String.Format("$('body').prepend($('#{0}'))", aNew.Id));
        }

        public CoreContainer CreateContainer(IXappFormsTabHandler aTabHandler)
        {
            // CreateControl, from the Module base, supplies the module control whose Id the new
            // control's element takes.
            return new CoreContainer(CreateControl(aTabHandler));
        }

        public CoreList CreateList(IXappFormsTabHandler aTabHandler)
        {
            return new CoreList(CreateControl(aTabHandler));
        }

        public CoreListItem CreateListItem(IXappFormsTabHandler aTabHandler)
        {
            return new CoreListItem(CreateControl(aTabHandler));
        }

        public CoreLabel CreateLabel(IXappFormsTabHandler aTabHandler, string aText)
        {
            return new CoreLabel(CreateControl(aTabHandler), aText);
        }

        public CoreButton CreateButton(IXappFormsTabHandler aTabHandler, string aText)
        {
            return new CoreButton(CreateControl(aTabHandler), aText);
        }

        public CoreSwitch CreateSwitch(IXappFormsTabHandler aTabHandler, string aOn, string aOff, bool aValue)
        {
            return new CoreSwitch(CreateControl(aTabHandler), aOn, aOff, aValue);
        }

        public CoreLink CreateLink(IXappFormsTabHandler aTabHandler, string aUri)
        {
            return new CoreLink(CreateControl(aTabHandler), aUri);
        }

        public CoreImage CreateImage(IXappFormsTabHandler aTabHandler, string aUri)
        {
            return new CoreImage(CreateControl(aTabHandler), aUri);
        }

        public CoreBackgroundImage CreateBackgroundImage(IXappFormsTabHandler aTabHandler, string aUri)
        {
            return new CoreBackgroundImage(CreateControl(aTabHandler), aUri);
        }

        public CoreTextbox CreateTextbox(IXappFormsTabHandler aTabHandler)
        {
            return new CoreTextbox(CreateControl(aTabHandler));
        }

        /// <summary>
        /// Overload with a placeholder; the other one leaves the placeholder empty.
        /// </summary>
        public CoreTextbox CreateTextbox(IXappFormsTabHandler aTabHandler, string aPlaceholder)
        {
            return new CoreTextbox(CreateControl(aTabHandler), aPlaceholder);
        }

        public CoreDropdown CreateDropdown(IXappFormsTabHandler aTabHandler, IDictionary<string, string> aValues)
        {
            return new CoreDropdown(CreateControl(aTabHandler), aValues);
        }

    }
}
