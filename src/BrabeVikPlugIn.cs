/*
 * Loads the plug-in at Rhino startup, subscribes the section, section-cut, hub and dialog handlers
 * to document and command events, and creates the Shadow display mode. Showing the toolbars is put
 * off until Rhino first goes idle after load, and a session setting limits it to a single time.
 * The constructor sets the static Instance so other code can reach the loaded plug-in.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.PlugIns;

namespace BrabeVik
{
    /// <summary>
    /// Rhino PlugIn entry point. Wires the document and command hooks, prepares the
    /// Shadow display mode and shows the toolbars once.
    /// </summary>
    public class BrabeVikPlugIn : PlugIn
    {
        /// <summary>
        /// Set by the constructor and stays null until Rhino constructs the plug-in.
        /// </summary>
        public static BrabeVikPlugIn Instance { get; private set; }

        public BrabeVikPlugIn()
        {
            Instance = this;
        }

        /// <summary>
        /// Loading at startup means the event hooks below are live before any document is opened.
        /// </summary>
        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // OnRhinoIdle removes itself the first time it runs, so the toolbar check happens once
            // per load, when the application first goes idle.
            RhinoApp.Idle += OnRhinoIdle;

            // Section manager: document and command hooks.
            RhinoDoc.EndOpenDocument += ZSectionManager.OnEndOpenDocument;
            RhinoDoc.AddRhinoObject += ZSectionManager.OnAddRhinoObject;
            RhinoDoc.ReplaceRhinoObject += ZSectionManager.OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject += ZSectionManager.OnDeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject += ZSectionManager.OnUndeleteRhinoObject;
            Command.EndCommand += ZSectionManager.OnCommandEnd;

            // zSectionCut manager: document, command and save hooks.
            RhinoDoc.EndOpenDocument += ZSectionCutManager.OnEndOpenDocument;
            RhinoDoc.AddRhinoObject += ZSectionCutManager.OnAddRhinoObject;
            RhinoDoc.ReplaceRhinoObject += ZSectionCutManager.OnObjectReplaced;
            RhinoDoc.DeleteRhinoObject += ZSectionCutManager.OnDeleteRhinoObject;
            RhinoDoc.UndeleteRhinoObject += ZSectionCutManager.OnUndeleteRhinoObject;
            Command.EndCommand += ZSectionCutManager.OnCommandEnd;
            RhinoDoc.BeginSaveDocument += ZSectionCutManager.OnBeginSave;
            RhinoDoc.EndSaveDocument += ZSectionCutManager.OnEndSave;

            // Section hub: transform hook and double-click opening.
            RhinoDoc.BeforeTransformObjects += ZSectionHub.OnBeforeTransform;
            ZSectionHub.EnableDoubleClickOpen();




            // Lifecycle: close all tool dialogs when a document closes.
            RhinoDoc.CloseDocument += ZDialog.CloseAllOnDocumentClose;

            // Initialization: create the Shadow display mode up front.
            try
            {
                // A failure here is written to the command line and swallowed, so the plug-in
                // still reports Success.
                ShadowStudyDialog.EnsureShadowDisplayMode();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("BrabeVik: failed to initialize the Shadow display mode: " + ex.Message);
            }

            return LoadReturnCode.Success;
        }

        private void OnRhinoIdle(object sender, EventArgs e)
        {
            // Unsubscribing first means this runs only on the first idle tick, even when the
            // setting check below returns early.
            RhinoApp.Idle -= OnRhinoIdle;
            if (ZSessionSettings.Instance.GetBool("HasShownInitialToolbars", false))
                return;
            // The flag is set before the toolbars are shown, so an exception while showing them
            // does not cause another attempt.
            ZSessionSettings.Instance.SetBool("HasShownInitialToolbars", true);
            ShowToolbarInternal();
        }

        public static void ShowToolbarInternal()
        {
            // The leading ! cancels any running command, and the false argument keeps each
            // scripted ShowToolbar call out of the command history.
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik All\"", false);
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik Architecture\"", false);
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik Geometry\"", false);
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik Dim\"", false);
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik Analyze\"", false);
            RhinoApp.RunScript("! _-ShowToolbar \"BrabeVik Utility\"", false);
        }

    }

}
