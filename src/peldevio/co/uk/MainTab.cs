/*
 * Builds the tab's page: a header with title, help link, preferences button and logo, and a body
 * that shows either a scrolling list of three feature tiles or one detail panel at a time.
 * MainCollection creates the Library, iTunes and Media Apps tiles, each with its own settings
 * panel, and keeps each tile's on state in step with the matching Engine setting; MainTab binds
 * that collection into the scroller. A tile's disclose action, or the preferences button, calls
 * ShowContainer, which hides every panel, shows one and reveals the back button, while Back
 * restores the tile list and the original texts. MediaAppsSettings and MediaAppWatcherControl fill
 * the Media Apps panel with one tile per app that the engine's MediaApps list holds.
 */
using System;

using CyreTro.Os.App;
using CyreTro.MediaServer.Server;
using Peldevio.Core;
using CyreTro.Org;


namespace peldevio.co.uk
{
    /// <summary>
    /// Owns the control tree for the tab and decides which body panel is visible; Dispose releases
    /// the preferences view, the tile binding and the collection.
    /// </summary>
    class MainTab : IXappFormsTab, IDisposable
    {
        private readonly Engine iEngine;
        private TabHandlers iHandlers;
        private readonly IContainerControl iLayoutRoot;
        private readonly IContainerControl iLayoutMain;
        private readonly IContainerControl iLayoutHeader;
        private readonly IContainerControl iLayoutHeaderTitlebar;
        private readonly IContainerControl iLogo;
        private readonly IContainerControl iPreferencesButton;
        private readonly IContainerControl iHelpButton;
        private readonly IContainerControl iMainContainer;
        private readonly IContainerControl iBodyContainer;
        private readonly IContainerControl iBodyControlsContainer;
        private readonly JScroller iScrollContainer;
        private readonly ILabelControl iTitleLabel;
        private readonly ILabelControl iSubtitleLabel;
        private readonly ILabelControl iDescriptionLabel;
        private readonly IButtonControl iBackButton;
        private JScroller iPreferencesContainer;
        /// <summary>
        /// Keeps the controls in iScrollContainer in step with the tiles in iMainCollection.
        /// </summary>
        private BindingOrdered<IWatchable<TileDefault>> iMainBinding;
        private WatchablePreferences iWatchablePreferences;
        private MainCollection iMainCollection;
        private IHelper iHelper;
        private ViewPreferences iViewPreferences;
        private string iTitle;
        private string iSubtitle;
        private string iDescription;
        private string iHelpLink;
        private string iProductName;
        private Version iVersion;

        /// <summary>
        /// Stores the arguments, then builds the control tree and attaches it with SetRoot; the
        /// title, subtitle and description are kept in fields because ShowContainer overwrites the
        /// labels and Back needs the originals to restore them.
        /// </summary>
        public MainTab(TabHandlers aHandlers, Engine aEngine, WatchablePreferences aWatchablePreferences, IHelper aHelper, string aTitle, string aSubtitle, string aDescription, string aHelpLink, string aProductName, Version aVersion)
        {
            iHandlers = aHandlers;
            iEngine = aEngine;
            iWatchablePreferences = aWatchablePreferences;
            iHelper = aHelper;
            iTitle = aTitle;
            iSubtitle = aSubtitle;
            iDescription = aDescription;
            iHelpLink = aHelpLink;
            iProductName = aProductName;
            iVersion = aVersion;

            // create UI

            iLayoutRoot = iHandlers.Handler.CreateContainer().WithClass("root");
            iLayoutMain = iHandlers.Handler.CreateContainer().WithClass("main");
            iLayoutHeader = iHandlers.Handler.CreateContainer().WithClass("header");
            iLayoutHeaderTitlebar = iHandlers.Handler.CreateContainer().WithClass("header-titlebar");
            iTitleLabel = iHandlers.Handler.CreateLabel(iTitle).WithClass("header-title");
            iLayoutHeaderTitlebar.Add(iTitleLabel);

            iHelpButton = iHandlers.Handler.CreateLink(iHelpLink).WithClass("header-help");

            iPreferencesButton = iHandlers.Handler.CreateContainer().WithClass("header-preferences").WithClass("hand");
            // Opens the preferences panel; see PreferencesButton_Click.
            iPreferencesButton.Click += new EventHandler<EventArgs>(PreferencesButton_Click);
            var pBadge = iHandlers.Handler.CreateContainer().WithClass("header-updatesbadge");
            // The badge container is handed to ViewPreferences below together with the preferences
            // panel.
            var pBadgeInner = pBadge.WithClass("badge");
            iPreferencesButton.Add(pBadgeInner);

            iLogo = iHandlers.Handler.CreateLink("http://www.vendor.example").WithClass("header-logo");
            iLayoutHeaderTitlebar.Add(iHelpButton);
            iLayoutHeaderTitlebar.Add(iPreferencesButton);
            iLayoutHeaderTitlebar.Add(iLogo);
            // With no frame attribute the logo keeps its default visibility; with one, the logo is
            // hidden when it parses as true and shown when false, and text other than true or
            // false makes bool.Parse throw.
            if (iHandlers.Handler.Attributes["frame"] != null)
                iLogo.Visible = !bool.Parse(iHandlers.Handler.Attributes["frame"]);

            iLayoutHeader.Add(iLayoutHeaderTitlebar);
            iLayoutMain.Add(iLayoutHeader);

            iBodyContainer = iHandlers.Handler.CreateContainer().WithClass("body-outercontainer");


            // body top controls - back button, subtitle, and description
            iBodyControlsContainer = iHandlers.Handler.CreateContainer().WithClass("body-controlscontainer");

            iBackButton = iHandlers.Handler.CreateButton("Back").WithClass("body-backbutton").WithClass("hand");
            iBodyControlsContainer.Add(iBackButton);
            // Hidden while the tile list shows; ShowContainer reveals it and Back hides it again.
            iBackButton.Visible = false;

            iSubtitleLabel = iHandlers.Handler.CreateLabel(iSubtitle).WithClass("body-subtitle");
            iBodyControlsContainer.Add(iSubtitleLabel);

            iDescriptionLabel = iHandlers.Handler.CreateLabel(iDescription).WithClass("body-description");
            iBodyControlsContainer.Add(iDescriptionLabel);
            

            // main container
            iMainContainer = iHandlers.Handler.CreateContainer().WithClass("body-contentcontainer");

            iScrollContainer = iHandlers.HandlerOhJ.CreateScroller(new JScrollerOptions());
            iScrollContainer.FadeIn = FadeSettings.kFadeIn;
            iScrollContainer.FadeOut = FadeSettings.kFadeOut;

            // set up main tiles

            iMainCollection = new MainCollection(iHandlers, iEngine, iScrollContainer, this);

            // Each tile in iMainCollection gets a TileWatcherControl placed in iScrollContainer in
            // the collection's order; the collection also holds this tab, so its disclose actions
            // can call ShowContainer.
            iMainBinding = new BindingOrdered<IWatchable<TileDefault>>(iMainCollection, iScrollContainer, (item => {
                return new TileWatcherControl<TileDefault>(iHandlers, item);
            }));

            // add containers to main body
            iBodyContainer.Add(iBodyControlsContainer);
            // Every panel is a child of the body container at once; only visibility decides which
            // one is seen, and the three settings panels start hidden.
            iMainContainer.Add(iScrollContainer);
            iBodyContainer.Add(iMainContainer);
            iBodyContainer.Add(iMainCollection.LibraryContainer);
            iBodyContainer.Add(iMainCollection.ITunesContainer);
            iBodyContainer.Add(iMainCollection.MediaAppsContainer);


            // preferences container
            iPreferencesContainer = iHandlers.HandlerOhJ.CreateScroller(new JScrollerOptions()).WithClass("body-contentcontainer");
            // Hidden until the preferences button is clicked; HideContainers hides it again on
            // every switch.
            iPreferencesContainer.Visible = false;
            iViewPreferences = new ViewPreferences(iHandlers, iWatchablePreferences, iHelper, iPreferencesContainer, pBadgeInner, iTitle);
            iBodyContainer.Add(iPreferencesContainer);


            iLayoutMain.Add(iBodyContainer);

            iLayoutRoot.Add(iLayoutMain);

            // Called once the whole tree is assembled, so the root is attached complete.
            iHandlers.Handler.SetRoot(iLayoutRoot);

            // refresh scroller now all tiles are in place
            iScrollContainer.Refresh();

            // Back resets the page to the tile list.
            iBackButton.Click += (s, e) => Back();
        }

        /// <summary>
        /// Returns from any panel to the tile list: hides all panels, shows the main container,
        /// puts back the stored title, subtitle and description, hides the back button and
        /// refreshes the scroller so the tiles lay out again.
        /// </summary>
        private void Back()
        {
            HideContainers();
            iMainContainer.Visible = true;
            iTitleLabel.Text = iTitle;
            iSubtitleLabel.Text = iSubtitle;
            iDescriptionLabel.Text = iDescription;
            iSubtitleLabel.Visible = true;
            iDescriptionLabel.Visible = true;
            iBackButton.Visible = false;
            iScrollContainer.Refresh();
        }

        /// <summary>
        /// Hides all five body panels; each switch starts here so that afterwards no panel is
        /// visible until the caller shows one. The subtitle and description labels are left alone.
        /// </summary>
        private void HideContainers()
        {
            iMainCollection.LibraryContainer.Visible = false;
            iMainCollection.ITunesContainer.Visible = false;
            iMainCollection.MediaAppsContainer.Visible = false;
            iPreferencesContainer.Visible = false;
            iMainContainer.Visible = false;
        }

        /// <summary>
        /// Acts only when preferences is not already open. The subtitle becomes product name and
        /// version, e.g. name Server with Version 2.1 gives "Server v2.1", the description is
        /// emptied, and an update check is started on each opening.
        /// </summary>
        void PreferencesButton_Click(object sender, EventArgs e)
        {
            if (!iPreferencesContainer.Visible) {
                ShowContainer(iPreferencesContainer,
                              string.Format("{0} v{1}", iProductName, iVersion),
                              string.Empty);

                iViewPreferences.CheckForUpdates();
            }
        }

        /// <summary>
        /// Does nothing when aContainer is already visible, so repeated disclose clicks neither
        /// reset the labels nor refresh again. Otherwise it hides every panel, shows aContainer,
        /// swaps in the given subtitle and description, reveals the back button and refreshes
        /// aContainer.
        /// </summary>
        public void ShowContainer(JScroller aContainer, string aSubtitle, string aDescription)
        {
            if (!aContainer.Visible)
            {
                HideContainers();
                aContainer.Visible = true;
                iSubtitleLabel.Text = aSubtitle;
                iDescriptionLabel.Text = aDescription;
                iBackButton.Visible = true;
                aContainer.Refresh();
            }
        }

        /// <summary>
        /// Disposes the preferences view first, then the binding over the collection before the
        /// collection it reads from.
        /// </summary>
        public void Dispose()
        {
            iViewPreferences.Dispose();
            iMainBinding.Dispose();
            iMainCollection.Dispose();
        }
    }

    /// <summary>
    /// Ordered list of the three feature tiles; each entry is a WatchableTile whose IsOn follows an
    /// Engine setting and whose actions call back into Engine and MainTab.
    /// </summary>
    class MainCollection : WatchableOrdered<IWatchable<TileDefault>>
    {
        private Engine iEngine;
        private TabHandlers iHandlers;
        private Binding<bool> iBindingBrowseTreeEnabled;
        private Binding<bool> iBindingItunesEnabled;
        private Binding<bool> iBindingMediaAppsEnabled;
        private LibrarySettings iLibrarySettings;
        private ItunesSettings iItunesSettings;
        private MediaAppsSettings iMediaAppsSettings;
        private MainTab iMainTab;

        /// <summary>
        /// Adds the tiles at positions 0, 1 and 2: the postfix index++ passes the current value and
        /// then increments, giving Library, iTunes, Media Apps in that order.
        /// </summary>
        public MainCollection(TabHandlers aHandlers, Engine aEngine, IContainerControl aTilesContainer, MainTab aMainTab)
            : base(aHandlers.Handler.WatchableThread)
        {
            iEngine = aEngine;
            iHandlers = aHandlers;
            iMainTab = aMainTab;

            uint index = 0;

            AddLibraryTile(index++);
            AddItunesTile(index++);
            AddMediaAppsTile(index++);
        }

        /// <summary>
        /// Set while the constructor adds the tiles, so these properties have a value as soon as
        /// construction finishes.
        /// </summary>
        public IContainerControl LibraryContainer
        {
            get { return iLibrarySettings.Container; }
        }

        public IContainerControl MediaAppsContainer
        {
            get { return iMediaAppsSettings.Container; }
        }

        public IContainerControl ITunesContainer
        {
            get { return iItunesSettings.Container; }
        }

        /// <summary>
        /// Creates the hidden library settings panel and a tile whose switch calls
        /// SetBrowseTreeEnabled and whose disclose shows that panel titled Library.
        /// </summary>
        private void AddLibraryTile(uint aIndex)
        {
            var title = "Library";
            var description = "Share your media collection over your network.";

            iLibrarySettings = new LibrarySettings(iEngine, iHandlers);
            iLibrarySettings.Container.Visible = false;

            var content = new TileDefault()
            {
                Title = title,
                Description = description,
                ActionSetOn = (b) => iEngine.SetBrowseTreeEnabled(b),
                ActionDisclose = () => iMainTab.ShowContainer(iLibrarySettings.Container, title, string.Empty)
            };
            var watchableTile = new WatchableTile<TileDefault>(iHandlers.Handler.WatchableThread, content);
            // Each change of BrowseTreeEnabled copies the tile inside Locked, changes only IsOn
            // and publishes the copy with Update, so title, description and actions carry over.
            iBindingBrowseTreeEnabled = new Binding<bool>(iEngine.BrowseTreeEnabled, b =>
            {
                watchableTile.Locked(aTile =>
                {
                    var contentNext = new TileDefault(aTile);
                    contentNext.IsOn = b;
                    watchableTile.Update(contentNext);
                });
            });

            Add(watchableTile, aIndex);
        }

        /// <summary>
        /// Same pattern as the library tile, bound to ItunesEnabled and SetItunesEnabled, with
        /// IsRefreshing set to false.
        /// </summary>
        private void AddItunesTile(uint aIndex)
        {
            var title = "iTunes";
            var description = "Make music from your iTunes library available over your network.";

            iItunesSettings = new ItunesSettings(iEngine, iHandlers);
            iItunesSettings.Container.Visible = false;

            var content = new TileDefault()
            {
                Title = title,
                Description = description,
                ActionSetOn = (b) => iEngine.SetItunesEnabled(b),
                IsRefreshing = false,
                ActionDisclose = () => iMainTab.ShowContainer(iItunesSettings.Container, title, String.Empty)
            };

            var watchableTile = new WatchableTile<TileDefault>(iHandlers.Handler.WatchableThread, content);
            iBindingItunesEnabled = new Binding<bool>(iEngine.ItunesEnabled, b =>
            {

                watchableTile.Locked(aTile =>
                {
                    var contentNext = new TileDefault(aTile);
                    contentNext.IsOn = b;
                    watchableTile.Update(contentNext);
                });
            });

            Add(watchableTile, aIndex);
        }

        /// <summary>
        /// Same pattern bound to MediaAppsEnabled; the settings panel is also opened at once, so it
        /// fills with app tiles before it is first shown.
        /// </summary>
        private void AddMediaAppsTile(uint aIndex)
        {
            var title = "Media Apps";
            var description = "Enable media apps on your network.";

            iMediaAppsSettings = new MediaAppsSettings(iEngine, iHandlers);
            iMediaAppsSettings.Container.Visible = false;
            iMediaAppsSettings.Open();

            var content = new TileDefault()
            {
                Title = title,
                Description = description,
                ActionSetOn = (b) => iEngine.SetMediaAppsEnabled(b),
                ActionDisclose = () => iMainTab.ShowContainer(iMediaAppsSettings.Container, title, string.Empty)
            };
            var watchableTile = new WatchableTile<TileDefault>(iHandlers.Handler.WatchableThread, content);
            iBindingMediaAppsEnabled = new Binding<bool>(iEngine.MediaAppsEnabled, b =>
            {
                watchableTile.Locked(aTile =>
                {
                    var contentNext = new TileDefault(aTile);
                    contentNext.IsOn = b;
                    watchableTile.Update(contentNext);
                });
            });

            Add(watchableTile, aIndex);
        }

        /// <summary>
        /// Releases the three enabled-state bindings first, so no tile update runs while the
        /// settings panels and then the base list are disposed.
        /// </summary>
        public override void Dispose()
        {
            iBindingBrowseTreeEnabled.Dispose();
            iBindingItunesEnabled.Dispose();
            iBindingMediaAppsEnabled.Dispose();

            iLibrarySettings.Dispose();
            iMediaAppsSettings.Dispose();
            iItunesSettings.Dispose();

            base.Dispose();
        }
    }

    /// <summary>
    /// Scrolling panel that lists one tile per media app, filled from Engine.MediaApps once Open is
    /// called.
    /// </summary>
    class MediaAppsSettings : IDisposable
    {
        private Engine iEngine;
        private TabHandlers iHandlers;
        private BindingOrdered<IWatchable<IMediaAppStatus>> iBindingMediaApps;
        private JScroller iContainer;

        public MediaAppsSettings(Engine aEngine, TabHandlers aHandlers)
        {
            iEngine = aEngine;
            iHandlers = aHandlers;

            CreateControls();
        }

        private void CreateControls()
        {
            iContainer = iHandlers.HandlerOhJ.CreateScroller(new JScrollerOptions())
                                             .WithClass("body-contentcontainer")
                                             .WithClass("media-apps");
        }

        /// <summary>
        /// Binds each entry of Engine.MediaApps to a MediaAppWatcherControl inside the panel.
        /// Dispose disposes this binding, so Open must run before Dispose.
        /// </summary>
        public void Open()
        {
            iBindingMediaApps = new BindingOrdered<IWatchable<IMediaAppStatus>>(iEngine.MediaApps, iContainer,
                item => new MediaAppWatcherControl(item, iHandlers, iEngine));
        }

        public JScroller Container
        {
            get { return iContainer; }
        }

        /// <summary>
        /// Stops the binding first so no new app controls arrive, then empties and disposes the
        /// scroller.
        /// </summary>
        public void Dispose()
        {
            iBindingMediaApps.Dispose();
            iContainer.Clear();
            iContainer.Dispose();
        }
    }

    /// <summary>
    /// Shows one media app as a tile and rebuilds that tile when the app's status changes; rebuilds
    /// go through the base class moderator.
    /// </summary>
    class MediaAppWatcherControl : ModeratedWatcherControl<IMediaAppStatus>
    {
        private Tile iTile;
        private IMediaAppStatus iValue;
        private TileContainer iTileContainer;
        private TabHandlers iHandlers;
        private Engine iEngine;

        public MediaAppWatcherControl(
            IWatchable<IMediaAppStatus> aWatchable,
            TabHandlers aHandlers,
            Engine aEngine)
            : base(aWatchable, 3000)
        {
            iHandlers = aHandlers;
            iEngine = aEngine;
            // Opened straight away, so construction alone is enough to build the control.
            Open();
        }

        /// <summary>
        /// Builds the first tile from the app's status and wraps it in a TileContainer whose
        /// Container is the returned control; later updates reuse that TileContainer.
        /// </summary>
        protected override IControl CreateControl(IMediaAppStatus aValue)
        {
            iValue = aValue;
            iTile = CreateTile(aValue);
            iTileContainer = new TileContainer(iHandlers, iTile);
            return iTileContainer.Container;
        }

        /// <summary>
        /// A fresh tile is built from the new status and passed to TileContainer.Update with the
        /// old one, then kept as the current tile. The scheduled update carries a flag that is true
        /// while the app is refreshing or queued.
        /// </summary>
        protected override void UpdateControl(IMediaAppStatus aValue, IMediaAppStatus aPrevious)
        {
            iModerator.Schedule(() =>
            {
                iValue = aValue;
                var tile = CreateTile(aValue);
                iTileContainer.Update(tile, iTile);
                iTile = tile;
            }, aValue.IsRefreshing || aValue.IsQueued);

        }

        /// <summary>
        /// Maps an app status to a tile. Queued and refreshing both show as refreshing, and the
        /// text picks queued first: IsQueued true with IsRefreshing false gives IsRefreshing true
        /// and RefreshText kQueued, while IsRefreshing alone gives kRefreshing. Both actions pass
        /// the watched app's Id to Engine.
        /// </summary>
        private TileDefault CreateTile(IMediaAppStatus aValue)
        {
            return new TileDefault()
            {
                Title = aValue.Name,
                Description = aValue.Description,
                IconUri = aValue.Artwork,
                IsOn = aValue.IsEnabled,
                IsRefreshing = aValue.IsRefreshing || aValue.IsQueued,
                RefreshText = aValue.IsQueued ? TileDefault.kQueued : TileDefault.kRefreshing,
                ActionSetOn = b => iEngine.SetMediaAppEnabled(iWatchable.Id, b),
                ActionRefresh = () => iEngine.RefreshMediaApp(iWatchable.Id),
                IconNavigationLink = aValue.Link,
            };
        }
    }
}
