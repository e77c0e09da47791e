/*
 * Builds the analytics tab of the main window and handles its interaction. Report and
 * bank-statement paths come in by drag and drop, a file dialog or a dropped folder, and are
 * collected in anLoadedFiles. Each change to that list, to the tax rate or to the purchase costs
 * runs RecalculateAnalytics, which asks AnalyticsEngine for a fresh anCurrentSnapshot and redraws
 * the KPI and per-SKU cards from it. The export and folder buttons read that snapshot and path
 * list. BuildAnalyticsTab creates the controls held in the an* fields, so it must run before the
 * other handlers here, several of which use those fields without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace GovPortalsApp
{
    /// <summary>
    /// Аналитика Wildberries: UI + взаимодействие.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds a small rounded button (corner radius 7) whose template is only a Border around a
        /// centred ContentPresenter. Replacing the template this way removes the platform's default
        /// hover, pressed and focus visuals.
        /// </summary>
        private Button CreateSmallPillButton(string text, string bgHex, string fgHex)
        {
            Button b = new Button { Content = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = GetBrush(fgHex), Background = GetBrush(bgHex), BorderThickness = new Thickness(0), Padding = new Thickness(10, 4, 10, 4), Cursor = Cursors.Hand };
            // Each call makes its own template. It is not shared between buttons.
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            // TemplateBinding sends the button's Background and Padding into the Border. A later
            // change to either property on the returned button still shows on screen.
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            b.Template = t;
            return b;
        }

        /// <summary>
        /// Builds the 32-pixel-high action button used for most secondary commands on this tab. Its
        /// template has the same shape as the pill button, with a radius of 9.
        /// </summary>
        private Button CreateCompactActionButton(string text, string bgHex, string fgHex)
        {
            Button b = new Button { Content = text, Height = 32, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = GetBrush(fgHex), Background = GetBrush(bgHex), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            // Because Padding is template-bound, callers such as the clear and folder buttons can
            // widen the button afterwards by setting Padding.
            bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            b.Template = t;
            return b;
        }

        /// <summary>
        /// Builds the tall primary button. Its foreground is passed as a Brush, not a hex string.
        /// Its template binds only Background, so setting Padding on this button has no effect on
        /// its layout, and the content always stays centred.
        /// </summary>
        private Button CreateSolidActionButton(string text, string bgHex, Brush fg)
        {
            Button b = new Button { Content = text, Height = 38, FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = fg, Background = GetBrush(bgHex), BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            t.VisualTree = bd;
            b.Template = t;
            return b;
        }

        /// <summary>
        /// Builds the whole analytics card and appends it to container. It also assigns the fields
        /// that the handlers below read and write: drop zone, titles, tax box, cost badge, KPI and
        /// SKU cards, and export buttons. The purchase costs are reloaded from storage before any
        /// control that shows them is created.
        /// </summary>
        private void BuildAnalyticsTab(StackPanel container)
        {
            // Всегда берём актуальные закупочные цены.
            anSkuCosts = AnalyticsEngine.LoadSkuCosts();

            // ~~~ Card: drag & drop area + controls ~~~
            Border uploadCard = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(16), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 14), BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1) };
            StackPanel uploadStack = new StackPanel();

            uploadStack.Children.Add(new TextBlock { Text = "📊  Аналитика WB, налог УСН и выписка банка (для 1С)", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E") });
            uploadStack.Children.Add(new TextBlock { Text = "Перетащите еженедельные отчёты WB (.zip / .xlsx), банковскую выписку (.xlsx) или целую папку за квартал — Бухли сверит выплаты, посчитает УСН и соберёт Excel-книгу для 1С и директора.", FontSize = 11.5, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 12) });

            // Drop cell
            anDropZone = new Border { Background = GetBrush("#F0F9FF"), BorderBrush = GetBrush("#7DD3FC"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12), Padding = new Thickness(14, 16, 14, 16), AllowDrop = true, Cursor = Cursors.Hand };
            StackPanel dropStack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            anDropTitle = new TextBlock { Text = "📥  Перетащите отчёты WB (.zip/.xlsx), выписку или папку сюда", FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#0284C7"), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
            anDropSubtitle = new TextBlock { Text = "дубликаты отчётов отсеются автоматически по номеру отчёта", FontSize = 11.5, Foreground = GetBrush("#636366"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) };
            dropStack.Children.Add(anDropTitle);
            dropStack.Children.Add(anDropSubtitle);
            anDropZone.Child = dropStack;
            // Clicking the drop zone opens the same file dialog as the select button.
            anDropZone.MouseLeftButtonUp += (s, e) => SelectAnalyticsFilesDialog();
            // DragEnter and DragOver share one handler, so the highlight and the copy cursor
            // appear as soon as files enter the zone.
            anDropZone.DragEnter += OnAnalyticsDragOver;
            anDropZone.DragOver += OnAnalyticsDragOver;
            // Leaving the zone without dropping restores the idle colours.
            anDropZone.DragLeave += (s, e) => ResetAnalyticsDropVisual(false);
            anDropZone.Drop += OnAnalyticsDrop;
            uploadStack.Children.Add(anDropZone);

            // File + Clear buttons
            Grid actionGrid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Three columns: a stretching select button, an 8-pixel gap, and the clear button
            // sized to its content.
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Button selectBtn = CreateCompactActionButton("📂  Выбрать файлы (.zip / .xlsx)", "#EBF5FF", "#0284C7");
            selectBtn.Click += (s, e) => SelectAnalyticsFilesDialog();
            Grid.SetColumn(selectBtn, 0);
            actionGrid.Children.Add(selectBtn);

            Button clearBtn = CreateCompactActionButton("✕ Очистить", "#F2F2F7", "#636366");
            // The compact template binds Padding, so this override widens the clear button.
            clearBtn.Padding = new Thickness(12, 0, 12, 0);
            clearBtn.Click += (s, e) => ClearAnalyticsFiles();
            Grid.SetColumn(clearBtn, 2);
            actionGrid.Children.Add(clearBtn);

            uploadStack.Children.Add(actionGrid);

            // Parameters row
            Grid paramsGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            paramsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            paramsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            paramsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            StackPanel taxPanel = new StackPanel();
            taxPanel.Children.Add(CreateFieldLabel("Ставка УСН, %"));
            // The tax rate is read only when focus leaves the box or Enter is pressed, not on
            // every keystroke. Each of these triggers a full recalculation.
            anTaxRateBox = CreateStyledInput("6", "Ставка налога УСН от реализации Пр (обычно 6%)");
            anTaxRateBox.LostFocus += (s, e) => RecalculateAnalytics();
            anTaxRateBox.KeyDown += (s, e) => { if (e.Key == Key.Return) RecalculateAnalytics(); };
            taxPanel.Children.Add(anTaxRateBox);
            Grid.SetColumn(taxPanel, 0);
            paramsGrid.Children.Add(taxPanel);

            StackPanel costPanel = new StackPanel();
            costPanel.Children.Add(CreateFieldLabel("Закупочная себестоимость (для расчёта чистой прибыли)"));
            Grid costGrid = new Grid();
            costGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            costGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            costGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Button skuCostBtn = CreateCompactActionButton("💰  Себестоимость SKU", "#F3E8FF", "#7C3AED");
            skuCostBtn.Click += (s, e) => OpenSkuCostsWindow();
            Grid.SetColumn(skuCostBtn, 0);
            costGrid.Children.Add(skuCostBtn);

            anSkuCostsInfo = new TextBlock { FontSize = 11, Foreground = GetBrush("#636366"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            // Called right after anSkuCostsInfo is created. Earlier, the badge method would return
            // without doing anything because of its null guard.
            UpdateSkuCostBadge();
            Grid.SetColumn(anSkuCostsInfo, 2);
            costGrid.Children.Add(anSkuCostsInfo);

            costPanel.Children.Add(costGrid);
            Grid.SetColumn(costPanel, 2);
            paramsGrid.Children.Add(costPanel);

            uploadStack.Children.Add(paramsGrid);

            // Preview KPI box
            anKpiCard = new Border { Background = GetBrush("#F9F9FB"), BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed };
            // The KPI card starts collapsed. RenderAnalyticsPreview fills anKpiContent and shows
            // the card once a snapshot has recognised data.
            anKpiContent = new StackPanel();
            anKpiCard.Child = anKpiContent;
            uploadStack.Children.Add(anKpiCard);

            // Top SKU economics
            anSkuCard = new Border { Background = GetBrush("#FFFFFF"), BorderBrush = GetBrush("#E5E5EA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
            StackPanel skuStack = new StackPanel();
            skuStack.Children.Add(new TextBlock { Text = "Юнит-экономика по артикулам (топ по продажам)", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), Margin = new Thickness(0, 0, 0, 6) });
            // The SKU list scrolls past 200 pixels, so up to sixty rows do not push the export row
            // off the card.
            ScrollViewer svSku = new ScrollViewer { MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            anSkuRowsStack = new StackPanel();
            svSku.Content = anSkuRowsStack;
            skuStack.Children.Add(svSku);
            anSkuCard.Child = skuStack;
            uploadStack.Children.Add(anSkuCard);

            // Export row
            Grid exportGrid = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            exportGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The export button always builds the file from the last computed snapshot. It does
            // not re-read the files.
            anBtnExport = CreateSolidActionButton("📊  Выгрузить Excel-сводку (для 1С и директора)", "#0284C7", Brushes.White);
            anBtnExport.Click += (s, e) => ExportAnalyticsReport();
            Grid.SetColumn(anBtnExport, 0);
            exportGrid.Children.Add(anBtnExport);

            anBtnOpenFolder = CreateCompactActionButton("📁 Папка", "#F2F2F7", "#1C1C1E");
            // Raised to 38 pixels to line up with the solid export button in the same row.
            anBtnOpenFolder.Height = 38;
            anBtnOpenFolder.Padding = new Thickness(12, 0, 12, 0);
            anBtnOpenFolder.Click += (s, e) => OpenAnalyticsFolder();
            Grid.SetColumn(anBtnOpenFolder, 2);
            exportGrid.Children.Add(anBtnOpenFolder);

            uploadStack.Children.Add(exportGrid);

            uploadCard.Child = uploadStack;
            // The card goes into the caller's container only after all its children are in place.
            container.Children.Add(uploadCard);
        }

        /// <summary>
        /// Shows how many SKUs have a purchase price. It returns early if the tab has not been
        /// built yet.
        /// </summary>
        private void UpdateSkuCostBadge()
        {
            if (anSkuCostsInfo == null) return;
            int n = anSkuCosts != null ? anSkuCosts.Count : 0;
            // For example, 12 stored prices give "Задано для 12 артикул.". A null or empty
            // dictionary gives the "not set" text instead.
            anSkuCostsInfo.Text = n > 0 ? string.Format("Задано для {0} артикул.", n) : "не задана (прибыль без закупки)";
        }

        /// <summary>
        /// Accepts a drag only when it carries file paths. Text or other data gets no drop effect
        /// and leaves the highlight as it is.
        /// </summary>
        private void OnAnalyticsDragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                ResetAnalyticsDropVisual(true);
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled makes the chosen Effects apply to the cursor for this
            // element.
            e.Handled = true;
        }

        /// <summary>
        /// Switches the drop zone between highlighted (true) and idle (false) colours. It does
        /// nothing before the tab is built.
        /// </summary>
        private void ResetAnalyticsDropVisual(bool active)
        {
            if (anDropZone == null) return;
            anDropZone.Background = GetBrush(active ? "#E0F2FE" : "#F0F9FF");
            anDropZone.BorderBrush = GetBrush(active ? "#0284C7" : "#7DD3FC");
        }

        private void OnAnalyticsDrop(object sender, DragEventArgs e)
        {
            // The highlight is cleared first, so it goes away even when the drop carries no files.
            ResetAnalyticsDropVisual(false);
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The "as" cast yields null instead of throwing if the FileDrop data is not a string
            // array. The next line then ignores the drop.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0) return;
            AddAnalyticsPaths(paths);
        }

        /// <summary>
        /// Multi-select dialog. Its filters list zip and xlsx first, but the "all files" filter
        /// lets any file through. AddAnalyticsPaths drops the other extensions later.
        /// </summary>
        private void SelectAnalyticsFilesDialog()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Выберите отчёты WB (.zip / .xlsx) и выписку банка (.xlsx)",
                Filter = "Отчёты и выписки (*.zip;*.xlsx)|*.zip;*.xlsx|ZIP архивы (*.zip)|*.zip|Excel файлы (*.xlsx)|*.xlsx|Все файлы (*.*)|*.*",
                Multiselect = true
            };

            // ShowDialog returns a nullable bool. Only an explicit true (OK) adds the chosen
            // files, and cancelling leaves the list untouched.
            if (dlg.ShowDialog() == true && dlg.FileNames != null && dlg.FileNames.Length > 0)
            {
                AddAnalyticsPaths(dlg.FileNames);
            }
        }

        /// <summary>
        /// Expands folders, filters by extension, drops duplicates and then recalculates. Paths are
        /// gathered into expanded first, and anLoadedFiles changes only after all inputs are
        /// processed. The dropped order is kept, with folder contents appended in the order the
        /// file system returns them.
        /// </summary>
        private void AddAnalyticsPaths(IEnumerable<string> paths)
        {
            int added = 0;
            List<string> expanded = new List<string>();
            foreach (string raw in paths)
            {
                // Null or empty entries from a drop or dialog are skipped.
                if (string.IsNullOrEmpty(raw)) continue;
                // A dropped folder is expanded recursively. Directory.GetFiles treats a three-letter
                // pattern like "*.zip" as a prefix match, so ".zipx" files are filtered out here.
                if (Directory.Exists(raw))
                {
                    // Папка за квартал: забираем все отчёты WB и выписки из папки и подпапок.
                    try
                    {
                        expanded.AddRange(Directory.GetFiles(raw, "*.zip", SearchOption.AllDirectories)
                            .Where(f => f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)));
                        // The "*.xlsx" pattern has a four-letter extension, so it matches exactly
                        // and needs no extra filter. If this call throws, the zip files found just
                        // before it stay in expanded.
                        expanded.AddRange(Directory.GetFiles(raw, "*.xlsx", SearchOption.AllDirectories));
                    }
                    catch { }
                    // A folder never counts as a file itself, so it is not checked against the
                    // extension test below.
                    continue;
                }
                // A path that is neither an existing folder nor an existing file, such as one
                // deleted after it was dragged, is ignored without a message.
                if (!File.Exists(raw)) continue;
                // Only .zip and .xlsx are kept, in any letter case. For example, "Report.XLSX"
                // passes and "report.xls" does not.
                if (!raw.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) &&
                    !raw.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) continue;
                expanded.Add(raw);
            }

            foreach (string p in expanded)
            {
                string fn = Path.GetFileName(p);
                // Names starting with "~$", as Office lock files do, are skipped even when they
                // end in .xlsx. This mostly matters for folder scans.
                if (fn.StartsWith("~$")) continue;
                // Duplicates are matched by full path, ignoring case. Report-number deduplication
                // is left to the engine, which reports it as DeduplicatedSkipped.
                if (!anLoadedFiles.Contains(p, StringComparer.OrdinalIgnoreCase))
                {
                    anLoadedFiles.Add(p);
                    added++;
                }
            }

            // The warning appears only when nothing new was added and the list is also empty.
            // Re-dropping files that are already loaded still recalculates without a warning.
            if (added == 0 && anLoadedFiles.Count == 0)
            {
                ShowToast("⚠\uFE0F Нужны файлы .zip или .xlsx (отчёты WB или выписка банка)");
                return;
            }

            // Runs even when added is 0 and files are already loaded. Re-dropping the same files
            // refreshes the figures.
            RecalculateAnalytics();
        }

        /// <summary>
        /// Empties the file list and snapshot and restores the initial drop-zone texts.
        /// anLastExportPath is not touched here.
        /// </summary>
        private void ClearAnalyticsFiles()
        {
            anLoadedFiles.Clear();
            anCurrentSnapshot = null;
            anDropTitle.Text = "📥  Перетащите отчёты WB (.zip/.xlsx), выписку или папку сюда";
            anDropSubtitle.Text = "дубликаты отчётов отсеются автоматически по номеру отчёта";
            anKpiCard.Visibility = Visibility.Collapsed;
            anSkuCard.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Reads the tax percentage. A decimal comma is allowed, and the value must lie between 0
        /// and 50 inclusive. For example, "6,5" becomes 6.5, while "60", an empty box or letters
        /// all fall back to 6. The box text is left as typed.
        /// </summary>
        private decimal ParseTaxRate()
        {
            if (anTaxRateBox != null)
            {
                decimal v;
                string raw = (anTaxRateBox.Text ?? "").Trim().Replace(",", ".");
                if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) && v >= 0m && v <= 50m) return v;
            }
            return 6.0m;
        }

        /// <summary>
        /// Recomputes the snapshot from every loaded file with the current rate and costs, then
        /// redraws the cards.
        /// </summary>
        private void RecalculateAnalytics()
        {
            // With no files, both cards are hidden and anCurrentSnapshot keeps its previous value.
            // ClearAnalyticsFiles is what sets it to null.
            if (anLoadedFiles.Count == 0)
            {
                anKpiCard.Visibility = Visibility.Collapsed;
                anSkuCard.Visibility = Visibility.Collapsed;
                return;
            }

            try
            {
                decimal taxRate = ParseTaxRate();
                // If AnalyzeFiles throws, this assignment never happens. anCurrentSnapshot keeps
                // the earlier result, and only a toast reports the error.
                anCurrentSnapshot = AnalyticsEngine.AnalyzeFiles(anLoadedFiles, taxRate, anSkuCosts);
                RenderAnalyticsPreview();
            }
            catch (Exception ex)
            {
                ShowToast("❌ Ошибка разбора отчётов: " + ex.Message);
            }
        }

        /// <summary>
        /// Redraws the drop-zone texts, the KPI card and the SKU table from anCurrentSnapshot. It
        /// is a no-op when there is no snapshot.
        /// </summary>
        private void RenderAnalyticsPreview()
        {
            if (anCurrentSnapshot == null) return;
            AnalyticsSnapshot snap = anCurrentSnapshot;

            // Files that were loaded but yielded neither reports nor bank lines get a warning in
            // the drop zone, and both cards are hidden.
            if (snap.Reports.Count == 0 && snap.BankTransactions.Count == 0)
            {
                anDropTitle.Text = string.Format("⚠\uFE0F Загружено файлов: {0}, но формат WB / банка не распознан", anLoadedFiles.Count);
                anDropSubtitle.Text = "проверьте, что это детальные отчёты реализации WB или выписка банка";
                anKpiCard.Visibility = Visibility.Collapsed;
                anSkuCard.Visibility = Visibility.Collapsed;
                return;
            }

            // The drop zone doubles as a status line: counts of recognised reports and bank
            // operations, then a file count with any skipped duplicates.
            anDropTitle.Text = string.Format("✅ Отчётов WB: {0}  |  Операций банка: {1}", snap.Reports.Count, snap.BankTransactions.Count);
            anDropSubtitle.Text = snap.DeduplicatedSkipped > 0
                ? string.Format("файлов: {0} (дубликатов пропущено: {1}) — можно докинуть ещё", anLoadedFiles.Count, snap.DeduplicatedSkipped)
                : string.Format("файлов загружено: {0} — нажмите, чтобы добавить ещё", anLoadedFiles.Count);

            // The KPI panel is rebuilt from scratch on every render, so old rows never pile up.
            anKpiContent.Children.Clear();
            anKpiContent.Children.Add(new TextBlock { Text = "Ключевые показатели периода (BYN)", FontSize = 12.5, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), Margin = new Thickness(0, 0, 0, 8) });

            // The marketplace rows appear only when at least one report was recognised. A
            // bank-only load shows just the bank block.
            if (snap.Reports.Count > 0)
            {
                // Продажи и логистика WB (из отчётов реализации)
                AddKpiPairRow(anKpiContent, "Реализация Пр (база УСН)", FmtByn(snap.TotalRealizedP), "#1C1C1E",
                    string.Format("Продажи / возвраты: {0} / {1} шт", snap.TotalSaleQty, snap.TotalReturnQty));
                // Logistics, storage, penalties, holdings, acceptance and loyalty are summed into
                // one figure. For example, 100 + 20 + 5 + 0 + 3 + 2 gives 130.00 BYN.
                decimal costsRow = snap.TotalLogistics + snap.TotalStorage + snap.TotalPenalties + snap.TotalHoldings + snap.TotalAcceptance + snap.TotalLoyalty;
                AddKpiPairRow(anKpiContent, "Логистика, хранение, штрафы WB", FmtByn(costsRow), "#B45309",
                    string.Format("Логистика: {0}  |  Хран.: {1}  |  Штрафы/удерж.: {2}", FmtByn(snap.TotalLogistics), FmtByn(snap.TotalStorage), FmtByn(snap.TotalPenalties + snap.TotalHoldings)));
                AddKpiPairRow(anKpiContent, "К перечислению на р/с от WB", FmtByn(snap.TotalExpectedPayout), "#0284C7",
                    "точная формула: к перечислению за товар минус логистика, штрафы, хранение и удержания");
                AddKpiPairRow(anKpiContent, string.Format("Ориентир налога УСН ({0:0.##}% от Пр)", snap.TaxRatePercent), FmtByn(snap.EstimatedTaxByRealization), "#DC2626",
                    "база по отчётам реализации без учёта иных поступлений");
                // A zero result counts as profit and is shown green. Only a negative result is
                // red.
                string npColor = snap.EstimatedNetProfitBeforeFixed >= 0 ? "#16A34A" : "#DC2626";
                // The title and subtitle change with whether any cost of goods was applied. This
                // tells the reader whether purchase prices went into the profit.
                AddKpiPairRow(anKpiContent, snap.TotalCostOfGoods > 0 ? "Прибыль до ФОТ/аренды (с закупкой)" : "Прибыль до закупки, ФОТ и аренды", FmtByn(snap.EstimatedNetProfitBeforeFixed), npColor,
                    snap.TotalCostOfGoods > 0 ? "Себестоимость проданных SKU: " + FmtByn(snap.TotalCostOfGoods) : "укажите себестоимость SKU для точной маржи");
            }

            // Банковские обороты (из выписки)
            if (snap.BankTransactions.Count > 0)
            {
                // A 1-pixel line separates the report figures from the bank figures.
                anKpiContent.Children.Add(new Border { Height = 1, Background = GetBrush("#E5E5EA"), Margin = new Thickness(0, 6, 0, 8) });
                AddKpiPairRow(anKpiContent, "Поступило от WB (ИМВБРБ) на р/с", FmtByn(snap.BankWbCredits), "#0F766E",
                    string.Format("Всего приход на р/с: {0}  |  Списано с р/с: {1}", FmtByn(snap.BankTotalCredit), FmtByn(snap.BankTotalDebet)));
                if (snap.Reports.Count > 0)
                {
                    // A positive gap means more arrived on the account than the reports promise.
                    // For example, 1000.50 received against 1000.00 expected gives a gap of 0.50,
                    // shown as "+0.50 BYN". A negative gap already carries its minus sign from
                    // FmtByn.
                    decimal gap = snap.BankWbCredits - snap.TotalExpectedPayout;
                    string gapText = (gap > 0 ? "+" : "") + FmtByn(gap);
                    // Any difference under 1 BYN either way counts as matched and is shown green.
                    // From 1 BYN up, the row is shown amber.
                    string gapColor = Math.Abs(gap) < 1.0m ? "#16A34A" : "#B45309";
                    AddKpiPairRow(anKpiContent, "Сверка р/с vs отчёты WB (разница)", gapText, gapColor,
                        Math.Abs(gap) < 1.0m ? "выплаты сошлись копейка в копейку" : "разница обычно из-за переходящих недель на границе периода");
                }
                // Shown whenever bank data exists, whether or not reports were loaded.
                AddKpiPairRow(anKpiContent, "Налоги, ФСЗН и Белгосстрах с р/с", FmtByn(snap.BankTaxesDebet), "#636366",
                    string.Format("Поставщики: {0}  |  Зарплата: {1}  |  Комиссия банка: {2}", FmtByn(snap.BankVendorsDebet), FmtByn(snap.BankPayrollDebet), FmtByn(snap.BankFeesDebet)));
            }

            // The KPI card becomes visible whenever either block was drawn.
            anKpiCard.Visibility = Visibility.Visible;

            // Unit-economics table: top 60 SKUs by sales
            anSkuRowsStack.Children.Clear();
            // The SKU card is shown only when the snapshot has SKU rows. Otherwise it is
            // collapsed, even if the KPI card is visible.
            if (snap.Skus.Count > 0)
            {
                AddAnalyticsSkuHeader();
                int i = 0;
                foreach (SkuUnitStats s in snap.Skus)
                {
                    // Because i is tested before it increments, exactly the first 60 SKUs, in
                    // snapshot order, get rows.
                    if (i++ >= 60) break;
                    AddAnalyticsSkuRow(s);
                }
                // For example, 75 SKUs give 60 rows and a note about 15 more.
                if (snap.Skus.Count > 60)
                {
                    anSkuRowsStack.Children.Add(new TextBlock { Text = string.Format("… и ещё {0} артикулов (все выгрузятся в Excel)", snap.Skus.Count - 60), FontSize = 11, Foreground = GetBrush("#8E8E93"), Margin = new Thickness(4, 6, 4, 2) });
                }
                anSkuCard.Visibility = Visibility.Visible;
            }
            else
            {
                anSkuCard.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Formats with two decimals, the invariant culture and no thousands separator, plus the
        /// currency suffix. For example, 1234.5 becomes "1234.50 BYN".
        /// </summary>
        private string FmtByn(decimal v)
        {
            return v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " BYN";
        }

        // One KPI line: title and grey subtitle on the left, the coloured figure on the right.
        private void AddKpiPairRow(StackPanel panel, string title, string value, string colorHex, string subtitle)
        {
            // The left column stretches and wraps long titles. The figure column is as wide as its
            // text, so the figures stay aligned to the right edge.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel left = new StackPanel();
            left.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#3A3A3C"), TextWrapping = TextWrapping.Wrap });
            // The subtitle line is added only when the subtitle is not null or empty.
            if (!string.IsNullOrEmpty(subtitle)) left.Children.Add(new TextBlock { Text = subtitle, FontSize = 10.5, Foreground = GetBrush("#8E8E93"), TextWrapping = TextWrapping.Wrap });
            row.Children.Add(left);
            TextBlock val = new TextBlock { Text = value, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = GetBrush(colorHex), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            Grid.SetColumn(val, 1);
            row.Children.Add(val);
            panel.Children.Add(row);
        }

        /// <summary>
        /// Header cells share the column layout of the data rows. No colour and no tooltip are
        /// passed because header styling overrides both.
        /// </summary>
        private void AddAnalyticsSkuHeader()
        {
            AddAnalyticsSkuCells(new[] { "Артикул", "Прод. / возвр.", "Выкуп", "К перечисл.", "Прибыль" }, null, true, null);
        }

        /// <summary>
        /// One table row per SKU: key, sales and returns, buyout percent with one decimal, payout
        /// and profit. Profit is green from zero up and red below zero. The SKU title becomes the
        /// row tooltip.
        /// </summary>
        private void AddAnalyticsSkuRow(SkuUnitStats s)
        {
            AddAnalyticsSkuCells(new[] { AnalyticsEngine.SkuKey(s), s.SaleQty + " / " + s.ReturnQty, s.BuyoutPercent.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%",
                s.ToPayGoods.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), s.NetProfit.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) },
                s.NetProfit >= 0 ? "#16A34A" : "#DC2626", false, s.Title);
        }

        // Columns: article (stretched), then four right-aligned figures; the last one takes the
        // given colour.
        private void AddAnalyticsSkuCells(string[] texts, string lastColorHex, bool header, string tooltip)
        {
            // Expects at most five texts, one per entry in widths. A null tooltip leaves the row
            // without one.
            Grid row = new Grid { Margin = new Thickness(4, 2, 4, 2), ToolTip = tooltip };
            // The first width is unused because column 0 is always a star column that takes the
            // space left over.
            double[] widths = { 0, 80, 56, 80, 80 };
            for (int i = 0; i < texts.Length; i++)
            {
                // Columns are added in the same loop as their cells, so the column count always
                // equals the number of texts.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = i == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(widths[i]) });
                TextBlock tb = new TextBlock
                {
                    Text = texts[i], FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = header || i == texts.Length - 1 ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = GetBrush(header ? "#8E8E93" : (i == texts.Length - 1 ? lastColorHex : "#1C1C1E")),
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right
                };
                // In a header row, every cell is grey and semibold. In a data row, only the last
                // cell is semibold and coloured by lastColorHex.
                Grid.SetColumn(tb, i);
                row.Children.Add(tb);
            }
            anSkuRowsStack.Children.Add(row);
        }

        /// <summary>
        /// Purchase cost per SKU: one "артикул = цена" line per SKU known from the saved costs and
        /// the current snapshot; lines that do not parse are skipped on saving.
        /// </summary>
        private void OpenSkuCostsWindow()
        {
            // Modal editor owned by the main window and centred over it. It stays open until saved
            // or closed.
            Window win = new Window
            {
                Title = "Себестоимость SKU",
                Width = 470, Height = 600,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = new SolidColorBrush(Color.FromRgb(242, 242, 247))
            };
            StackPanel panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock { Text = "💰 Закупочная цена за 1 шт", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = GetBrush("#1C1C1E"), Margin = new Thickness(0, 0, 0, 6) });
            panel.Children.Add(new TextBlock { Text = "Строка: артикул = цена в BYN. Пустые и ошибочные строки не сохраняются.", FontSize = 12, Foreground = GetBrush("#636366"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

            // A missing cost dictionary is treated as empty, so the editor still lists the
            // snapshot's SKUs.
            Dictionary<string, decimal> costs = anSkuCosts ?? new Dictionary<string, decimal>();
            // Saved articles are listed first. SKUs from the current snapshot that are not yet
            // listed, ignoring case, are appended after them.
            List<string> articles = costs.Keys.ToList();
            if (anCurrentSnapshot != null)
            {
                foreach (SkuUnitStats s in anCurrentSnapshot.Skus)
                {
                    string key = AnalyticsEngine.SkuKey(s);
                    if (!articles.Contains(key, StringComparer.OrdinalIgnoreCase)) articles.Add(key);
                }
            }
            // Each line reads "article = price". An article without a stored price gets an empty
            // value after "=", ready to fill in.
            TextBox box = new TextBox
            {
                Text = string.Join("\r\n", articles.Select(a => a + " = " + (costs.ContainsKey(a) ? costs[a].ToString(System.Globalization.CultureInfo.InvariantCulture) : ""))),
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 380,
                FontSize = 12,
                Padding = new Thickness(8, 6, 8, 6),
                Background = Brushes.White,
                BorderBrush = GetBrush("#D1D1D6"),
                BorderThickness = new Thickness(1)
            };
            panel.Children.Add(box);

            // On save, the text is parsed into a new case-insensitive dictionary that replaces the
            // whole cost set. Any article deleted from the text, or left without a valid price,
            // loses its stored cost.
            Button saveBtn = CreateIOSButton("Сохранить и пересчитать", "#7C3AED", delegate
            {
                Dictionary<string, decimal> parsed = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                // Splitting on LF alone leaves a trailing CR on each line. The Trim calls below
                // remove it.
                foreach (string line in box.Text.Split('\n'))
                {
                    int eq = line.IndexOf('=');
                    // A line without "=", or one that starts with it, has no article and is
                    // skipped.
                    if (eq <= 0) continue;
                    string article = line.Substring(0, eq).Trim();
                    decimal price;
                    string raw = line.Substring(eq + 1).Trim().Replace(",", ".");
                    // A decimal comma is accepted. Empty, non-numeric or negative prices are
                    // skipped. For example, "A1 = 12,5" stores 12.5 and "A1 = " stores nothing.
                    if (article.Length == 0 || !decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out price) || price < 0m) continue;
                    // If an article appears twice, the later line wins.
                    parsed[article] = price;
                }
                // The new costs are saved and the badge updated before the window closes. The
                // recalculation then uses them.
                anSkuCosts = parsed;
                AnalyticsEngine.SaveSkuCosts(anSkuCosts);
                UpdateSkuCostBadge();
                win.Close();
                RecalculateAnalytics();
                ShowToast("✓ Себестоимость сохранена для " + parsed.Count + " артикулов");
            });
            saveBtn.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(saveBtn);

            win.Content = panel;
            // ShowDialog blocks until the window closes, so the caller continues only after any
            // save.
            win.ShowDialog();
        }

        /// <summary>
        /// Writes the current snapshot to a new workbook, opens it, and remembers its path for the
        /// folder button.
        /// </summary>
        private void ExportAnalyticsReport()
        {
            // Both a snapshot and at least one loaded file are required. The output folder comes
            // from the first loaded file.
            if (anCurrentSnapshot == null || anLoadedFiles.Count == 0)
            {
                ShowToast("⚠\uFE0F Сначала загрузите отчёты WB или выписку банка");
                return;
            }
            try
            {
                // The name includes the date and the time to the minute. A second export within
                // the same minute reuses the same path.
                string path = Path.Combine(Path.GetDirectoryName(anLoadedFiles[0]), "Сводка_WB_1С_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".xlsx");
                AnalyticsEngine.ExportToXlsx(anCurrentSnapshot, path);
                // Stored only after ExportToXlsx returns without throwing.
                anLastExportPath = path;
                WaybillEngine.OpenFileWithShell(path);
                ShowToast("✓ Excel-сводка сохранена: " + Path.GetFileName(path));
            }
            catch (Exception ex)
            {
                ShowToast("❌ Ошибка выгрузки: " + ex.Message);
            }
        }

        private void OpenAnalyticsFolder()
        {
            // Prefers the folder of the last export, then the folder of the first loaded file.
            string folder = anLastExportPath != null ? Path.GetDirectoryName(anLastExportPath)
                : anLoadedFiles.Count > 0 ? Path.GetDirectoryName(anLoadedFiles[0]) : null;
            if (folder == null)
            {
                ShowToast("⚠\uFE0F Загрузите файлы или выгрузите сводку — тогда откроется их папка");
                return;
            }
            // Errors from the shell call become a toast instead of escaping the click handler.
            try { WaybillEngine.OpenFileWithShell(folder); }
            catch (Exception ex) { ShowToast("Ошибка открытия папки: " + ex.Message); }
        }
    }
}
