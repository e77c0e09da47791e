/*
 * Builds the WPF cards on the main window's dashboard entirely in code: the certificate card,
 * portal cards, the diagnostics card and the first-run setup card, plus the row helpers they
 * share. Each builder nests Border, StackPanel and two-column Grid elements and gets colours from
 * GetBrush. Click handlers call SystemDiagnoser and ComponentInstaller. Work that may run off the
 * UI thread is sent back through Dispatcher.Invoke before any control is touched. Status controls
 * are handed to callers through out parameters or stored in the window's status and dot fields, so
 * that later refreshes can update them in place.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GovPortalsApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the certificate card from the given list. An empty list shows either an install
        /// panel or an insert-the-token hint, depending on whether Avest is detected. A non-empty
        /// list shows one block per certificate. certs must not be null, because certs.Count is
        /// read before anything else.
        /// </summary>
        private void RenderCertificateCard(List<CertInfo> certs)
        {
            // Clearing first makes each call replace the previous card rather than stacking a new
            // one under it. Controls and closures from the old card are simply dropped.
            certCardsContainer.Children.Clear();

            Border card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16),
                BorderBrush = GetBrush("#E5E5EA"),
                BorderThickness = new Thickness(1)
            };

            StackPanel sp = new StackPanel();
            
            TextBlock title = new TextBlock
            {
                Text = "🔑  Подключенный ключ ЭЦП (USB)",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = GetBrush("#1C1C1E"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            sp.Children.Add(title);

            if (certs.Count == 0)
            {
                bool avestExists = SystemDiagnoser.IsAvestInstalled();
                if (!avestExists)
                {
                    // Install panel, built only when IsAvestInstalled is false at render time.
                    Border warnBox = new Border
                    {
                        Background = GetBrush("#FFFBEB"),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(14),
                        BorderBrush = GetBrush("#FDE68A"),
                        BorderThickness = new Thickness(1)
                    };

                    StackPanel warnSp = new StackPanel();
                    
                    TextBlock warnTitle = new TextBlock
                    {
                        Text = "⚠️  На этом ПК не настроена ЭЦП (ПО ГосСУОК)",
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = GetBrush("#B45309"),
                        Margin = new Thickness(0, 0, 0, 4)
                    };
                    warnSp.Children.Add(warnTitle);

                    TextBlock warnDesc = new TextBlock
                    {
                        Text = "Криптопровайдер Avest CSP не обнаружен. Без него система не может прочитать USB-ключ и зайти на госпорталы.",
                        FontSize = 11,
                        Foreground = GetBrush("#78350F"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 10)
                    };
                    warnSp.Children.Add(warnDesc);

                    // The progress bar and status label start collapsed and are only made visible
                    // once the install button is pressed.
                    ProgressBar progressBar = new ProgressBar
                    {
                        Height = 6,
                        Minimum = 0,
                        Maximum = 100,
                        Value = 0,
                        Visibility = Visibility.Collapsed,
                        Margin = new Thickness(0, 0, 0, 8),
                        Foreground = GetBrush("#007AFF")
                    };
                    warnSp.Children.Add(progressBar);

                    TextBlock statusLabel = new TextBlock
                    {
                        Text = "",
                        FontSize = 11,
                        Foreground = GetBrush("#007AFF"),
                        FontWeight = FontWeights.Medium,
                        Visibility = Visibility.Collapsed,
                        Margin = new Thickness(0, 0, 0, 8)
                    };
                    warnSp.Children.Add(statusLabel);

                    // The variable is declared and set to null before it is assigned. This lets
                    // the click delegate capture btnInstall and disable or relabel its own button.
                    // By the time any click runs, the assignment on this line has completed.
                    Button btnInstall = null;
                    btnInstall = CreateIOSButton("📥  Скачать и установить ПО ГосСУОК (38 МБ)", "#007AFF", delegate
                    {
                        // Once Avest is installed, a press only checks the installation.
                        if (SystemDiagnoser.IsAvestInstalled())
                        {
                            statusLabel.Visibility = Visibility.Visible;
                            statusLabel.Text = "✓ ПО ГосСУОК установлено";
                            RefreshStatuses();
                            return;
                        }
                        // The button is disabled for the length of the download so a second press
                        // cannot start a parallel install. Only the completion callback enables it
                        // again.
                        btnInstall.IsEnabled = false;
                        progressBar.Visibility = Visibility.Visible;
                        statusLabel.Visibility = Visibility.Visible;
                        statusLabel.Text = "Подключение к nces.by...";

                        // Both callbacks may be raised from whichever thread the installer uses.
                        // Each one therefore wraps its work in Dispatcher.Invoke, because WPF
                        // controls may only be changed on the thread that created them.
                        ComponentInstaller.DownloadAndInstallGossuok(
                            delegate(string status, int pct)
                            {
                                this.Dispatcher.Invoke(delegate
                                {
                                    // pct goes straight into Value, so it is expected in the 0–100
                                    // range set on the bar. WPF clamps values outside that range
                                    // to Minimum or Maximum.
                                    progressBar.Value = pct;
                                    statusLabel.Text = status;
                                });
                            },
                            delegate(bool success, string msg)
                            {
                                this.Dispatcher.Invoke(delegate
                                {
                                    // The button is re-enabled on both success and failure, so the
                                    // user can always retry or re-check.
                                    btnInstall.IsEnabled = true;
                                    if (success)
                                    {
                                        // After a success the same button stays in place with a
                                        // new caption. Pressing it checks the installation, or
                                        // starts the installer again while Avest is missing.
                                        btnInstall.Content = "🔄  Проверить установку";
                                        statusLabel.Text = "✓ " + msg;
                                        statusLabel.Foreground = GetBrush("#34C759");
                                        RefreshStatuses();
                                    }
                                    else
                                    {
                                        // On failure only the label changes. The caption is left
                                        // as it was, so another press runs the download again.
                                        statusLabel.Text = "⚠️ " + msg;
                                        statusLabel.Foreground = GetBrush("#FF3B30");
                                    }
                                });
                            });
                    });

                    warnSp.Children.Add(btnInstall);
                    warnBox.Child = warnSp;
                    sp.Children.Add(warnBox);
                }
                else
                {
                    // Avest is present but the list is empty, so the message asks the user to
                    // insert the token instead of offering an install.
                    Border inBox = new Border
                    {
                        Background = GetBrush("#FFF8EB"),
                        CornerRadius = new CornerRadius(10),
                        Padding = new Thickness(12),
                        BorderBrush = GetBrush("#FFE0B2"),
                        BorderThickness = new Thickness(1)
                    };

                    TextBlock shortMsg = new TextBlock
                    {
                        Text = "⚠️ Вставьте USB-токен Avest в компьютер\nКлюч не обнаружен в USB-порте (криптопровайдер Avest активен ✓).",
                        FontSize = 12,
                        FontWeight = FontWeights.Medium,
                        Foreground = GetBrush("#D97706"),
                        TextWrapping = TextWrapping.Wrap
                    };
                    inBox.Child = shortMsg;
                    sp.Children.Add(inBox);
                }
            }
            else
            {
                // One block per certificate, in list order. A divider goes before every block
                // except the first, so three certificates produce two dividers.
                for (int i = 0; i < certs.Count; i++)
                {
                    CertInfo c = certs[i];
                    if (i > 0)
                    {
                        Rectangle divider = new Rectangle
                        {
                            Height = 1,
                            Fill = GetBrush("#E5E5EA"),
                            Margin = new Thickness(0, 10, 0, 10)
                        };
                        sp.Children.Add(divider);
                    }

                    StackPanel item = new StackPanel();
                    
                    Grid topGrid = new Grid();
                    // The star column takes all width left over after the auto column sizes itself
                    // to the badge. The name therefore wraps instead of pushing the badge out of
                    // view.
                    topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    string typeIconStr = c.IsCompany ? "🏢 " : "👤 ";
                    TextBlock nameTxt = new TextBlock
                    {
                        Text = typeIconStr + c.OrgName,
                        FontSize = 14,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = GetBrush("#1C1C1E"),
                        TextWrapping = TextWrapping.Wrap
                    };

                    // The badge colour and text depend only on IsValid. The warning banners
                    // further down depend only on DaysRemaining. The two fields are read
                    // independently and are not reconciled here.
                    Border badgeBorder = new Border
                    {
                        Background = c.IsValid ? GetBrush("#E8F9EE") : GetBrush("#FDE8E8"),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 2, 8, 2),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    
                    TextBlock badgeTxt = new TextBlock
                    {
                        Text = c.IsValid ? "Осталось " + c.DaysRemaining + " дн." : "Просрочен",
                        FontSize = 11,
                        FontWeight = FontWeights.Bold,
                        Foreground = c.IsValid ? GetBrush("#16A34A") : GetBrush("#DC2626")
                    };
                    badgeBorder.Child = badgeTxt;

                    Grid.SetColumn(nameTxt, 0);
                    Grid.SetColumn(badgeBorder, 1);
                    topGrid.Children.Add(nameTxt);
                    topGrid.Children.Add(badgeBorder);
                    item.Children.Add(topGrid);

                    // The holder line is skipped when PersonName is empty or already appears
                    // inside OrgName, which avoids printing the same name twice. OrgName must be
                    // non-null whenever PersonName is set, since Contains is called on it.
                    if (!string.IsNullOrEmpty(c.PersonName) && !c.OrgName.Contains(c.PersonName))
                    {
                        string role = c.IsCompany ? "Директор: " : "Владелец: ";
                        TextBlock personTxt = new TextBlock
                        {
                            Text = role + c.PersonName,
                            FontSize = 12,
                            Foreground = GetBrush("#636366"),
                            Margin = new Thickness(20, 2, 0, 2)
                        };
                        item.Children.Add(personTxt);
                    }

                    // The custom format gives a two-digit day, two-digit month and four-digit year
                    // separated by dots, independent of the culture's date pattern.
                    TextBlock timeTxt = new TextBlock
                    {
                        Text = "📅 Действителен до: " + c.ValidTo.ToString("dd.MM.yyyy"),
                        FontSize = 12,
                        Foreground = GetBrush("#8E8E93"),
                        Margin = new Thickness(20, 2, 0, 0)
                    };
                    item.Children.Add(timeTxt);

                    // The banner tiers are: DaysRemaining at or below 0 gets the expired banner, 1
                    // to 30 gets the renewal reminder, and anything above 30 gets no banner. For
                    // example, 12 days falls in the second branch and the reminder text reads 12.
                    if (c.DaysRemaining <= 0)
                    {
                        Border expBanner = new Border
                        {
                            Background = GetBrush("#FDE8E8"),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 6, 10, 6),
                            Margin = new Thickness(0, 8, 0, 0)
                        };
                        TextBlock expTxt = new TextBlock
                        {
                            Text = "🔴 Срок действия ЭЦП истек! Вход на порталы невозможен. Продлите ключ в РУЦ ГосСУОК (nces.by).",
                            FontSize = 11,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = GetBrush("#DC2626"),
                            TextWrapping = TextWrapping.Wrap
                        };
                        expBanner.Child = expTxt;
                        item.Children.Add(expBanner);
                    }
                    else if (c.DaysRemaining <= 30)
                    {
                        Border remBanner = new Border
                        {
                            Background = GetBrush("#FFF8EB"),
                            CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 6, 10, 6),
                            Margin = new Thickness(0, 8, 0, 0)
                        };
                        TextBlock remTxt = new TextBlock
                        {
                            Text = "⚠️ До окончания действия ЭЦП осталось " + c.DaysRemaining + " дн.! Пора продлевать сертификат в РУЦ ГосСУОК.",
                            FontSize = 11,
                            FontWeight = FontWeights.SemiBold,
                            Foreground = GetBrush("#D97706"),
                            TextWrapping = TextWrapping.Wrap
                        };
                        remBanner.Child = remTxt;
                        item.Children.Add(remBanner);
                    }

                    sp.Children.Add(item);
                }
            }

            // The card is attached to the container only after all children are built. An empty
            // list still produces a card, with the title plus one of the two notice boxes.
            card.Child = sp;
            certCardsContainer.Children.Add(card);
        }

        /// <summary>
        /// Builds one portal card: a heading with a status indicator, a wrapped description and an
        /// action button. The indicator's TextBlock and Ellipse are returned through out parameters
        /// so the caller can recolour and reword them after the card is on screen. The card itself
        /// holds no reference to them.
        /// </summary>
        private Border CreatePortalCard(string heading, string desc, string btnText, string btnColor, Action onClick, out TextBlock statusOnline, out Ellipse dotOnline)
        {
            Border card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"),
                BorderThickness = new Thickness(1)
            };

            StackPanel sp = new StackPanel();

            Grid topRow = new Grid();
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock h = new TextBlock
            {
                Text = heading,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#1C1C1E"),
                VerticalAlignment = VerticalAlignment.Center
            };

            StackPanel statusSp = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            // The dot and label both start grey, with placeholder text, until the caller sets a
            // real state.
            dotOnline = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = GetBrush("#8E8E93"),
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            statusOnline = new TextBlock
            {
                Text = "проверка...",
                FontSize = 11,
                FontWeight = FontWeights.Medium,
                Foreground = GetBrush("#8E8E93"),
                VerticalAlignment = VerticalAlignment.Center
            };

            statusSp.Children.Add(dotOnline);
            statusSp.Children.Add(statusOnline);

            Grid.SetColumn(h, 0);
            Grid.SetColumn(statusSp, 1);
            topRow.Children.Add(h);
            topRow.Children.Add(statusSp);

            TextBlock d = new TextBlock
            {
                Text = desc,
                FontSize = 12,
                Foreground = GetBrush("#636366"),
                Margin = new Thickness(0, 4, 0, 14),
                TextWrapping = TextWrapping.Wrap
            };

            // CreateIOSButton receives onClick directly. Whatever the caller passes is what runs
            // on each click.
            Button btn = CreateIOSButton(btnText, btnColor, onClick);

            sp.Children.Add(topRow);
            sp.Children.Add(d);
            sp.Children.Add(btn);
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// Builds the diagnostics card: a header with a refresh button, four status rows and a row
        /// of two action buttons.
        /// </summary>
        private Border CreateDiagnosticsCard()
        {
            Border card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"),
                BorderThickness = new Thickness(1)
            };

            StackPanel sp = new StackPanel();

            Grid headGrid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock head = new TextBlock
            {
                Text = "⚙️  Диагностика системы",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#1C1C1E"),
                VerticalAlignment = VerticalAlignment.Center
            };

            Button btnRefresh = new Button
            {
                Content = "🔄 Обновить",
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = GetBrush("#007AFF"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The refresh runs synchronously on the UI thread, and the toast follows once
            // RefreshStatuses has returned.
            btnRefresh.Click += delegate(object sender, RoutedEventArgs e)
            {
                RefreshStatuses();
                ShowToast("✓ Статусы обновлены");
            };

            Grid.SetColumn(head, 0);
            Grid.SetColumn(btnRefresh, 1);
            headGrid.Children.Add(head);
            headGrid.Children.Add(btnRefresh);

            sp.Children.Add(headGrid);

            // The status and dot fields are assigned from these out parameters. Each time this
            // method runs they are repointed at the new card's rows, so they always refer to the
            // most recently built diagnostics card.
            sp.Children.Add(CreateStatusRow("Служба NTClient (МНС):", out this.statusNTClient, out this.dotNTClient));
            sp.Children.Add(CreateStatusRow("Шлюз AvTunProxy (ФСЗН):", out this.statusAvTun, out this.dotAvTun));
            sp.Children.Add(CreateStatusRow("Сетевой туннель PAC:", out this.statusPac, out this.dotPac));
            sp.Children.Add(CreateStatusRow("Файл hosts (госдомены):", out this.statusHosts, out this.dotHosts));

            Grid actionGrid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            // The three columns are 3*, a fixed 10 px gap, and 2*. With 510 px available, 500 px
            // is split 300 to the repair button and 200 to the report button. Column 1 is left
            // empty as spacing.
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            Button autoRepairBtn = CreateIOSButton("⚡  Исправить всё", "#FF9500", delegate
            {
                // The NTClient row is updated to an in-progress state right away, before the
                // background work starts, so the press gives visible feedback.
                this.statusNTClient.Text = "Перезапуск и проверка...";
                this.dotNTClient.Fill = GetBrush("#FF9500");

                // RepairAll runs on a thread-pool thread so the window stays responsive. Only the
                // follow-up UI work is sent back through Dispatcher.Invoke.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate
                {
                    SystemDiagnoser.RepairAll();
                    this.Dispatcher.Invoke(delegate
                    {
                        RefreshStatuses();
                        ShowToast("✓ Службы перезапущены, порт проверен, туннель активен!");
                    });
                });
            });

            Button fullReportBtn = CreateIOSButton("🔍  Отчет", "#8E8E93", delegate
            {
                ShowDetailedReportWindow();
            });

            Grid.SetColumn(autoRepairBtn, 0);
            Grid.SetColumn(fullReportBtn, 2);
            actionGrid.Children.Add(autoRepairBtn);
            actionGrid.Children.Add(fullReportBtn);

            sp.Children.Add(actionGrid);
            card.Child = sp;
            return card;
        }

        /// <summary>
        /// Builds the setup card with three steps. Each step's installed state is read once, while
        /// the card is being built, and is captured by that step's click delegate. The card does
        /// not change after an install. It shows new state only when it is built again.
        /// </summary>
        private Border CreateFirstRunWizardCard()
        {
            Border card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"),
                BorderThickness = new Thickness(1)
            };

            StackPanel sp = new StackPanel();
            TextBlock title = new TextBlock
            {
                Text = "📦  Мастер настройки для нового ПК",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#1C1C1E"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            TextBlock desc = new TextBlock
            {
                Text = "Если компьютер чистый и программы еще не установлены:",
                FontSize = 12,
                Foreground = GetBrush("#636366"),
                Margin = new Thickness(0, 0, 0, 10)
            };

            sp.Children.Add(title);
            sp.Children.Add(desc);

            // avestOk and avestBusy are locals captured by the step-1 delegate. avestBusy lives as
            // long as the delegate and blocks a second download while one is running. It is reset
            // on the UI thread when the install finishes.
            bool avestOk = SystemDiagnoser.IsAvestInstalled();
            bool avestBusy = false;
            sp.Children.Add(CreateWizardStep("1. ПО «Авест» (ГосСУОК):", avestOk ? "Установлено ✓" : "Скачать и установить (38 МБ)", avestOk, delegate
            {
                // The button stays clickable when the step is already done or still running, so
                // the delegate has to return early itself.
                if (avestOk || avestBusy) return;
                avestBusy = true;
                ShowToast("📥 Загрузка ПО ГосСУОК с официального сервера nces.by...");
                // The progress callback is empty, so this step reports only through toasts at the
                // start and the end.
                ComponentInstaller.DownloadAndInstallGossuok(delegate(string s, int p) {}, delegate(bool ok, string m)
                {
                    this.Dispatcher.Invoke(delegate
                    {
                        avestBusy = false;
                        ShowToast(ok ? "✓ " + m : "⚠️ " + m);
                        RefreshStatuses();
                    });
                });
            }));

            string ntVer = SystemDiagnoser.GetNTClientVersion();
            // The step counts as installed whenever GetNTClientVersion returns anything other than
            // that exact string. A version string is shown as-is, followed by a check mark.
            bool ntInstalled = (ntVer != "Не установлена");
            // A local installer is searched for only when the step is not installed. The result
            // picks between two behaviours: launching the local file or opening the site.
            string localNT = !ntInstalled ? ComponentInstaller.FindLocalNTClientInstaller() : null;
            string ntActionTxt = ntInstalled ? (ntVer + " ✓") : (localNT != null ? "Запустить с диска ⚡" : "Инструкция и сайт НЦЭУ");

            sp.Children.Add(CreateWizardStep("2. NTClientSoftware (МНС):", ntActionTxt, ntInstalled, delegate
            {
                if (ntInstalled) return;
                if (localNT != null)
                {
                    try
                    {
                        // The file is launched only after IsTrustedSigned accepts it. The
                        // signature check and Process.Start share one try block, so exceptions
                        // from either end up in the error toast.
                        if (!ComponentInstaller.IsTrustedSigned(localNT))
                        {
                            ShowToast("⚠️ Установщик " + System.IO.Path.GetFileName(localNT) + " не подписан доверенным издателем, запуск отменён.");
                            return;
                        }
                        System.Diagnostics.Process.Start(localNT);
                        ShowToast("⚡ Запуск найденного установщика: " + System.IO.Path.GetFileName(localNT));
                    }
                    catch (Exception ex)
                    {
                        ShowToast("Ошибка запуска: " + ex.Message);
                    }
                }
                else
                {
                    // With no local installer, the user is sent to the download page and a toast
                    // explains the next step.
                    OpenBrowser("https://nces.by/service/po/");
                    ShowToast("🌐 Открыт сайт НЦЭУ. Для загрузки укажите телефон для получения СМС.");
                }
            }));

            string avVer = SystemDiagnoser.GetAvTunProxyVersion();
            bool avInstalled = (avVer != "Не установлена");
            // Step 3 follows the same pattern as step 1, but without a busy flag. A press only
            // returns early when the step was already installed at build time.
            sp.Children.Add(CreateWizardStep("3. AvTunProxy (ФСЗН):", avInstalled ? (avVer + " ✓") : "Скачать и установить (8 МБ)", avInstalled, delegate
            {
                if (avInstalled) return;
                ShowToast("📥 Загрузка AvTunProxy с avtunproxy.by...");
                ComponentInstaller.DownloadAndInstallAvTunProxy(delegate(string s, int p) {}, delegate(bool ok, string m)
                {
                    this.Dispatcher.Invoke(delegate
                    {
                        ShowToast(ok ? "✓ " + m : "⚠️ " + m);
                        RefreshStatuses();
                    });
                });
            }));

            card.Child = sp;
            return card;
        }

        /// <summary>
        /// Builds one label-and-action row. isOk changes only the button's colour and cursor. The
        /// button stays enabled and clickable, so each onClick has to decide for itself whether to
        /// do anything.
        /// </summary>
        private Grid CreateWizardStep(string label, string actionText, bool isOk, Action onClick)
        {
            Grid g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock lbl = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Foreground = GetBrush("#3A3A3C"),
                VerticalAlignment = VerticalAlignment.Center
            };

            Button act = new Button
            {
                Content = actionText,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = isOk ? GetBrush("#34C759") : GetBrush("#007AFF"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = isOk ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A null onClick leaves the button with no click handler.
            if (onClick != null)
            {
                act.Click += delegate(object sender, RoutedEventArgs e)
                {
                    onClick();
                };
            }

            Grid.SetColumn(lbl, 0);
            Grid.SetColumn(act, 1);
            g.Children.Add(lbl);
            g.Children.Add(act);

            return g;
        }

        /// <summary>
        /// Builds one status row and returns its value text and dot through out parameters, so the
        /// caller can keep references and update them later.
        /// </summary>
        private Grid CreateStatusRow(string label, out TextBlock textVal, out Ellipse dot)
        {
            Grid row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock lbl = new TextBlock
            {
                Text = label,
                FontSize = 13,
                Foreground = GetBrush("#3A3A3C")
            };

            StackPanel statusSp = new StackPanel { Orientation = Orientation.Horizontal };
            // The dot starts green even though the text says a check is in progress. The correct
            // colour has to be set by whoever later updates the row through these references.
            dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = GetBrush("#34C759"),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            textVal = new TextBlock
            {
                Text = "Проверка...",
                FontSize = 13,
                FontWeight = FontWeights.Medium,
                Foreground = GetBrush("#3A3A3C")
            };

            statusSp.Children.Add(dot);
            statusSp.Children.Add(textVal);

            Grid.SetColumn(lbl, 0);
            Grid.SetColumn(statusSp, 1);
            
            row.Children.Add(lbl);
            row.Children.Add(statusSp);
            return row;
        }
    }
}
