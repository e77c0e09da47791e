/*
 * Builds the main window's status refresh, the diagnostic report dialog, the portal launchers and
 * the waybill tab. RefreshStatuses and ShowDetailedReportWindow both run SystemDiagnoser probes on
 * a thread-pool thread and hand the results back through the Dispatcher, because only the UI
 * thread may touch controls. Each portal launcher shows a toast, then on a worker thread repairs
 * the local setup if its checks fail, opens the browser, and triggers a status refresh.
 * BuildWaybillsTab loads the saved waybill profile first, then builds controls that read and write
 * it. GetBrush turns hex colour strings into brushes for all the UI built here.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;

namespace GovPortalsApp
{
    // ==========================================
    // ГЛАВНОЕ ОКНО ПРОГРАММЫ
    // ==========================================
    public partial class MainWindow : Window
    {
        // ==========================================
        // ЛОГИКА ОБНОВЛЕНИЯ СТАТУСОВ (В ФОНОВОМ ПОТОКЕ, В ОДИН КЛИК)
        // ==========================================
        private void RefreshStatuses()
        {
            // The _isRefreshing flag keeps refreshes from overlapping; it is cleared only after
            // the UI update finishes, or in the catch if the worker throws before posting that
            // update.
            if (_isRefreshing) return;
            // Не обновляем экранную сетку статусов, если открыта вкладка накладных или аналитики
            if (tabWaybillsPanel != null && tabWaybillsPanel.Visibility == Visibility.Visible) return;
            // These early returns leave _isRefreshing untouched, so a later call can still run
            // once the status grid is visible again.
            if (tabAnalyticsPanel != null && tabAnalyticsPanel.Visibility == Visibility.Visible) return;
            // The flag is set here on the calling thread, before queuing, so a second call made
            // before the worker starts is already rejected.
            _isRefreshing = true;

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    List<CertInfo> certs = SystemDiagnoser.GetConnectedGovCertificates();
                    // The merge with the certificate registry runs only when at least one
                    // certificate was read.
                    if (certs.Count > 0)
                    {
                        CertRegistryManager.MergeAndGetAll(certs);
                    }

                    bool avestInstalled = SystemDiagnoser.IsAvestInstalled();
                    string ntPath = SystemDiagnoser.FindNTClientPath();
                    bool ntInstalled = (ntPath != null);
                    // The && short-circuits, so the port 8084 probe runs only when a client path
                    // was found, and ntOk stays false otherwise.
                    bool ntOk = ntInstalled && SystemDiagnoser.IsPort8084Healthy();

                    string avPath = SystemDiagnoser.FindAvTunProxyPath();
                    bool avInstalled = (avPath != null);
                    // As with the NT client, the process check is skipped when no AvTunProxy path
                    // was found.
                    bool avOk = avInstalled && SystemDiagnoser.IsAvTunProxyRunning();

                    bool pacOk = SystemDiagnoser.IsPacEnabled();
                    string hostsDetails;
                    bool hostsOk = SystemDiagnoser.CheckHostsFile(out hostsDetails);

                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    // The certificate key joins the Avest flag, the certificate count and each
                    // organisation with its days left. For example, Avest present and two
                    // certificates give "True|2|OrgA;30|OrgB;5". The card is redrawn only when
                    // this string changes.
                    sb.Append(avestInstalled).Append("|").Append(certs.Count);
                    foreach (CertInfo c in certs) { sb.Append("|").Append(c.OrgName).Append(";").Append(c.DaysRemaining); }
                    string certKey = sb.ToString();

                    // BeginInvoke queues the UI update without blocking the worker. The captured
                    // locals are read on the UI thread after the worker delegate has returned.
                    this.Dispatcher.BeginInvoke(new Action(delegate
                    {
                        try {
                            // _lastCertHash is read and written only on the UI thread, so
                            // comparing it here needs no locking.
                            if (certKey != _lastCertHash) {
                                _lastCertHash = certKey;
                                RenderCertificateCard(certs);
                            }

                            string ntStatus = !ntInstalled ? "Не установлена" : (ntOk ? "Активен (порт 8084)" : "Не отвечает / Сбой");
                            // Each row is rewritten only when its text changes. The dot colour is
                            // set inside the same check, so text and colour always change
                            // together.
                            if (statusNTClient.Text != ntStatus) {
                                statusNTClient.Text = ntStatus;
                                // Colours: orange means not installed, green means the port
                                // answered, red means installed but the port is not answering.
                                dotNTClient.Fill = !ntInstalled ? GetBrush("#FF9500") : (ntOk ? GetBrush("#34C759") : GetBrush("#FF3B30"));
                            }

                            string avStatus = !avInstalled ? "Не установлена" : (avOk ? "Запущен" : "Остановлен");
                            if (statusAvTun.Text != avStatus) {
                                statusAvTun.Text = avStatus;
                                // For the tunnel proxy, not installed and stopped are both orange;
                                // only a running proxy is green.
                                dotAvTun.Fill = !avInstalled ? GetBrush("#FF9500") : (avOk ? GetBrush("#34C759") : GetBrush("#FF9500"));
                            }

                            string pacStatus = (pacOk ? "Включен (10224)" : "Отключен");
                            if (statusPac.Text != pacStatus) {
                                statusPac.Text = pacStatus;
                                dotPac.Fill = (pacOk ? GetBrush("#34C759") : GetBrush("#FF3B30"));
                            }

                            // The hosts row controls are null-checked before use, unlike the other
                            // rows.
                            if (statusHosts != null && dotHosts != null) {
                                string hostsStatus = hostsOk ? "Чист ✓" : "Заблокирован (Исправить!)";
                                if (statusHosts.Text != hostsStatus) {
                                    statusHosts.Text = hostsStatus;
                                    dotHosts.Fill = (hostsOk ? GetBrush("#34C759") : GetBrush("#FF3B30"));
                                }
                            }
                        } finally {
                            // The finally block clears the flag even if rendering the certificate
                            // card throws, so later refreshes are not locked out.
                            _isRefreshing = false;
                        }
                    }));
                }
                catch { _isRefreshing = false; }
            });
        }

        // ==========================================
        // МОДАЛЬНОЕ ОКНО ДЕТАЛЬНОГО ОТЧЕТА IOS
        // ==========================================
        private void ShowDetailedReportWindow()
        {
            // The report window is owned by this window and shown modally. Its content is built at
            // once with a placeholder, and a worker fills it in later.
            Window win = new Window
            {
                Title = "Jalrovel • Детальный отчет системы",
                Width = 470, Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(242, 242, 247))
            };

            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };

            TextBlock title = new TextBlock { Text = "🔍 Чек-лист готовности", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), Margin = new Thickness(0,0,0,16) };
            panel.Children.Add(title);

            // Создаем карточку отчета
            Border reportCard = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(16), BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1) };
            StackPanel cardStack = new StackPanel();
            // This placeholder stays until the worker's Dispatcher callback clears cardStack.
            cardStack.Children.Add(new TextBlock { Text = "⏳ Сбор диагностики системы и ЭЦП...", FontSize = 13, Foreground = GetBrush("#636366") });
            reportCard.Child = cardStack;
            panel.Children.Add(reportCard);

            // Portal status texts are copied here on the UI thread because the worker and its
            // callback only use these strings, not the controls. If a control is null, "—" is used
            // instead.
            string mnsOnline = statusPortalMNS != null ? statusPortalMNS.Text : "—";
            string fsznOnline = statusPortalFSZN != null ? statusPortalFSZN.Text : "—";
            string vatOnline = statusPortalVAT != null ? statusPortalVAT.Text : "—";
            string epaslugaOnline = statusPortalEpasluga != null ? statusPortalEpasluga.Text : "—";

            // All of the probes below run on a pool thread, so the modal dialog stays responsive
            // while they run.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Проверяем время и хосты
                string timeDetails;
                bool timeOk = SystemDiagnoser.CheckTimeSync(out timeDetails);

                string hostsDetails;
                bool hostsOk = SystemDiagnoser.CheckHostsFile(out hostsDetails);

                // Версии компонентов
                string ntVer = SystemDiagnoser.GetNTClientVersion();
                bool ntPort = SystemDiagnoser.IsPort8084Healthy();

                string avVer = SystemDiagnoser.GetAvTunProxyVersion();
                bool avRun = SystemDiagnoser.IsAvTunProxyRunning();
                bool pac = SystemDiagnoser.IsPacEnabled();

                List<CertInfo> certs = SystemDiagnoser.GetConnectedGovCertificates();

                // This callback runs on the same Dispatcher that drives the modal loop of
                // ShowDialog, so it can update the open dialog.
                this.Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Clearing first removes the placeholder, so it is replaced by the results
                    // rather than kept above them.
                    cardStack.Children.Clear();
                    cardStack.Children.Add(CreateReportItem("🕒 Системное время:", timeDetails, timeOk));
                    cardStack.Children.Add(CreateReportItem("🛡️ Файл hosts:", hostsDetails, hostsOk));
                    cardStack.Children.Add(CreateReportItem("🏛️ NTClientSoftware (МНС):", ntVer + (ntPort ? " (порт 8084 активен) ✓" : " (порт недоступен) ⚠️"), ntPort));
                    cardStack.Children.Add(CreateReportItem("📑 AvTunProxy (ФСЗН):", avVer + (avRun ? " (работает) ✓" : " (не запущен) ⚠️"), avRun));
                    cardStack.Children.Add(CreateReportItem("🌐 Сетевой туннель:", pac ? "proxy.pac активен ✓" : "proxy.pac выключен ⚠️", pac));
                    // A portal counts as OK when its status text does not contain the lowercase
                    // word "сбой". The check is case-sensitive, and the "—" fallback also counts
                    // as OK.
                    cardStack.Children.Add(CreateReportItem("🏛️ Сервер МНС (nalog.gov.by):", mnsOnline, !mnsOnline.Contains("сбой")));
                    cardStack.Children.Add(CreateReportItem("📑 Сервер ФСЗН (ssf.gov.by):", fsznOnline, !fsznOnline.Contains("сбой")));
                    cardStack.Children.Add(CreateReportItem("🧾 Сервер ЭСЧФ (vat.gov.by):", vatOnline, !vatOnline.Contains("сбой")));
                    cardStack.Children.Add(CreateReportItem("🌐 Сервер Е-Паслуга (e-pasluga.by):", epaslugaOnline, !epaslugaOnline.Contains("сбой")));

                    cardStack.Children.Add(new TextBlock { Text = "🔑 Подключенный ключ ГосСУОК:", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#1C1C1E"), Margin = new Thickness(0, 10, 0, 4) });
                    // With no certificates, an orange hint asks the user to insert the token
                    // instead of listing certificates.
                    if (certs.Count == 0)
                    {
                        cardStack.Children.Add(new TextBlock { Text = "Вставьте USB-токен Avest в компьютер", FontSize = 12, Foreground = GetBrush("#FF9500"), Margin = new Thickness(10, 0, 0, 6) });
                    }
                    else
                    {
                        foreach (CertInfo c in certs)
                        {
                            // Each certificate shows organisation, person, expiry as dd.MM.yyyy
                            // and days remaining. It is green when IsValid is true and red
                            // otherwise.
                            cardStack.Children.Add(new TextBlock
                            {
                                Text = string.Format("• {0} ({1})\n   Действует до: {2} (осталось {3} дн.)", c.OrgName, c.PersonName, c.ValidTo.ToString("dd.MM.yyyy"), c.DaysRemaining),
                                FontSize = 12, Foreground = c.IsValid ? GetBrush("#34C759") : GetBrush("#FF3B30"),
                                Margin = new Thickness(10, 2, 0, 6)
                            });
                        }
                    }
                }));
            });

            // The close button is added after the worker is queued. ShowDialog then blocks this
            // method until the window is closed.
            Button closeBtn = CreateIOSButton("Понятно", "#007AFF", delegate { win.Close(); });
            closeBtn.Margin = new Thickness(0, 16, 0, 0);
            panel.Children.Add(closeBtn);

            scroll.Content = panel;
            win.Content = scroll;
            win.ShowDialog();
        }

        /// <summary>
        /// Builds one checklist row: a bold title with an indented status line below it. The status
        /// is green when isOk is true and orange otherwise, never red.
        /// </summary>
        private UIElement CreateReportItem(string title, string status, bool isOk)
        {
            StackPanel sp = new StackPanel { Margin = new Thickness(0, 4, 0, 6) };
            TextBlock tbTitle = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#1C1C1E") };
            TextBlock tbStatus = new TextBlock { Text = status, FontSize = 12, Foreground = isOk ? GetBrush("#34C759") : GetBrush("#FF9500"), Margin = new Thickness(10, 2, 0, 0) };
            sp.Children.Add(tbTitle); sp.Children.Add(tbStatus);
            return sp;
        }

        // ==========================================
        // ОТКРЫТИЕ ПОРТАЛОВ
        // ==========================================
        private void OpenMNS()
        {
            // The toast runs on the UI thread before the work is queued, so the user gets feedback
            // at once.
            ShowToast("🏛️ Подключение к личному кабинету МНС...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string hostsDetails;
                // Because of the short-circuit, the hosts file is checked only when port 8084 is
                // healthy. Either failure triggers a full RepairAll before the portal opens.
                if (!SystemDiagnoser.IsPort8084Healthy() || !SystemDiagnoser.CheckHostsFile(out hostsDetails)) {
                    SystemDiagnoser.RepairAll();
                }
                OpenBrowser("https://lkfl.portal.nalog.gov.by/esifuyl");
                // Invoke blocks this worker until RefreshStatuses has run on the UI thread.
                // RefreshStatuses then queues its own worker for the probes.
                this.Dispatcher.Invoke(new Action(RefreshStatuses));
            });
        }

        private void OpenFSZN()
        {
            ShowToast("📑 Подключение к порталу ФСЗН 2.0...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The PAC proxy setting is enabled every time, even when no repair is needed. Only
                // the AvTunProxy process check decides whether RepairAll runs.
                WinINetHelper.EnablePac("http://127.0.0.1:10224/proxy.pac");
                if (!SystemDiagnoser.IsAvTunProxyRunning()) {
                    SystemDiagnoser.RepairAll();
                }
                OpenBrowser("https://portal2.ssf.gov.by/mainPage/");
                this.Dispatcher.Invoke(new Action(RefreshStatuses));
            });
        }

        private void OpenEpasluga()
        {
            ShowToast("🌐 Подключение к порталу Е-Паслуга...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                string hostsDetails;
                // Uses the same port 8084 and hosts conditions as OpenMNS before opening this
                // portal.
                if (!SystemDiagnoser.IsPort8084Healthy() || !SystemDiagnoser.CheckHostsFile(out hostsDetails)) {
                    SystemDiagnoser.RepairAll();
                }
                OpenBrowser("https://e-pasluga.by/");
                this.Dispatcher.Invoke(new Action(RefreshStatuses));
            });
        }

        /// <summary>
        /// Unlike the other portals, this one always opens in a specific browser executable rather
        /// than going through OpenBrowser.
        /// </summary>
        private void OpenVAT()
        {
            ShowToast("🚀 Подготовка и запуск ЭСЧФ в Microsoft Edge...");
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The IE-mode setup runs before any launch attempt and sits inside the same
                    // try, so if it throws, no browser is started and only the error toast is
                    // shown.
                    EdgeHelper.EnsureVatInEdgeIEMode();
                    string[] edgePaths = new string[] {
                        @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                        @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
                    };
                    // The first listed executable that exists is started, and the method returns
                    // immediately, so the protocol fallback below is skipped.
                    foreach (string p in edgePaths)
                    {
                        if (File.Exists(p))
                        {
                            Process.Start(p, "http://vat.gov.by/mainPage/");
                            this.Dispatcher.Invoke(new Action(delegate { ShowToast("🚀 ЭСЧФ запущен в Microsoft Edge (режим IE)!"); RefreshStatuses(); }));
                            return;
                        }
                    }
                    // When neither executable path exists, the microsoft-edge: URI is handed to
                    // the shell. This needs UseShellExecute so the registered protocol handler
                    // resolves it.
                    ProcessStartInfo psi = new ProcessStartInfo("microsoft-edge:http://vat.gov.by/mainPage/");
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                    this.Dispatcher.Invoke(new Action(delegate { ShowToast("🚀 Запускаем ЭСЧФ в Microsoft Edge..."); RefreshStatuses(); }));
                }
                catch (Exception ex) { this.Dispatcher.Invoke(new Action(delegate { ShowToast("Ошибка запуска: " + ex.Message); })); }
            });
        }

        /// <summary>
        /// Browser preference order: Chrome in the machine-wide then per-user locations, then Edge,
        /// then the default handler for the URL. This method runs on pool threads, so its catch
        /// marshals the error toast through the Dispatcher.
        /// </summary>
        private void OpenBrowser(string url)
        {
            try {
                // The third entry is the per-user install under LocalApplicationData, checked only
                // after both machine-wide paths.
                string[] chromePaths = new string[] {
                    @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                    @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                    System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe")
                };
                foreach (string p in chromePaths) {
                    // The URL is passed as a command-line argument to the found executable. The
                    // first existing path wins.
                    if (File.Exists(p)) { Process.Start(p, url); return; }
                }

                string[] edgePaths = new string[] {
                    @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                    @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
                };
                foreach (string p in edgePaths) {
                    if (File.Exists(p)) { Process.Start(p, url); return; }
                }
                // Last resort: with UseShellExecute, the shell opens the URL in whatever handler
                // is registered for it.
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
            } catch (Exception ex) { this.Dispatcher.Invoke(new Action(delegate { ShowToast("Ошибка запуска: " + ex.Message); })); }
        }

        // ==========================================
        // ПОМОЩНИКИ ДИЗАЙНА JALROVEL + ХЕЛПЕРЫ
        // ==========================================
        private SolidColorBrush GetBrush(string hex) {
            // Parses a "#RRGGBB" string and returns a new brush on every call. A string that does
            // not parse as a colour makes ConvertFrom throw.
            return (SolidColorBrush)new BrushConverter().ConvertFrom(hex);
        }

        // ==========================================
        // ВКЛАДКА НАКЛАДНАЯ ТН-2 (WB GI MK + excel)
        // ==========================================
        private void BuildWaybillsTab(StackPanel container)
        {
            // The profile must be loaded before the controls below are built, because the checkbox
            // state and mustOpenSettings read it.
            wbProfile = WaybillEngine.LoadProfile();

            // Premium Hero Card
            Border heroCard = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1)
            };
            StackPanel heroStack = new StackPanel();
            heroStack.Children.Add(new TextBlock { Text = "📦  Накладная ТН-2 из поставки WB / Excel", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E") });
            heroStack.Children.Add(new TextBlock { Text = "Перетащите один или несколько файлов поставки (.xlsx) — программа сама сгруппирует товары, посчитает суммы и заполнит бланк ТН-2.", FontSize = 11.5, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });

            // Drop zone
            wbDropZone = new Border
            {
                Background = GetBrush("#F0F7FF"),
                BorderBrush = GetBrush("#93C5FD"), BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 16, 14, 16),
                AllowDrop = true, Cursor = Cursors.Hand
            };
            StackPanel dropContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            wbDropTitle = new TextBlock { Text = "📥  Перетащите файлы wb-gi-*.xlsx сюда", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#007AFF"), HorizontalAlignment = HorizontalAlignment.Center };
            wbDropSubtitle = new TextBlock { Text = "или нажмите здесь, чтобы выбрать файлы на компьютере", FontSize = 11.5, Foreground = GetBrush("#636366"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
            dropContent.Children.Add(wbDropTitle); dropContent.Children.Add(wbDropSubtitle);
            wbDropZone.Child = dropContent;
            // Clicking anywhere in the drop zone opens the same file dialog as the "choose"
            // button.
            wbDropZone.MouseLeftButtonUp += delegate { SelectSupplyFilesDialog(); };
            // DragEnter and DragOver share one handler, so the zone's feedback is refreshed for
            // the whole drag. DragLeave resets the visual with false.
            wbDropZone.DragEnter += OnWaybillDragOver;
            wbDropZone.DragOver += OnWaybillDragOver;
            wbDropZone.DragLeave += delegate { ResetDropZoneVisual(false); };
            wbDropZone.Drop += OnWaybillDrop;
            heroStack.Children.Add(wbDropZone);

            // File buttons
            Grid fileActionsGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Layout: the choose button takes the remaining width, a fixed 8px column is the gap,
            // and the clear button in column 2 sizes to its content.
            fileActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            fileActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            fileActionsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button chooseBtn = CreateCompactActionButton("📂  Выбрать Excel (.xlsx)", "#EBF3FF", "#007AFF");
            chooseBtn.Click += delegate { SelectSupplyFilesDialog(); };
            Grid.SetColumn(chooseBtn, 0);
            fileActionsGrid.Children.Add(chooseBtn);

            Button clearBtn = CreateCompactActionButton("✕ Очистить", "#F2F2F7", "#636366");
            clearBtn.Padding = new Thickness(12, 0, 12, 0);
            clearBtn.Click += delegate { ClearSupplyFiles(); };
            Grid.SetColumn(clearBtn, 2);
            fileActionsGrid.Children.Add(clearBtn);

            heroStack.Children.Add(fileActionsGrid);

            // Preview Card
            wbPreviewCard = new Border
            {
                Background = GetBrush("#F9F9FB"),
                BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(12),
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Collapsed
            };
            StackPanel previewStack = new StackPanel();
            wbSummaryText = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            previewStack.Children.Add(wbSummaryText);
            // The row list scrolls once it is taller than 155 pixels, so long supplies do not
            // stretch the card.
            ScrollViewer previewScroll = new ScrollViewer { MaxHeight = 155, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            wbPreviewRowsStack = new StackPanel();
            previewScroll.Content = wbPreviewRowsStack;
            previewStack.Children.Add(previewScroll);
            wbPreviewCard.Child = previewStack;
            heroStack.Children.Add(wbPreviewCard);

            // Checkboxes & Date Picker Row
            Grid prefsGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            prefsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            prefsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            prefsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            prefsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The label has no Grid.Column set, so it sits in column 0, which is auto-sized.
            // Column 2 is a 12px spacer before the checkbox.
            prefsGrid.Children.Add(new TextBlock { Text = "Дата ТН:", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#3A3A3C"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            wbDatePicker = new DatePicker
            {
                SelectedDate = DateTime.Today,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12
            };
            Grid.SetColumn(wbDatePicker, 1);
            prefsGrid.Children.Add(wbDatePicker);

            wbPickingListCheck = new CheckBox
            {
                Content = "📋 + Лист сборки",
                IsChecked = wbProfile.CreatePickingList,
                FontSize = 12, Foreground = GetBrush("#3A3A3C"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Создаст рядом отдельный удобный файл Лист сборки со стикерами и артикулами"
            };
            // Every click writes the new value into the profile and saves it right away, so the
            // choice persists without a separate save step.
            wbPickingListCheck.Click += delegate { wbProfile.CreatePickingList = (wbPickingListCheck.IsChecked == true); WaybillEngine.SaveProfile(wbProfile); };
            Grid.SetColumn(wbPickingListCheck, 3);
            prefsGrid.Children.Add(wbPickingListCheck);

            heroStack.Children.Add(prefsGrid);

            // Export Buttons
            Grid exportGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button saveOpenBtn = CreateSolidActionButton("💾  Создать и открыть", "#34C759", Brushes.White);
            // Both export buttons call the same routine; the flag selects between saving and
            // opening the file (false) and printing directly (true).
            saveOpenBtn.Click += delegate { RunWaybillExport(false); };
            Grid.SetColumn(saveOpenBtn, 0);
            exportGrid.Children.Add(saveOpenBtn);

            Button printBtn = CreateSolidActionButton("🖨  Сразу на печать", "#007AFF", Brushes.White);
            printBtn.Click += delegate { RunWaybillExport(true); };
            Grid.SetColumn(printBtn, 2);
            exportGrid.Children.Add(printBtn);

            heroStack.Children.Add(exportGrid);
            heroCard.Child = heroStack;
            container.Children.Add(heroCard);

            // Profile & Settings Collapsible Card
            Border settingsCard = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1)
            };
            StackPanel profStack = new StackPanel();

            // Settings start expanded when the sender UNP or sender info is blank or whitespace,
            // so a profile missing these fields is shown open.
            bool mustOpenSettings = string.IsNullOrWhiteSpace(wbProfile.SenderUnp) || string.IsNullOrWhiteSpace(wbProfile.SenderInfo);
            Button settingsToggleBtn = new Button
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = Cursors.Hand, Padding = new Thickness(0)
            };
            Grid toggleGrid = new Grid();
            toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toggleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            toggleGrid.Children.Add(new TextBlock { Text = "⚙️  Реквизиты и правила группировки", FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E") });
            // The chevron text is set from the same flag as the body's visibility, so the two
            // agree from the start.
            wbSettingsChevron = new TextBlock { Text = mustOpenSettings ? "▲ Свернуть" : "▼ Настроить", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#007AFF"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(wbSettingsChevron, 1);
            toggleGrid.Children.Add(wbSettingsChevron);
            settingsToggleBtn.Content = toggleGrid;
            profStack.Children.Add(settingsToggleBtn);

            wbSettingsBody = new StackPanel
            {
                Visibility = mustOpenSettings ? Visibility.Visible : Visibility.Collapsed,
                Margin = new Thickness(0, 12, 0, 0)
            };
            
            settingsToggleBtn.Click += delegate {
                // The new state comes from the body's current visibility, not from a stored flag,
                // so the toggle always stays in sync with what is shown.
                bool opening = (wbSettingsBody.Visibility != Visibility.Visible);
                wbSettingsBody.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
                wbSettingsChevron.Text = opening ? "▲ Свернуть" : "▼ Настроить";
            };

            // The settings fields are built into the body before it is added to the card.
            BuildWaybillSettingsBody(wbSettingsBody);
            profStack.Children.Add(wbSettingsBody);
            settingsCard.Child = profStack;
            container.Children.Add(settingsCard);
        }
    }
}
