/*
 * Builds the main window entirely in code: a header, a five-button segment bar, five stacked tab
 * panels (only one of which starts visible), footer content and a toast overlay. The constructor
 * runs BuildUI before anything else, because the remaining startup steps and the timers write into
 * controls that BuildUI and its helper builders assign to fields. After the first refresh, three
 * DispatcherTimers run on the UI thread: a 15-second status refresh, a 25-second portal online
 * check, and a short-lived toast hider. Each portal card's click handler checks for conflicting
 * apps, opens its portal and reports the result through ShowToast.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using GovPortalsApp;

namespace GovPortalsApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created empty in BuildUI and placed above the portal cards, with a 14-pixel gap below
        /// it.
        /// </summary>
        private StackPanel certCardsContainer;
        /// <summary>
        /// Each button is made by CreateSegmentButton with an index from 0 to 4, and that index
        /// also becomes its grid column in the segment bar.
        /// </summary>
        private Button segBtnPortals, segBtnRegistry, segBtnTools, segBtnWaybills, segBtnAnalytics;
        /// <summary>
        /// Only the portals panel is created visible; the other four start collapsed until
        /// SwitchTab(0) makes the initial selection.
        /// </summary>
        private StackPanel tabPortalsPanel, tabRegistryPanel, tabToolsPanel, tabWaybillsPanel, tabAnalyticsPanel;

        /// <summary>
        /// Each portal has a text/dot pair, and none of these fields is assigned directly;
        /// CreatePortalCard hands them back through out parameters, so they stay null until BuildUI
        /// has run.
        /// </summary>
        private TextBlock statusPortalMNS;
        private Ellipse dotPortalMNS;
        private TextBlock statusPortalFSZN;
        private Ellipse dotPortalFSZN;
        private TextBlock statusPortalVAT;
        private Ellipse dotPortalVAT;
        private TextBlock statusPortalEpasluga;
        private Ellipse dotPortalEpasluga;

        private StackPanel registryListContainer;
        private TextBlock registrySummaryText;
        private string _lastCertHash;
        private bool _isRefreshing;

        private Border unpResultCard;
        private StackPanel unpResultStack;
        private TextBox unpInputBox;

        /// <summary>
        /// Starts with a loading text in BuildUI, and the rates callback in the constructor
        /// replaces that text.
        /// </summary>
        private TextBlock nbrbRatesLabel;
        
        private TextBlock statusNTClient;
        private TextBlock statusAvTun;
        private TextBlock statusPac;
        private TextBlock statusHosts;
        private Ellipse dotNTClient;
        private Ellipse dotAvTun;
        private Ellipse dotPac;
        private Ellipse dotHosts;

        /// <summary>
        /// The banner sits in the same grid cell as the scroll viewer and is added after it, so it
        /// is drawn over the scrolling content.
        /// </summary>
        private Border toastBanner;
        private TextBlock toastText;
        /// <summary>
        /// Ticks every 15 seconds and calls RefreshStatuses.
        /// </summary>
        private DispatcherTimer autoRefreshTimer;
        /// <summary>
        /// Recreated on every ShowToast call; it holds only the latest banner's timer.
        /// </summary>
        private DispatcherTimer toastTimer;
        /// <summary>
        /// Ticks every 25 seconds and calls CheckAllPortalsOnline.
        /// </summary>
        private DispatcherTimer portalOnlineTimer;

        // Накладные
        private System.Collections.Generic.List<string> wbLoadedFiles = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Like the other control and state fields declared without an initializer, these are null
        /// until something assigns them; only the two file lists are created at declaration.
        /// </summary>
        private WaybillProfile wbProfile;
        private WaybillBuildResult wbCurrentResult;
        private Border wbDropZone;
        private TextBlock wbDropTitle;
        private TextBlock wbDropSubtitle;
        private Border wbPreviewCard;
        private TextBlock wbSummaryText;
        private StackPanel wbPreviewRowsStack;
        private DatePicker wbDatePicker;
        private CheckBox wbPickingListCheck;
        private StackPanel wbSettingsBody;
        private TextBlock wbSettingsChevron;
        private TextBox wbSenderUnpBox;
        private TextBox wbSenderInfoBox;
        private TextBox wbSignerBox;
        private TextBox wbReceiverUnpBox;
        private TextBox wbReceiverInfoBox;
        private TextBox wbBasisBox;
        private ComboBox wbVatCombo;
        private CheckBox wbSortDescCheck;
        private CheckBox wbUseRulesCheck;
        private TextBox wbRulesBox;
        private TextBox wbOutputFolderBox;

        // Аналитика
        private System.Collections.Generic.List<string> anLoadedFiles = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.Dictionary<string, decimal> anSkuCosts;
        private AnalyticsSnapshot anCurrentSnapshot;
        private string anLastExportPath;
        private Border anDropZone;
        private TextBlock anDropTitle;
        private TextBlock anDropSubtitle;
        private TextBox anTaxRateBox;
        private TextBlock anSkuCostsInfo;
        private Border anKpiCard;
        private StackPanel anKpiContent;
        private Border anSkuCard;
        private StackPanel anSkuRowsStack;
        private Button anBtnExport;
        private Button anBtnOpenFolder;

        /// <summary>
        /// The order of calls matters here: the UI must exist before the first refreshes, the rates
        /// request and the timers touch it.
        /// </summary>
        public MainWindow()
        {
            Title = "Jalrovel • ГосПорталы РБ";
            Width = 600; Height = 850; MinWidth = 550; MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A light grey window background (RGB 242, 242, 247) that the white cards stand out
            // against.
            Background = new SolidColorBrush(Color.FromRgb(242, 242, 247));
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            // Display formatting mode and ClearType make small text render sharper on standard-DPI
            // screens.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);

            // BuildUI runs first so the controls exist before anything refreshes them; the rates
            // callback below, for one, writes into nbrbRatesLabel.
            BuildUI();
            // The statuses are filled in right away instead of waiting 15 seconds for the first
            // timer tick.
            RefreshStatuses();
            RefreshRegistryTab(false);

            // The label update is posted to the window's Dispatcher with BeginInvoke, so it runs
            // on the UI thread whichever thread invokes the callback.
            NbrbRatesHelper.FetchRatesAsync(ratesText =>
            {
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    // The null check keeps the callback harmless if the label was never assigned.
                    if (nbrbRatesLabel != null) nbrbRatesLabel.Text = ratesText;
                }));
            });

            // A DispatcherTimer raises Tick on the UI thread, so RefreshStatuses can touch
            // controls without marshalling.
            autoRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            autoRefreshTimer.Tick += (s, e) => RefreshStatuses();
            autoRefreshTimer.Start();

            portalOnlineTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(25) };
            portalOnlineTimer.Tick += (s, e) => CheckAllPortalsOnline();
            portalOnlineTimer.Start();
            // This first call runs immediately, so the portal check does not wait 25 seconds for
            // its first tick.
            CheckAllPortalsOnline();
        }

        /// <summary>
        /// Assembles the visual tree: mainGrid holds a ScrollViewer around mainStack, with the
        /// toast banner layered on top; the final step assigns mainGrid to Content.
        /// </summary>
        private void BuildUI()
        {
            Grid mainGrid = new Grid();
            ScrollViewer scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel mainStack = new StackPanel { Margin = new Thickness(20) };

            StackPanel headerMain = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            Grid titleGrid = new Grid();
            // The star column takes all the spare width, which pushes the version badge in the
            // Auto column to the right edge.
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            TextBlock txtB = new TextBlock { Text = "Jalrovel", FontSize = 27, FontWeight = FontWeights.ExtraBold, Foreground = GetBrush("#007AFF") };
            TextBlock txtDot = new TextBlock { Text = " • ГосПорталы", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), VerticalAlignment = VerticalAlignment.Center };
            titleStack.Children.Add(txtB); titleStack.Children.Add(txtDot);

            Border verBadge = new Border { Background = GetBrush("#EBF3FF"), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center };
            verBadge.Child = new TextBlock { Text = "v2.2", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = GetBrush("#007AFF") };

            Grid.SetColumn(titleStack, 0); Grid.SetColumn(verBadge, 1);
            titleGrid.Children.Add(titleStack); titleGrid.Children.Add(verBadge);

            // Uses the same star-plus-Auto layout as the title row, so the rates label lines up
            // under the version badge.
            Grid subtitleGrid = new Grid { Margin = new Thickness(0, 3, 0, 0) };
            subtitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            subtitleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock subTitleLeft = new TextBlock { Text = "Вход в 1 клик • 100% локально", FontSize = 12, Foreground = GetBrush("#8E8E93"), VerticalAlignment = VerticalAlignment.Center };
            nbrbRatesLabel = new TextBlock { Text = "НБРБ: загрузка...", FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#636366"), VerticalAlignment = VerticalAlignment.Center };

            Grid.SetColumn(subTitleLeft, 0); Grid.SetColumn(nbrbRatesLabel, 1);
            subtitleGrid.Children.Add(subTitleLeft); subtitleGrid.Children.Add(nbrbRatesLabel);

            headerMain.Children.Add(titleGrid);
            headerMain.Children.Add(subtitleGrid);
            mainStack.Children.Add(headerMain);

            // ПЯТЬ ВКЛАДОК
            Border segBg = new Border { Background = GetBrush("#E5E5EA"), CornerRadius = new CornerRadius(12), Padding = new Thickness(3), Margin = new Thickness(0, 0, 0, 14) };
            // Star widths are relative shares of the bar. The five weights sum to 5.15, so for
            // example the fourth column gets 1.08/5.15, about 21%, while the first gets about
            // 19.4%.
            Grid segGrid = new Grid();
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.08, GridUnitType.Star) });
            segGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.02, GridUnitType.Star) });

            // The second argument is the tab index, matching the panel order and the column set
            // just below.
            segBtnPortals = CreateSegmentButton("🚀 Порталы", 0);
            segBtnRegistry = CreateSegmentButton("🔑 Реестр ЭЦП", 1);
            segBtnTools = CreateSegmentButton("🔎 УНП и ПК", 2);
            segBtnWaybills = CreateSegmentButton("📦 Накладные", 3);
            segBtnAnalytics = CreateSegmentButton("📊 WB и 1С", 4);

            Grid.SetColumn(segBtnPortals, 0); Grid.SetColumn(segBtnRegistry, 1); Grid.SetColumn(segBtnTools, 2); Grid.SetColumn(segBtnWaybills, 3); Grid.SetColumn(segBtnAnalytics, 4);
            segGrid.Children.Add(segBtnPortals); segGrid.Children.Add(segBtnRegistry); segGrid.Children.Add(segBtnTools); segGrid.Children.Add(segBtnWaybills); segGrid.Children.Add(segBtnAnalytics);
            
            segBg.Child = segGrid;
            mainStack.Children.Add(segBg);

            // 1. ВКЛАДКА ПОРТАЛЫ
            tabPortalsPanel = new StackPanel();
            certCardsContainer = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            tabPortalsPanel.Children.Add(certCardsContainer);

            // CreatePortalCard receives a title, a subtitle, the button text, an accent colour and
            // a click action, and returns the card's status text and dot through the two out
            // parameters.
            Border cardMNS = CreatePortalCard(
                "🏛️  Личный кабинет МНС (Налоговая)",
                "Авторизация юрлиц и ИП через ЕС ИФЮЛ (nalog.gov.by)",
                "Войти по ЭЦП в МНС", "#007AFF",
                () =>
                {
                    // The conflict check runs before the portal opens. A null or empty result
                    // gives the plain message; otherwise the toast names the running apps and asks
                    // the user to close them if the signature is busy.
                    string conflict = SystemDiagnoser.GetRunningConflictingApps();
                    OpenMNS();
                    ShowToast(string.IsNullOrEmpty(conflict) ? "🚀 Открываем Личный кабинет МНС..." : "🚀 Открываем МНС (если ЭЦП занята — закройте " + conflict + ")");
                },
                out statusPortalMNS, out dotPortalMNS
            );
            tabPortalsPanel.Children.Add(cardMNS);

            Border cardFSZN = CreatePortalCard(
                "📑  Портал Фонда (ФСЗН 2.0)",
                "Отчеты ПУ-3, 4-Фонд и извещения (portal2.ssf.gov.by)",
                "Войти по ЭЦП в ФСЗН", "#34C759",
                () =>
                {
                    // Same pattern as the first card, with this card's own open method and
                    // message.
                    string conflict = SystemDiagnoser.GetRunningConflictingApps();
                    OpenFSZN();
                    ShowToast(string.IsNullOrEmpty(conflict) ? "🚀 Открываем Корпоративный портал ФСЗН..." : "🚀 Открываем ФСЗН (если ЭЦП занята — закройте " + conflict + ")");
                },
                out statusPortalFSZN, out dotPortalFSZN
            );
            tabPortalsPanel.Children.Add(cardFSZN);

            Border cardVAT = CreatePortalCard(
                "🧾  Портал ЭСЧФ (vat.gov.by)",
                "Электронные счета-фактуры по НДС (режим IE + ActiveX в 1 клик)",
                "Войти на портал ЭСЧФ", "#5856D6",
                () =>
                {
                    // Same pattern; only the open call and the toast wording differ.
                    string conflict = SystemDiagnoser.GetRunningConflictingApps();
                    OpenVAT();
                    ShowToast(string.IsNullOrEmpty(conflict) ? "🚀 Запускаем портал ЭСЧФ (с поддержкой ActiveX)..." : "🚀 Запускаем ЭСЧФ (если ЭЦП занята — закройте " + conflict + ")");
                },
                out statusPortalVAT, out dotPortalVAT
            );
            tabPortalsPanel.Children.Add(cardVAT);

            Border cardEpasluga = CreatePortalCard(
                "🌐  Портал Е-Паслуга (e-pasluga.by)",
                "Электронные услуги НЦЭУ и справки для бизнеса по ЭЦП",
                "Войти на Е-Паслуга", "#0A84FF",
                () =>
                {
                    // Same pattern as the other three portal cards.
                    string conflict = SystemDiagnoser.GetRunningConflictingApps();
                    OpenEpasluga();
                    ShowToast(string.IsNullOrEmpty(conflict) ? "🚀 Открываем портал Е-Паслуга..." : "🚀 Открываем Е-Паслуга (если ЭЦП занята — закройте " + conflict + ")");
                },
                out statusPortalEpasluga, out dotPortalEpasluga
            );
            tabPortalsPanel.Children.Add(cardEpasluga);

            // The diagnostics card is appended after the four portal cards, at the bottom of the
            // portals tab.
            Border cardDiag = CreateDiagnosticsCard();
            tabPortalsPanel.Children.Add(cardDiag);

            mainStack.Children.Add(tabPortalsPanel);

            // 2. ВКЛАДКА РЕЕСТР
            tabRegistryPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // BuildRegistryTab fills the already-created, collapsed panel in place.
            BuildRegistryTab(tabRegistryPanel);
            mainStack.Children.Add(tabRegistryPanel);

            // 3. ВКЛАДКА ИНСТРУМЕНТЫ
            tabToolsPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // The tools tab stacks the checker card above the wizard card.
            tabToolsPanel.Children.Add(CreateUnpCheckerCard());
            tabToolsPanel.Children.Add(CreateFirstRunWizardCard());
            mainStack.Children.Add(tabToolsPanel);

            // 4. ВКЛАДКА НАКЛАДНЫЕ (ТН-2)
            tabWaybillsPanel = new StackPanel { Visibility = Visibility.Collapsed };
            // As with the registry tab, the panel is created collapsed and handed to its builder
            // to fill.
            BuildWaybillsTab(tabWaybillsPanel);
            mainStack.Children.Add(tabWaybillsPanel);

            // 5. ВКЛАДКА АНАЛИТИКА (WB и 1С)
            tabAnalyticsPanel = new StackPanel { Visibility = Visibility.Collapsed };
            BuildAnalyticsTab(tabAnalyticsPanel);
            mainStack.Children.Add(tabAnalyticsPanel);

            // Called only after all five panels and segment buttons exist, so the initial
            // selection covers every tab.
            SwitchTab(0);

            // Sits below the tab panels, so it is visible whichever tab is selected.
            Button btnTelegramRadar = new Button
            {
                Content = "💬  Telegram-радар сбоев госпорталов: @portal_radar_example",
                Height = 38,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#007AFF"),
                Background = GetBrush("#EBF3FF"),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 4, 0, 10)
            };
            // The replacement template draws only a Border with 10-pixel rounded corners, whose
            // background is bound to the button's own Background, plus centred content; it has no
            // triggers, so there are no hover or pressed visuals.
            ControlTemplate radarTemplate = new ControlTemplate(typeof(Button));
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            radarTemplate.VisualTree = borderFactory;
            btnTelegramRadar.Template = radarTemplate;
            btnTelegramRadar.Click += (s, e) =>
            {
                // UseShellExecute makes the operating system open the address with its default
                // handler. Any exception is swallowed, so a failed launch simply does nothing.
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://t.me/portal_radar_example") { UseShellExecute = true }); } catch { }
            };
            mainStack.Children.Add(btnTelegramRadar);

            // Centred, wrapping footer note that ends the scrolling content.
            TextBlock txtSafety = new TextBlock
            {
                Text = "🔒 Безопасно: программа работает на 100% локально на вашем ПК.",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Foreground = GetBrush("#AEAEB2"),
                Margin = new Thickness(4, 0, 4, 16),
                TextAlignment = TextAlignment.Center
            };
            mainStack.Children.Add(txtSafety);

            // The scroller is added to mainGrid before the toast, which keeps the toast on top in
            // z-order.
            scroller.Content = mainStack;
            mainGrid.Children.Add(scroller);

            // Collapsed until ShowToast runs. Bottom and centre alignment place it as a floating
            // pill near the lower edge, and 0.95 opacity lets the content show through slightly.
            toastBanner = new Border { Background = GetBrush("#1C1C1E"), CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10, 16, 10), Margin = new Thickness(24, 0, 24, 20), VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed, Opacity = 0.95 };
            toastText = new TextBlock { Text = "", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = System.Windows.Media.Brushes.White, TextAlignment = TextAlignment.Center };
            toastBanner.Child = toastText;
            mainGrid.Children.Add(toastBanner);

            Content = mainGrid;
        }

        /// <summary>
        /// Each call restarts a fresh 3-second countdown. For example, a toast at 0 s followed by
        /// another at 2 s stays visible until 5 s, because the first timer is stopped and never
        /// hides the newer message.
        /// </summary>
        private void ShowToast(string message)
        {
            toastText.Text = message;
            toastBanner.Visibility = Visibility.Visible;
            // Without stopping the earlier timer, its pending tick would collapse the banner
            // before the new message has had its full 3 seconds.
            if (toastTimer != null) toastTimer.Stop();
            toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // The handler hides the banner and stops the timer, so each timer fires at most once.
            toastTimer.Tick += (s, e) => { toastBanner.Visibility = Visibility.Collapsed; toastTimer.Stop(); };
            toastTimer.Start();
        }
    }
}
