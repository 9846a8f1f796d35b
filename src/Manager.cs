/*
 * Connects Excel to the add-in as a COM-visible object. The constructor sets up globals, logging
 * and error hooks, opens the VBA add-in workbook, creates the history and nag helpers, checks the
 * licence, hands itself to the VBA init macro and binds shortcut keys. Ribbon callbacks and the
 * VBA macro callbacks all end in ExecuteCommand, which turns a Command into a form, a toggle or a
 * dialog. The shortcut fields remember the keys last bound, so SetupExcelShortcuts can unbind
 * stale keys and refresh ribbon labels that show them. The first explore or map command starts one
 * round of background licence and update checks, guarded by a static flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using System.Threading;
using System.Threading.Tasks;
using MiteFen.Update;
using MiteFen.Licensing;
using MiteFen.Explorer;
using MiteFen.Dependents;
using MiteFen.Maps;

namespace MiteFen
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public partial class Manager
    {
        /// <summary>
        /// The workbook name and macro names are joined as "workbook!macro" for Application.Run and
        /// OnKey, for example "MiteFen.xlam!MiteFenGoBack", so the workbook must be open under
        /// exactly this name.
        /// </summary>
        private const string AddinName = "MiteFen.xlam";
        private const string VBAInit = "MiteFenInit";
        private const string VBAGoBack = "MiteFenGoBack";
        private const string VBAPrecedents = "MiteFenPrecedents";
        private const string VBADependents = "MiteFenDependents";
        private const string VBAMap = "MiteFenFormulaMap";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Ribbon control ids
        private struct RibbonId
        {
            /// <summary>
            /// CommandFromRibbonId matches these ids by prefix, and RibbonInvalidate appends "1",
            /// "2" or "3" to them, so several ribbon buttons can share one id base and one command.
            /// </summary>
            public const string ExploreFormula = "aex4ExplorerFormula";
            public const string Settings = "aex4Options";
            public const string Activate = "aex4Activate";
            public const string Help = "aex4Help";
            public const string About = "aex4About";
            public const string Precedents = "aex4Precedents";
            public const string Dependents = "aex4Dependents";
            public const string GoBack = "aex4GoBack";
            public const string FormulaMap = "aex4FormulaMap";
            public const string ApplyShortcuts = "aex4ApplyShortcuts";
            public const string MapColours = "aex4MapColours";
        }

        /// <summary>
        /// Set in the constructor after the add-in workbook is opened; if an earlier step throws,
        /// it stays null.
        /// </summary>
        internal History History
        {
            get
            {
                return _history;
            }
        }

        // Data Members
        private Office.IRibbonUI _ribbon;
        /// <summary>
        /// The fields from here on are assigned only in the constructor, so a constructor that
        /// fails partway leaves the later ones null.
        /// </summary>
        private History _history;
        private Nag _nag;
        /// <summary>
        /// Each holds the key string this instance last bound with OnKey; empty means nothing bound
        /// yet. SetupExcelShortcuts compares them with the current Settings to find changed keys.
        /// </summary>
        private string _shortcutExplore = string.Empty;
        private string _shortcutGoBack = string.Empty;
        private string _shortcutPrecedents = string.Empty;
        private string _shortcutDependents = string.Empty;
        private string _shortcutMap = string.Empty;
        /// <summary>
        /// Static, so it is shared by every Manager instance and the background checks start at
        /// most once while this class is loaded.
        /// </summary>
        private static bool _backgroundChecked = false;

        // Just so don't create multiple map of colors
        private MapColours _mapColors;

        // Use this for applications supporting VSTO
        internal Manager(Microsoft.Office.Interop.Excel.Application app)
        {
            // The order matters: GL must hold the Excel application before InitLogger reads its
            // version and path, and logging must be configured before the classes that use log4net
            // are created.
            try
            {
                string installationPath = GetInstallationPath();
                GL.InitGlobals(installationPath, app, this);
                InitLogger(installationPath);
                ErrorHandler.RegisterToExceptionEvents();

                // The classes depends on log4net being installed so they cannot be created by default at the begining of the class
                // as they get instantiated before the constructor body is executed.
                OpenAddin();
                // Created only after OpenAddin, so History and Nag exist only if the add-in
                // workbook opened without throwing.
                this._history = new History(this);
                this._nag = new Nag(this);

                // Check activation licence on startup
                Licence.CheckActivation();

                // Callback to VBA add-in to load the worksheet event so the manager fires OnSelectionChanged()
                GL.ExcelApp.Run(AddinName + "!" + VBAInit, this);

                // Setup hotkey bindins
                SetupExcelShortcuts(false);
            }
            catch (Exception e)
            {
                // Any failure stops the remaining steps, so a later step such as the shortcut
                // binding may not have run; the error goes to ErrorHandler instead of Excel.
                ErrorHandler.Handle(e);
            }
        }

        internal void Shutdown()
        {
        }

        // Initialise logger to file in installation path
        private void InitLogger(string installationPath)
        {
            // Get the name of the configuration file
            // System.Reflection
            string logConfigFile = Assembly.GetExecutingAssembly().GetName().Name + ".log4net";

            // System.IO
            FileInfo info = new FileInfo(Path.Combine(installationPath, logConfigFile));
            // The config file name is the assembly name plus ".log4net" in the installation
            // folder; if the file is absent, log4net gets no configuration from here.
            if (info.Exists)
            {
                log4net.Config.XmlConfigurator.Configure(info);
            }

            try
            {
                // Environment details are logged for support; a failure in any probe is logged as
                // an error and not rethrown, so the constructor carries on.
                log.Info("\n\n\n Logging initialised");
                log.InfoFormat("Program: {0} {1} ({2})", "Lormevia Explorer", GL.ApplicationVersion.ToString(3), "user build");
                log.Info(string.Format("OS version: {0}", System.Environment.OSVersion));
                log.Info(Utils.GetDotNet45VersionDescription());
                log.Info(string.Format(".NET Runtime: {0}", System.Environment.Version));
                log.Info(string.Format("VSTO: {0}", Utils.GetInstalledVSTOVersionDescription()));
                log.InfoFormat("Excel version: {0}.{1}", GL.ExcelApp.Version, GL.ExcelApp.Build);
                WinAPI.BinaryType binaryType;
                // GetBinaryType reads the executable header of EXCEL.EXE in Excel's own folder,
                // which tells a 32-bit from a 64-bit Excel.
                WinAPI.GetBinaryType(Path.Combine(GL.ExcelApp.Path, "EXCEL.EXE"), out binaryType);
                log.InfoFormat("Excel binary type: {0}", binaryType);
                log.InfoFormat("Machine Id: {0}", Licence.GetMachineId());
            }
            catch (Exception e)
            {
                log.Error("Failed to log versions: ", e);
            }
        }

        /// Returns the folder where the addin is stored.
        private string GetInstallationPath()
        {
            // CodeBase is a file URI with escaped characters such as %20; UnescapeDataString
            // restores them and GetDirectoryName drops the DLL file name, leaving its folder.
            UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
            return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
        }

        // Setup global hot keys for Lormevia navigation
        internal bool SetupExcelShortcuts(bool reapply)
        {
            // The four blocks follow the same pattern: bind the new key to its macro, clear the
            // old key if one was bound and it differs, refresh the ribbon controls whose labels
            // show the key, then remember the new key. With reapply false, only changed keys are
            // bound. On the first call every stored key is empty, so each non-empty setting is
            // bound and no old key is cleared.
            try
            {
                if (reapply || _shortcutGoBack != Settings.ShortcutGoBack)
                {
                    log.InfoFormat("Setting up shortcut key to Go Back: key: {0} macro: {1}",
                        Settings.ShortcutGoBack, AddinName + "!" + VBAGoBack);
                    GL.ExcelApp.OnKey(Settings.ShortcutGoBack, AddinName + "!" + VBAGoBack);
                    // Example: the stored key differs from the new setting. The new key is bound
                    // first, then OnKey with an empty macro name makes the old key do nothing in
                    // Excel.
                    if (_shortcutGoBack != string.Empty && _shortcutGoBack != Settings.ShortcutGoBack)
                    {
                        // A failure to clear the old key is ignored, so the new binding is still
                        // recorded and the ribbon still refreshed.
                        try
                        {
                            GL.ExcelApp.OnKey(_shortcutGoBack, string.Empty);
                        }
                        catch
                        {
                        }

                        // Invalidation happens only when an earlier key was replaced; on a first
                        // bind the labels are read fresh anyway.
                        RibbonInvalidate(Command.GoBack);
                    }

                    _shortcutGoBack = Settings.ShortcutGoBack;
                }

                // Same pattern for the precedents key; its ribbon refresh also covers the formula
                // explorer button.
                if (reapply || _shortcutPrecedents != Settings.ShortcutPrecedents)
                {
                    log.InfoFormat("Setting up shortcut key to Explore Precedents: key: {0} macro: {1}",
                        Settings.ShortcutPrecedents, AddinName + "!" + VBAPrecedents);
                    GL.ExcelApp.OnKey(Settings.ShortcutPrecedents, AddinName + "!" + VBAPrecedents);
                    if (_shortcutPrecedents != string.Empty && _shortcutPrecedents != Settings.ShortcutPrecedents)
                    {
                        try
                        {
                            GL.ExcelApp.OnKey(_shortcutPrecedents, string.Empty);
                        }
                        catch
                        {
                        }
                        RibbonInvalidate(Command.ExplorePrecedents);
                    }

                    _shortcutPrecedents = Settings.ShortcutPrecedents;
                }

                // Same pattern for the dependents key.
                if (reapply || _shortcutDependents != Settings.ShortcutDependents)
                {
                    log.InfoFormat("Setting up shortcut key to Explore Dependents: key: {0} macro: {1}",
                        Settings.ShortcutDependents, AddinName + "!" + VBADependents);
                    GL.ExcelApp.OnKey(Settings.ShortcutDependents, AddinName + "!" + VBADependents);
                    if (_shortcutDependents != string.Empty && _shortcutDependents != Settings.ShortcutDependents)
                    {
                        try
                        {
                            GL.ExcelApp.OnKey(_shortcutDependents, string.Empty);
                        }
                        catch
                        {
                        }
                        RibbonInvalidate(Command.ExploreDependents);
                    }
                    _shortcutDependents = Settings.ShortcutDependents;
                }

                // Same pattern for the formula map key.
                if (reapply || _shortcutMap != Settings.ShortcutMap)
                {
                    log.InfoFormat("Setting up shortcut key to Formula Map: key: {0} macro: {1}",
                        Settings.ShortcutMap, AddinName + "!" + VBAMap);
                    GL.ExcelApp.OnKey(Settings.ShortcutMap, AddinName + "!" + VBAMap);
                    if (_shortcutMap != string.Empty && _shortcutMap != Settings.ShortcutMap)
                    {
                        try
                        {
                            GL.ExcelApp.OnKey(_shortcutMap, string.Empty);
                        }
                        catch
                        {
                        }
                        RibbonInvalidate(Command.FormulaMap);
                    }
                    _shortcutMap = Settings.ShortcutMap;
                }

                // Reached only if every OnKey for a new key succeeded. If one throws, the
                // shortcuts before it stay bound, the later ones are skipped, and the stored value
                // for the failed one is not updated.
                return true;
            }
            catch (Exception e)
            {
                // The failure is logged with the exception and shown in a message box; the false
                // result lets ApplyShortcuts skip its success message.
                string m = "Unable to set up shortcut keys for Lormevia Explorer";
                log.Error(m, e);
                MessageBox.Show(GL.ExcelWindow, m, "Lormevia Explorer", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// Gets the corresponding command enum from the ribbon control id
        private Command CommandFromRibbonId(string id)
        {
            // Prefix matching lets suffixed ids such as "aex4Precedents2" map to one command. None
            // of these prefixes starts another, so the order of tests does not change the result
            // now; a new id that extends an existing one must be tested before it.
            if (id.StartsWith(RibbonId.Settings))
            {
                return Command.Settings;
            }
            if (id.StartsWith(RibbonId.Activate))
            {
                return Command.Activate;
            }
            if (id.StartsWith(RibbonId.Help))
            {
                return Command.Help;
            }
            if (id.StartsWith(RibbonId.About))
            {
                return Command.About;
            }
            if (id.StartsWith(RibbonId.ApplyShortcuts))
            {
                return Command.ApplyShortcuts;
            }
            if (id.StartsWith(RibbonId.Precedents))
            {
                return Command.ExplorePrecedents;
            }
            if (id.StartsWith(RibbonId.Dependents))
            {
                return Command.ExploreDependents;
            }
            if (id.StartsWith(RibbonId.GoBack))
            {
                return Command.GoBack;
            }
            if (id.StartsWith(RibbonId.FormulaMap))
            {
                return Command.FormulaMap;
            }
            if (id.StartsWith(RibbonId.MapColours))
            {
                return Command.MapColors;
            }
            // Unknown has no case in ExecuteCommand, so it ends in the default branch and is
            // reported as an unsupported command.
            return Command.Unknown;
        }

        // VBA callback
        public void ExploreDependents()
        {
            // These four entry points pass no parent window or parameter, so explore commands
            // start from the current Excel selection and count as top-level launches.
            ExecuteCommand(Command.ExploreDependents);
        }

        // VBA callback
        public void ExplorePrecedents()
        {
            ExecuteCommand(Command.ExplorePrecedents);
        }

        // VBA callback
        public void FormulaMap()
        {
            ExecuteCommand(Command.FormulaMap);
        }

        // VBA callback
        public void GoBack()
        {
            ExecuteCommand(Command.GoBack);
        }

        // Ribbon callbacks

        /// Called when the ribbon is loaded
        public void RibbonOnLoad(Microsoft.Office.Core.IRibbonUI ribbon)
        {
            // Save a copy of the ribbon interface
            _ribbon = ribbon;
        }

        /// <summary>
        /// Every ribbon button using this callback goes through CommandFromRibbonId, so its id must
        /// carry one of the known prefixes.
        /// </summary>
        public void RibbonCommand(Office.IRibbonControl control)
        {
            ExecuteCommand(CommandFromRibbonId(control.Id));
        }

        /// <summary>
        /// Exact id match, unlike the prefix matching elsewhere. Any other id that asks this
        /// callback is hidden.
        /// </summary>
        public bool RibbonGetButtonVisible(Office.IRibbonControl control)
        {
            switch (control.Id)
            {
                case RibbonId.Activate:
                    // Office caches visibility, so after activation
                    // RibbonInvalidate(Command.Activate) must run for the button to disappear.
                    return Licence.Status != ELicenceStatus.Activated; // Hide button if already activated
                case RibbonId.ExploreFormula:
                    return Settings.IconInRibbonGroup;
                default:
                    return false;
            }
        }

        // Invalidate ribbon buttons after a settings change
        internal void RibbonInvalidate(Command command)
        {
            // _ribbon stays null until RibbonOnLoad runs, so calls made before then, such as
            // during constructor shortcut setup, do nothing.
            if (_ribbon == null)
            {
                return;
            }

            // Invalidating a control makes Office call the label, screentip and visibility
            // callbacks again. The suffixed ids here must match the ids in the ribbon definition.
            switch (command)
            {
                case Command.Activate:
                    _ribbon.InvalidateControl(RibbonId.Activate);
                    break;
                case Command.ExploreDependents:
                    _ribbon.InvalidateControl(RibbonId.Dependents+"1");
                    _ribbon.InvalidateControl(RibbonId.Dependents+"2");
                    break;
                case Command.ExplorePrecedents:
                    // The formula explorer button's visibility depends on a setting, so it is
                    // refreshed together with the precedents buttons.
                    _ribbon.InvalidateControl(RibbonId.ExploreFormula);
                    _ribbon.InvalidateControl(RibbonId.Precedents+"1");
                    _ribbon.InvalidateControl(RibbonId.Precedents + "2");
                    _ribbon.InvalidateControl(RibbonId.Precedents + "3");
                    break;
                case Command.GoBack:
                    _ribbon.InvalidateControl(RibbonId.GoBack + "1");
                    _ribbon.InvalidateControl(RibbonId.GoBack + "2");
                    break;
                case Command.FormulaMap:
                    _ribbon.InvalidateControl(RibbonId.FormulaMap + "1");
                    _ribbon.InvalidateControl(RibbonId.FormulaMap + "2");
                    break;
            }
        }

        /// <summary>
        /// Labels include the current shortcut text, which is why a shortcut change must invalidate
        /// the matching controls; "&amp;" marks the access-key letter. Commands without a case get
        /// an empty label.
        /// </summary>
        public string RibbonLabel(Office.IRibbonControl control)
        {
            switch (CommandFromRibbonId(control.Id))
            {
                case Command.ExplorePrecedents:
                    return "Explore &Precedents: " + Settings.ShortcutText(Settings.ShortcutPrecedents);
                case Command.ExploreDependents:
                    return "Explore &Dependents: " + Settings.ShortcutText(Settings.ShortcutDependents);
                case Command.GoBack:
                    return "Go &Back: " + Settings.ShortcutText(Settings.ShortcutGoBack);
                case Command.FormulaMap:
                    return "Formula &Map: " + Settings.ShortcutText(Settings.ShortcutMap);
                default:
                    return "";
            }
        }

        /// <summary>
        /// The screentip repeats the label, so it also shows the current shortcut.
        /// </summary>
        public string RibbonScreentip(Office.IRibbonControl control)
        {
            return RibbonLabel(control);
        }

        // Creates a new task to schedule checking for updates and licensing
        private static void BackgroundChecks()
        {
            // Runs on a thread-pool thread, not Excel's UI thread. The server licence check comes
            // first, so an expiry message can appear even when update checks are turned off.
            Task.Run(async () =>
            {
                // Check activation licence on server
                await Licence.CheckActivationOnServer();
                if (Licence.Status == ELicenceStatus.Expired || Licence.ExpiresSoon)
                {
                    ExpiryMessage.Show(Licence.Details);
                }

                // A NoUpdateChecks registry value that is a nonzero int skips the update check. A
                // value of 0, an absent value or a value that is not an int leaves the check on.
                int? noCheck = GL.GetApplicationRegistryValueLMCU("NoUpdateChecks") as int?;
                if (noCheck.HasValue && noCheck.Value != 0)
                {
                    return;
                }

                await UpdateChecker.BackgroundCheck();
                    
            });
        }

        // Returns true if we are activated or we can use the nag mechanism
        internal bool LicenceOrNag()
        {
            // Short-circuit: when the licence is activated, the nag check is never called.
            return Licence.Status == ELicenceStatus.Activated || _nag.Check();
        }

        /// <summary>
        /// Central dispatcher for ribbon, VBA and in-add-in requests. parentWindow is set when a
        /// launch comes from another form. parameter carries a MultiLaunch for explore commands;
        /// for Activate, any non-null value skips the server check. Every exception, including user
        /// messages, ends in ErrorHandler.
        /// </summary>
        internal void ExecuteCommand(Command command, SelectorForm parentWindow = null, object parameter = null)
        {
            try
            {
                // The background checks start on the first explore or map command, not at startup.
                // The flag is set before they start, so repeated commands never start a second
                // round.
                if (!_backgroundChecked)
                {
                    if (command == Command.ExploreDependents || command == Command.ExplorePrecedents 
                        || command == Command.FormulaMap)
                    {
                        _backgroundChecked = true;
                        BackgroundChecks();
                    }
                }

                switch (command)
                {
                    case Command.ExploreDependents:
                    case Command.ExplorePrecedents:
                        LaunchParams launchParams;

                        // No parameter means a launch from the current selection. If a chart or
                        // shape is selected instead of cells, the user gets a message and nothing
                        // launches.
                        if (parameter == null)
                        {
                            if (!(GL.ExcelApp.Selection is Excel.Range))
                            {
                                throw new MessageException("Nothing to explore. Select some cells first.");
                            }

                            // Create explorer and/or dependent launch parameters from selection
                            LaunchType launchType = (command == Command.ExplorePrecedents) ?
                                LaunchType.Precedents : LaunchType.Dependents;
                            launchParams = new SelectionLaunch(launchType);
                        }
                        else
                        {
                            // A non-null parameter must be a MultiLaunch; any other type is
                            // rejected.
                            launchParams = parameter as MultiLaunch;
                            if (launchParams == null)
                            {
                                throw new UnexpectedException("Invalid launch parameters");
                            }
                        }

                        // If a window already exists for these launch parameters, it is brought to
                        // the front instead of creating a new one, and no licence or nag check is
                        // made.
                        SelectorForm selector = SelectorForm.GetByLaunchParams(launchParams);

                        if (selector != null)
                        {
                            selector.Activate();
                        }
                        else if (LicenceOrNag())
                        {
                            // Set precise evaluation to default for a new top-level launch from the selection
                            bool topLevelSelectionLaunch = (parentWindow == null) && (launchParams as SelectionLaunch != null);
                            // Only a launch with no parent window that starts from the selection
                            // resets precise evaluation to its default. The same flag later
                            // decides whether the selection goes into history.
                            if (topLevelSelectionLaunch)
                            {
                                Settings.PreciseEvaluation = Settings.DefaultPreciseEvaluation;
                            }

                            // A single-cell precedents launch parses the active cell's formula on
                            // a background thread and shows an ExplorerForm. Other launches go
                            // through the Finder search and a ResultsForm.
                            if (launchParams.SingleCellPrecendents)
                            {
                                LongAction<LongActionForm, ILongActionInfo> explorerAction =
                                    new LongAction<LongActionForm, ILongActionInfo>(
                                        () => new LongActionForm("Analysing formula..."), 5000);

                                Parser parser = explorerAction.Run<Parser>((CancellationToken stop, CancellationToken cancel,
                                    IProgress<ILongActionInfo> progress) =>
                                {
                                    // Main activity executed in a background thread
                                    Parser parserLocal = new Parser(GL.ExcelApp.ActiveCell, stop, cancel);
                                    parserLocal.Process();
                                    return parserLocal;
                                });

                                // A null parser leaves the switch at once, so no form is shown and
                                // no history entry is added.
                                if (parser == null)
                                {
                                    break;
                                }

                                ExplorerForm form = new ExplorerForm(this, parentWindow, launchParams, parser);
                                form.Show(GL.ExcelWindow);
                            }
                            else
                            {
                                // New dependents algorithm
                                LongAction<FinderForm, FinderProgressInfo> finderAction =
                                    new LongAction<FinderForm, FinderProgressInfo>(
                                        () => new FinderForm(launchParams), 2000);

                                // Finder.Start runs on a background thread and reports progress to
                                // the FinderForm built from the same launch parameters.
                                TreeModel model = finderAction.Run<TreeModel>((CancellationToken stop, CancellationToken cancel,
                                    IProgress<FinderProgressInfo> progress) =>
                                {
                                    // Main activity executed in a background thread
                                    return Finder.Start(launchParams, stop, cancel, progress);
                                });

                                // As with the parser, a null model leaves without a form or a
                                // history entry.
                                if (model == null)
                                {
                                    break;
                                }

                                ResultsForm form = new ResultsForm(this, parentWindow, model, launchParams);
                                form.Show(GL.ExcelWindow);
                            }

                            // Only top-level launches from the selection are recorded in history.
                            // Launches from a parent window and multi-launches are not, so Go Back
                            // returns to cells the user picked.
                            if (topLevelSelectionLaunch)
                            {
                                // Add the selection to history
                                History.AddRange((launchParams as SelectionLaunch).Selection);
                            }
                        }
                        break;

                    case Command.FormulaMap:
                        // Each call flips the formula map on or off.
                        Map.Toggle(this);
                        break;
                    case Command.MapColors:
                        // A live colours window has a handle and is not disposed. If it belongs to
                        // a different Excel window than the current one, it is moved under the
                        // current window; otherwise the same command closes it.
                        if (_mapColors != null && !_mapColors.IsDisposed && _mapColors.IsHandleCreated)
                        {
                            if (_mapColors.OwnerWindow.Handle != GL.ExcelWindow.Handle)
                            {
                                _mapColors.MoveUnderExcelWindow();
                            }
                            else
                            {
                                _mapColors.Close();
                            }
                        }
                        else
                        {
                            // A window that was closed but not disposed is disposed before a new
                            // one is created, so only one instance is kept.
                            if (_mapColors != null && !_mapColors.IsDisposed)
                            {
                                _mapColors.Dispose();
                            }
                            _mapColors = new MapColours(this);
                            _mapColors.Show(GL.ExcelWindow);
                        }
                        break;
                    case Command.Settings:
                        // Shown modally over Excel; the using block disposes the dialog after it
                        // closes.
                        using (Settings setings = new Settings(this))
                        {
                            setings.ShowDialog(GL.ExcelWindow);
                        }
                        break;
                    case Command.GoBack:
                        // Uses the history filled by top-level selection launches.
                        _history.GoBack();
                        break;
                    case Command.About:
                        using (AboutForm about = new AboutForm(this))
                        {
                            about.ShowDialog(GL.ExcelWindow);
                        }
                        break;
                    case Command.Activate:
                        // A null parameter, as from the ribbon button, runs the server check
                        // synchronously on the calling thread before the form opens.
                        if (parameter == null)
                        {
                            // This is the first ever check
                            AsyncHelper.RunSync(async () => await Licence.CheckActivationOnServer());
                        }

                        using (ActivateForm activateForm = new ActivateForm())
                        {
                            activateForm.ShowDialog(GL.ExcelWindow);
                            // The result is shown only when the dialog closed with OK and left a
                            // non-empty message.
                            if (activateForm.DialogResult == DialogResult.OK && !string.IsNullOrEmpty(activateForm.ResultMessage))
                            {
                                // Inform user the result of activation attempt
                                MessageBox.Show(
                                    GL.ExcelWindow,
                                    activateForm.ResultMessage,
                                    "Lormevia Explorer",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information);
                            }
                        }
                        break;

                    case Command.Help:
                        // The help file is opened with hh.exe from the installation folder.
                        System.Diagnostics.Process.Start("hh.exe", Path.Combine(GL.InstallationPath, "MiteFen.chm"));
                        break;

                    case Command.ApplyShortcuts:
                        // Forces every shortcut to be rebound even if unchanged; on failure
                        // SetupExcelShortcuts has already shown its own error, so no success
                        // message appears.
                        if (SetupExcelShortcuts(true))
                        {
                            MessageBox.Show(GL.ExcelWindow, "Keyboard shortcuts have been applied.",
                                    "Lormevia Explorer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        break;
                    case Command.CheckForUpdates:
                        UpdateChecker.ManualCheck();
                        break;

                    default:
                        // Unknown and any command without a case end here and are reported through
                        // ErrorHandler.
                        throw new UnexpectedException("Unsupported command: " + command.ToString());
                }
            }
            catch (Exception e)
            {
                // Errors from every command, including the user-facing "select some cells"
                // message, are handled here and not passed back to the ribbon or VBA caller.
                ErrorHandler.Handle(e);
            }
        }
    }
}
