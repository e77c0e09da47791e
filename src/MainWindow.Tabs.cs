/*
 * Builds and runs part of the main window's tabbed interface: templated button factories, a
 * segmented tab switcher, a key registry tab, a counterparty lookup card and a reachability check
 * for several web portals. Each slow operation (the certificate scan and merge, the lookup by
 * number, each HTTP request) runs on a thread-pool thread and posts its result back with
 * Dispatcher.BeginInvoke, because WPF elements may only be touched on the UI thread. The builders
 * store key controls in fields (registrySummaryText, registryListContainer, unpInputBox,
 * unpResultCard, unpResultStack) that the later refresh and lookup callbacks read, so the build
 * methods have to run before those callbacks fire. SwitchTab ties the segment buttons to the
 * panels by index and starts a registry refresh when index 1 is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Net;
using System.Threading;

namespace GovPortalsApp
{
    public partial class MainWindow : Window
    {
        // ==========================================
        // ГЕНЕРАТОР ПОЛНОЦЕННЫХ НАТИВНЫХ IOS-КНОПОК
        // ==========================================
        private Button CreateIOSButton(string text, string hexColor, Action onClick)
        {
            // Creates a filled rounded button whose whole look comes from the code-built template
            // below. The caller gets it with the click already wired and may still override Height
            // and FontSize, as the registry and lookup cards do.
            Button btn = new Button
            {
                Content = text,
                Height = 42,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold, // iOS SF-style
                Foreground = Brushes.White,
                Background = GetBrush(hexColor),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // The template replaces the default chrome, so only what is added here is drawn: a
            // Border with the content centred inside it.
            ControlTemplate iosTemplate = new ControlTemplate(typeof(Button));
            
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            // The three triggers below target this element through their "btnBorder" argument. If
            // one name is changed without the other, the triggers no longer find their target.
            borderFactory.Name = "btnBorder";
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            // The TemplateBinding makes the border follow the button's Background, so setting
            // btn.Background, here from hexColor, repaints it without rebuilding the template.
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(12, 0, 12, 0));

            FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            borderFactory.AppendChild(contentFactory);
            iosTemplate.VisualTree = borderFactory;

            // Эффекты наведения, нажатия и неактивного состояния (прозрачность)
            Trigger mouseOverTrigger = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            // Opacity is lowered instead of the colour being changed, so the same template works
            // for any background passed in: 0.88 on hover, 0.72 when pressed and 0.45 when
            // disabled.
            mouseOverTrigger.Setters.Add(new Setter(Border.OpacityProperty, 0.88, "btnBorder"));
            iosTemplate.Triggers.Add(mouseOverTrigger);

            // When several triggers set the same property, the later trigger in the collection
            // wins. A pressed button, which is also hovered, therefore gets 0.72, not 0.88.
            Trigger pressedTrigger = new Trigger { Property = Button.IsPressedProperty, Value = true };
            pressedTrigger.Setters.Add(new Setter(Border.OpacityProperty, 0.72, "btnBorder"));
            iosTemplate.Triggers.Add(pressedTrigger);

            // CreateUnpCheckerCard toggles IsEnabled on its check button while a lookup runs, and
            // this trigger is what makes that busy state visible.
            Trigger disabledTrigger = new Trigger { Property = Button.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(Border.OpacityProperty, 0.45, "btnBorder"));
            iosTemplate.Triggers.Add(disabledTrigger);

            btn.Template = iosTemplate;
            // The handler ignores sender and args and only calls the supplied action, so a null
            // onClick would fail only at click time.
            btn.Click += (s, ev) => { onClick(); };
            
            return btn;
        }

        // Создание нативной сегментной кнопки iOS (SegmentedControl)
        private Button CreateSegmentButton(string title, int tabIndex)
        {
            // Segment buttons start transparent with dark text. SwitchTab then sets the real
            // selected and unselected colours and weights, so these first values last only until
            // the first switch.
            Button btn = new Button
            {
                Content = title,
                Height = 32,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#1C1C1E"),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Unlike CreateIOSButton, this template has no triggers. The only visual change comes
            // from SwitchTab writing Background, which reaches the Border through the
            // TemplateBinding.
            ControlTemplate segmentTemplate = new ControlTemplate(typeof(Button));
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            
            FrameworkElementFactory contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            
            borderFactory.AppendChild(contentFactory);
            segmentTemplate.VisualTree = borderFactory;
            btn.Template = segmentTemplate;

            // tabIndex is captured per button, so each segment always switches to the index it was
            // created with. That index must match the button's position in the array used in
            // SwitchTab.
            btn.Click += (s, e) => { SwitchTab(tabIndex); };
            return btn;
        }

        // Переключение слайдов вкладок
        private void SwitchTab(int index)
        {
            // Exactly one panel becomes visible for indices 0 to 4. Any other index collapses all
            // of them and leaves every segment unselected.
            tabPortalsPanel.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            tabRegistryPanel.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
            tabToolsPanel.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
            tabWaybillsPanel.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
            // Only the analytics panel is null-checked here, so it may be absent, while the other
            // four panels must already exist.
            if (tabAnalyticsPanel != null) tabAnalyticsPanel.Visibility = index == 4 ? Visibility.Visible : Visibility.Collapsed;

            // The array order decides which segment is highlighted for each index. For example,
            // index 3 makes segBtnWaybills white with blue bold text and leaves the other four
            // transparent with grey medium text.
            Button[] allSegBtns = { segBtnPortals, segBtnRegistry, segBtnTools, segBtnWaybills, segBtnAnalytics };
            for (int i = 0; i < allSegBtns.Length; i++)
            {
                bool isSelected = (i == index);
                allSegBtns[i].Background = isSelected ? Brushes.White : Brushes.Transparent;
                allSegBtns[i].Foreground = isSelected ? GetBrush("#007AFF") : GetBrush("#3A3A3C");
                allSegBtns[i].FontWeight = isSelected ? FontWeights.Bold : FontWeights.Medium;
            }

            // При переходе во вкладку Реестра обновляем список в фоне (быстро, без полного опроса хранилища),
            // полный опрос Windows CAPI выполняется кнопкой «🔄 Из Windows»
            if (index == 1) RefreshRegistryTab(false);
        }

        // ==========================================
        // ИНТЕРФЕЙС ВКЛАДКИ «РЕЕСТР КЛЮЧЕЙ» (РАСШИРЕННЫЙ)
        // ==========================================

        // Заполняет вкладку реестра ключей постоянным содержимым
        // (верхняя карточка с кнопками + контейнер под список ключей, наполняется динамически)
        private void BuildRegistryTab(StackPanel container)
        {
            // Карточка с кнопками
            Border topCard = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"),
                BorderThickness = new Thickness(1)
            };

            // ts stacks the title, the description, the live summary line and the two-button grid,
            // in that order.
            StackPanel ts = new StackPanel();
            ts.Children.Add(new TextBlock
            {
                Text = "🔑  Реестр всех ключей ЭЦП",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = GetBrush("#1C1C1E")
            });
            ts.Children.Add(new TextBlock
            {
                Text = "Помнит все компании и ИП, ключи которых когда-либо вставлялись в этот ПК. Следите за сроками продления, даже если флешка в столе.",
                FontSize = 12,
                Foreground = GetBrush("#636366"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 10)
            });

            // Сводная строка (обновляется динамически)
            registrySummaryText = new TextBlock
            {
                Text = "Загрузка реестра...",
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#007AFF"),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // registrySummaryText is kept in a field so RefreshRegistryTab can rewrite its text
            // later. Until the first refresh finishes, it shows the loading placeholder.
            ts.Children.Add(registrySummaryText);

            // Two equal star columns hold the buttons and a fixed 8-pixel column between them is
            // the gap, which is why the buttons go to columns 0 and 2.
            Grid btnGrid = new Grid();
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            btnGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button refreshWinBtn = CreateIOSButton("🔄 Из Windows", "#007AFF", () =>
            {
                // Passing true requests the full store scan. Of the two callers in this code, this
                // button is the one that passes true; SwitchTab passes false.
                RefreshRegistryTab(true);
            });
            refreshWinBtn.Height = 36;
            refreshWinBtn.FontSize = 12;

            Button summaryBtn = CreateIOSButton("📋 Сводка сроков", "#34C759", () =>
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // The summary text is built from CertRegistryManager.LoadRegistry, not from the
                // cards currently on screen. An empty list stops with a hint toast and nothing is
                // copied.
                List<CertInfo> reg = CertRegistryManager.LoadRegistry();
                if (reg.Count == 0)
                {
                    ShowToast("Реестр пока пуст — вставьте ключ или нажмите «Из Windows»");
                    return;
                }
                sb.AppendLine("Реестр ключей ЭЦП (Jalrovel):");
                foreach (CertInfo c in reg)
                {
                    // Each entry becomes one line with the organisation, the person, the expiry
                    // date as dd.MM.yyyy and the days remaining. For example, a key with 40 days
                    // left ends its line in "(осталось 40 дн.)".
                    sb.AppendFormat("• {0} ({1}) — до {2} (осталось {3} дн.)\r\n",
                        c.OrgName, c.PersonName, c.ValidTo.ToString("dd.MM.yyyy"), c.DaysRemaining);
                }
                // Clipboard.SetText can throw when another process holds the clipboard, so a
                // failure only produces a toast and does not escape the click handler.
                try { Clipboard.SetText(sb.ToString()); ShowToast("✓ Сводка скопирована в буфер обмена"); }
                catch { ShowToast("Не удалось скопировать в буфер"); }
            });
            summaryBtn.Height = 36;
            summaryBtn.FontSize = 12;

            Grid.SetColumn(refreshWinBtn, 0);
            Grid.SetColumn(summaryBtn, 2);
            btnGrid.Children.Add(refreshWinBtn);
            btnGrid.Children.Add(summaryBtn);
            ts.Children.Add(btnGrid);

            topCard.Child = ts;
            container.Children.Add(topCard);

            // Контейнер под список ключей (заполняется динамически при открытии вкладки)
            registryListContainer = new StackPanel();
            // RefreshRegistryTab clears and refills this field. It is created empty so the tab can
            // be shown before any data arrives.
            container.Children.Add(registryListContainer);
        }

        // Основная логика наполнения/обновления вкладки «🔑 Реестр ключей ЭЦП»
        // scanAllWindowsStore = true  → полный опрос всех сертификатов Windows (CAPI) с диска
        // scanAllWindowsStore = false → быстрый показ из локальной базы + USB (без опроса хранилища)
        private void RefreshRegistryTab(bool scanAllWindowsStore)
        {
            // The scan and the merge run off the UI thread and only the finished list is handed to
            // the dispatcher, so the window keeps responding during a full store scan.
            ThreadPool.QueueUserWorkItem(delegate
            {
                // The flag is inverted before the call: SwitchTab's false becomes true here, and
                // the button's true becomes false.
                List<CertInfo> winCerts = SystemDiagnoser.GetAllGovCertificates(!scanAllWindowsStore);
                // Everything below works on the list returned by
                // CertRegistryManager.MergeAndGetAll, not on winCerts directly.
                List<CertInfo> merged = CertRegistryManager.MergeAndGetAll(winCerts);

                Dispatcher.BeginInvoke(new Action(delegate
                {
                    // Guards against a refresh landing before BuildRegistryTab has created the two
                    // fields, for example if SwitchTab(1) runs first. The results are then
                    // dropped.
                    if (registryListContainer == null || registrySummaryText == null) return;
                    // Clearing first means each refresh rebuilds the whole list, so overlapping
                    // refreshes cannot stack duplicate cards. Whichever callback runs last decides
                    // what is shown.
                    registryListContainer.Children.Clear();

                    int connectedCount = 0, expiringCount = 0;
                    foreach (var c in merged)
                    {
                        if (c.IsPhysicallyConnected) connectedCount++;
                        // The expiring count uses DaysRemaining alone, not IsValid. For example,
                        // keys with 10, 31 and -5 days remaining give an expiring count of 2.
                        if (c.DaysRemaining <= 30) expiringCount++;
                    }
                    registrySummaryText.Text = string.Format("Всего в базе: {0}  •  В USB сейчас: {1}  •  Истекает ≤30 дн.: {2}",
                        merged.Count, connectedCount, expiringCount);
                    // The toast appears only after the full scan, so the refresh on a tab switch
                    // stays silent.
                    if (scanAllWindowsStore) ShowToast("✓ Ключи подтянуты из хранилища Windows");

                    // With an empty result, the summary still shows the zero counts and a hint
                    // card takes the list's place. The return skips the card loop.
                    if (merged.Count == 0)
                    {
                        Border emptyHintCard = new Border
                        {
                            Background = Brushes.White, CornerRadius = new CornerRadius(14), Padding = new Thickness(16),
                            BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1)
                        };
                        emptyHintCard.Child = new TextBlock
                        {
                            Text = "В базе пока нет ни одного ключа.\nВставьте USB-токен Avest или нажмите «🔄 Из Windows», чтобы подтянуть уже установленные на этом ПК сертификаты.",
                            FontSize = 12, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap
                        };
                        registryListContainer.Children.Add(emptyHintCard);
                        return;
                    }

                    foreach (CertInfo c in merged)
                    {
                        // An invalid key is red whatever its days. A valid key with 30 days or
                        // fewer is amber, and any other valid key is green. For example, a valid
                        // key with 12 days gets an amber badge reading "12 дн.", and an invalid
                        // one gets a red "Просрочен".
                        string statusBgHex = !c.IsValid ? "#FDE8E8" : (c.DaysRemaining <= 30 ? "#FFF8EB" : "#E8F9EE");
                        string statusFgHex = !c.IsValid ? "#DC2626" : (c.DaysRemaining <= 30 ? "#D97706" : "#16A34A");

                        // A green border marks keys reported as physically connected; every other
                        // key gets the neutral grey border.
                        Border certCard = new Border
                        {
                            Background = Brushes.White,
                            CornerRadius = new CornerRadius(14),
                            Padding = new Thickness(14),
                            Margin = new Thickness(0, 0, 0, 10),
                            BorderBrush = c.IsPhysicallyConnected ? GetBrush("#34C759") : GetBrush("#E5E5EA"),
                            BorderThickness = new Thickness(1)
                        };

                        StackPanel cs = new StackPanel();

                        // The star column lets the organisation name wrap and take the remaining
                        // width, while the Auto column keeps the badge at its natural size on the
                        // right.
                        Grid headerGrid = new Grid();
                        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                        // The prefix icon depends on IsCompany, so company entries and individual
                        // entries can be told apart at a glance.
                        TextBlock orgText = new TextBlock
                        {
                            Text = (c.IsCompany ? "🏢 " : "👤 ") + c.OrgName,
                            FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#1C1C1E"), TextWrapping = TextWrapping.Wrap
                        };

                        Border statusBadge = new Border
                        {
                            Background = GetBrush(statusBgHex),
                            CornerRadius = new CornerRadius(6),
                            Padding = new Thickness(8, 2, 8, 2),
                            VerticalAlignment = VerticalAlignment.Top,
                            Margin = new Thickness(8, 0, 0, 0)
                        };
                        statusBadge.Child = new TextBlock
                        {
                            Text = c.IsValid ? string.Format("{0} дн.", c.DaysRemaining) : "Просрочен",
                            FontSize = 11, FontWeight = FontWeights.Bold, Foreground = GetBrush(statusFgHex)
                        };

                        Grid.SetColumn(orgText, 0);
                        Grid.SetColumn(statusBadge, 1);
                        headerGrid.Children.Add(orgText);
                        headerGrid.Children.Add(statusBadge);
                        cs.Children.Add(headerGrid);

                        // The person line is added only when PersonName is non-empty, so cards
                        // without a name have no blank gap.
                        if (!String.IsNullOrEmpty(c.PersonName))
                        {
                            cs.Children.Add(new TextBlock
                            {
                                Text = c.PersonName, FontSize = 12, Foreground = GetBrush("#636366"), Margin = new Thickness(0, 3, 0, 0)
                            });
                        }

                        // The line combines the connection state with the expiry date as
                        // dd.MM.yyyy. Its colour follows the same IsPhysicallyConnected test as
                        // the card border.
                        string metaLine = string.Format("{0}  •  до {1}",
                            c.IsPhysicallyConnected ? "🟢 Подключен в USB" : "⚪ Сохранен в реестре",
                            c.ValidTo.ToString("dd.MM.yyyy"));
                        cs.Children.Add(new TextBlock
                        {
                            Text = metaLine, FontSize = 11,
                            Foreground = c.IsPhysicallyConnected ? GetBrush("#16A34A") : GetBrush("#8E8E93"),
                            Margin = new Thickness(0, 4, 0, 0)
                        });

                        certCard.Child = cs;
                        registryListContainer.Children.Add(certCard);
                    }
                }));
            });
        }

        // ==========================================
        // ПОЛНОФУНКЦИОНАЛЬНЫЙ ИНТЕРФЕЙС: ПРОВЕРКА УНП (ИНТЕГРАЦИЯ API)
        // ==========================================
        private Border CreateUnpCheckerCard()
        {
            // Builds the lookup card and assigns unpInputBox, unpResultCard and unpResultStack to
            // fields that the lookup closure reads each time it runs.
            Border container = new Border { 
                Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 14),
                BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1)
            };

            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "🔎  Проверка контрагента по УНП", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E") });
            stack.Children.Add(new TextBlock { Text = "Мгновенный запрос в официальную базу ГРП МНС РБ (статус, адрес, ИМНС):", FontSize = 12, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });

            Grid inputWrap = new Grid();
            inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            // The input takes the star column, followed by a 10-pixel gap and a fixed 130-pixel
            // column for the button.
            inputWrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

            Border inputBox = new Border { 
                Background = GetBrush("#F2F2F7"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
                BorderBrush = GetBrush("#D1D1D6"), BorderThickness = new Thickness(1)
            };
            // MaxLength caps the entry at 12 characters. runLookup hands the box text to
            // UnpChecker.Lookup as it stands.
            unpInputBox = new TextBox { FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#1C1C1E"), Background = Brushes.Transparent, BorderThickness = new Thickness(0), MaxLength = 12, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
            inputBox.Child = unpInputBox;

            // Кнопка запускает проверку (вынесена в замыкание, чтобы можно было повесить на Enter в поле ввода)
            Button checkBtn = null;
            // runLookup is created before checkBtn is assigned and reads the captured local, hence
            // the null checks. It also uses unpResultCard and unpResultStack, which are assigned
            // further down, so it works only because it runs after this method has returned.
            Action runLookup = delegate
            {
                // The text is read on the UI thread before the work is queued, since the worker
                // thread cannot touch the TextBox.
                string inputUnp = unpInputBox.Text;
                // The disabled button marks a lookup in progress, and the Enter handler checks
                // IsEnabled. Neither path can start a second lookup until the result callback
                // re-enables the button.
                if (checkBtn != null) checkBtn.IsEnabled = false;
                unpResultCard.Visibility = Visibility.Visible;
                unpResultStack.Children.Clear();
                unpResultStack.Children.Add(new TextBlock { Text = "⏳ Запрос в базу ГРП МНС...", FontSize = 12, Foreground = GetBrush("#8E8E93") });

                ThreadPool.QueueUserWorkItem(delegate
                {
                    // This runs on a pool thread. res is captured both by the dispatcher callback
                    // and by the copy button's closure created inside it.
                    UnpResult res = UnpChecker.Lookup(inputUnp);

                    Dispatcher.BeginInvoke(new Action(delegate
                    {
                        // The button is re-enabled before either outcome is rendered, so both
                        // failure and success end the busy state.
                        if (checkBtn != null) checkBtn.IsEnabled = true;
                        unpResultStack.Children.Clear();

                        if (!res.Success)
                        {
                            unpResultStack.Children.Add(new TextBlock { Text = "⚠️ " + res.ErrorMessage, FontSize = 12, FontWeight = FontWeights.Medium, Foreground = GetBrush("#FF3B30"), TextWrapping = TextWrapping.Wrap });
                        }
                        else
                        {
                            // The company counts as active if StatusCode is exactly "1" or the
                            // lowercased name contains the substring. A null StatusName is treated
                            // as empty, and then only the code decides.
                            bool isActive = (res.StatusCode == "1") || (res.StatusName ?? "").ToLower().Contains("действ");
                            Border statusBadge = new Border { Background = GetBrush(isActive ? "#E8F9EE" : "#FDE8E8"), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
                            // When StatusName is empty, the label falls back to fixed "unknown"
                            // text, but the colour still follows isActive.
                            statusBadge.Child = new TextBlock { Text = (isActive ? "🟢 " : "🔴 ") + (String.IsNullOrEmpty(res.StatusName) ? "Статус неизвестен" : res.StatusName), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = GetBrush(isActive ? "#16A34A" : "#DC2626") };
                            unpResultStack.Children.Add(statusBadge);

                            // ShortName is preferred, and FullName is used when ShortName is null
                            // or empty.
                            string shortLabel = !String.IsNullOrEmpty(res.ShortName) ? res.ShortName : res.FullName;
                            unpResultStack.Children.Add(new TextBlock { Text = shortLabel, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), TextWrapping = TextWrapping.Wrap });
                            if (!String.IsNullOrEmpty(res.Address))
                            {
                                unpResultStack.Children.Add(new TextBlock { Text = "📍 " + res.Address, FontSize = 12, Foreground = GetBrush("#3A3A3C"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
                            }
                            if (!String.IsNullOrEmpty(res.TaxOffice))
                            {
                                unpResultStack.Children.Add(new TextBlock { Text = "🏛️ " + res.TaxOffice, FontSize = 11, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                            }
                            // A liquidation date is shown only together with a registration date.
                            // If RegDate is empty, LiqDate is not displayed either.
                            if (!String.IsNullOrEmpty(res.RegDate))
                            {
                                string regDateInfo = "📅 Дата регистрации: " + res.RegDate + (String.IsNullOrEmpty(res.LiqDate) ? "" : "  •  Ликвидация: " + res.LiqDate);
                                unpResultStack.Children.Add(new TextBlock { Text = regDateInfo, FontSize = 11, Foreground = GetBrush("#8E8E93"), Margin = new Thickness(0, 3, 0, 8) });
                            }

                            // A new button is made for each successful result and captures that
                            // res. The report uses FullName rather than the short label and lists
                            // every field, even empty ones.
                            Button copyBtn = CreateIOSButton("📋 Скопировать реквизиты", "#EBF3FF", delegate {
                                string report = String.Format("{0}\r\nУНП: {1}\r\nАдрес: {2}\r\nСтатус: {3}\r\nИМНС: {4}", res.FullName, res.Unp, res.Address, res.StatusName, res.TaxOffice);
                                
                                try {
                                    Clipboard.SetText(report);
                                    ShowToast("✓ Реквизиты скопированы");
                                } catch { ShowToast("⚠️ Буфер обмена занят другой программой, реквизиты не скопированы"); }
                            });
                            // CreateIOSButton always sets white text, so the foreground is
                            // overridden here to keep it readable on the light fill.
                            copyBtn.Foreground = GetBrush("#007AFF");
                            copyBtn.Height = 34;
                            copyBtn.FontSize = 12;
                            unpResultStack.Children.Add(copyBtn);
                        }
                    }));
                });
            };

            checkBtn = CreateIOSButton("Проверить", "#007AFF", runLookup);
            checkBtn.Height = 38;
            checkBtn.FontSize = 13;

            // Запуск проверки по нажатию Enter в поле ввода УНП
            unpInputBox.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
                // Enter runs the same closure as the button, so both paths share the disable,
                // clear and result logic; while a lookup runs (button disabled) Enter is ignored.
                if (e.Key == System.Windows.Input.Key.Return && checkBtn.IsEnabled) runLookup();
            };

            Grid.SetColumn(inputBox, 0);
            Grid.SetColumn(checkBtn, 2);
            inputWrap.Children.Add(inputBox);
            inputWrap.Children.Add(checkBtn);
            stack.Children.Add(inputWrap);

            // The result card starts collapsed. runLookup makes it visible at the first check, and
            // it stays visible afterwards.
            unpResultCard = new Border { 
                Background = GetBrush("#F9F9FB"), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0),
                BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1), Visibility = Visibility.Collapsed 
            };
            unpResultStack = new StackPanel();
            unpResultCard.Child = unpResultStack;

            stack.Children.Add(unpResultCard);
            container.Child = stack;
            return container;
        }

        // ==========================================
        // ПРЯМОЙ МУЛЬТИ-ТЕСТ ЗА 3.5 СЕКУНДЫ: ПРОВЕРКА ДОСТУПНОСТИ ВСЕХ ПОРТАЛОВ
        // ==========================================
        private void CheckAllPortalsOnline()
        {
            // Each call queues its own pool work item, so the four checks run side by side and
            // each label updates in the order its request completes.
            CheckSinglePortal("https://lkfl.portal.nalog.gov.by/", statusPortalMNS, dotPortalMNS);
            CheckSinglePortal("http://portal2.ssf.gov.by/mainPage/", statusPortalFSZN, dotPortalFSZN);
            CheckSinglePortal("http://vat.gov.by/mainPage/", statusPortalVAT, dotPortalVAT);
            CheckSinglePortal("https://e-pasluga.by/", statusPortalEpasluga, dotPortalEpasluga);
        }

        private void CheckSinglePortal(string url, TextBlock tb, System.Windows.Shapes.Ellipse dot)
        {
            // If either target control is missing, the method returns without sending any request.
            if (tb == null || dot == null) return;

            ThreadPool.QueueUserWorkItem(delegate
            {
                // The stopwatch starts before the request is created, so the measured time
                // includes connection setup as well as the server's reply.
                Stopwatch sw = Stopwatch.StartNew();
                bool online = false;
                long ms = 0;

                try
                {
                    Program.ConfigureSafeTls();
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    // The 3500 ms timeout bounds the wait in GetResponse. A slower portal lands in
                    // a catch and is shown as failed.
                    req.Timeout = 3500;
                    req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64)";
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        sw.Stop();
                        ms = sw.ElapsedMilliseconds;
                        // Any status from 200 to 399 counts as online. ms is taken as soon as
                        // GetResponse returns, and the response body is never read.
                        online = ((int)resp.StatusCode >= 200 && (int)resp.StatusCode < 400);
                    }
                }
                catch (WebException wex)
                {
                    sw.Stop();
                    ms = sw.ElapsedMilliseconds;
                    // HttpWebRequest reports error statuses through WebException. The attached
                    // response, when present, is checked against the same 200–399 range and then
                    // closed to release the connection.
                    HttpWebResponse errResp = wex.Response as HttpWebResponse;
                    if (errResp != null && (int)errResp.StatusCode >= 200 && (int)errResp.StatusCode < 400)
                    {
                        online = true;
                    }
                    if (errResp != null) errResp.Close();
                }
                catch
                {
                    // Other failures leave online false and ms at 0. ms appears only in the online
                    // text, so that 0 is never shown.
                    sw.Stop();
                }

                // Both outcomes update the dot and label on the UI thread. The measured time
                // appears only when the portal is online, for example "в сети (412 мс)".
                Dispatcher.BeginInvoke(new Action(delegate
                {
                    if (online)
                    {
                        dot.Fill = GetBrush("#34C759");
                        tb.Text = string.Format("в сети ({0} мс)", ms);
                        tb.Foreground = GetBrush("#34C759");
                    }
                    else
                    {
                        dot.Fill = GetBrush("#FF3B30");
                        tb.Text = "сбой сервера";
                        tb.Foreground = GetBrush("#FF3B30");
                    }
                }));
            });
        }
    }
}
