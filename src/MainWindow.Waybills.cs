/*
 * Builds the settings panel for waybill details and turns the supply spreadsheets the user drops
 * or picks into a waybill preview and an exported file. The input boxes and wbProfile are kept in
 * step by SyncFieldsToProfile. Every parse, save and export runs that sync first, so it always
 * works from what is on screen. Loaded paths live in wbLoadedFiles, and the last parse result
 * lives in wbCurrentResult. RecomputePreviewIfLoaded rebuilds the preview from both, and
 * RunWaybillExport writes output only from a fresh parse. Certificate and registry lookups run on
 * the thread pool and touch controls only through Dispatcher.BeginInvoke.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace GovPortalsApp
{
    public partial class MainWindow : Window
    {
        // ==========================================
        //  WAYBILL (ТН) — ПОСТАВКА WB/OZON И БУХГАЛТЕРИЯ
        // ==========================================

        // Раскрывающаяся панель настроек реквизитов
        private void BuildWaybillSettingsBody(StackPanel body)
        {
            // 1) Грузоотправитель + Подтянуть с ЭЦП
            var senderHdr = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // The header uses a star column for the label and an auto column, so the button hugs
            // the right edge.
            senderHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            senderHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            senderHdr.Children.Add(CreateFieldLabel("Грузоотправитель (Ваша компания)"));
            var btnEcpFill = CreateSmallPillButton("🔑 Подтянуть с ЭЦП", "#EBF3FF", "#007AFF");
            // Only starts the lookup; the fields change later, when the background work reports
            // back.
            btnEcpFill.Click += (s, a) => AutoFillFromCert();
            Grid.SetColumn(btnEcpFill, 1);
            senderHdr.Children.Add(btnEcpFill);
            body.Children.Add(senderHdr);

            // УНП + кнопка МНС
            var unpRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            // Layout: a fixed 130 px number box, an 8 px gap, then an auto-sized lookup button.
            unpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            unpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            unpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // This assignment must happen before any handler or SyncFieldsToProfile runs, because
            // they read the field without a null check.
            wbSenderUnpBox = CreateStyledInput(wbProfile.SenderUnp, "УНП (9 цифр)");
            Grid.SetColumn(wbSenderUnpBox, 0); unpRow.Children.Add(wbSenderUnpBox);
            var btnLookupSender = CreateSmallPillButton("🔎 Найти по УНП в МНС", "#F2F2F7", "#1C1C1E");
            // The lambda captures the sender pair of boxes, so the lookup writes back into these
            // two boxes and no others.
            btnLookupSender.Click += (s, a) => LookupUnpIntoFields(wbSenderUnpBox, wbSenderInfoBox);
            Grid.SetColumn(btnLookupSender, 2); unpRow.Children.Add(btnLookupSender);
            body.Children.Add(unpRow);

            // Wrapping lets a long name and address stay readable inside the fixed-width panel.
            wbSenderInfoBox = CreateStyledInput(wbProfile.SenderInfo, "Название и юр. адрес (напр.: ООО \"...\", г. Минск, ...)");
            wbSenderInfoBox.TextWrapping = TextWrapping.Wrap;
            wbSenderInfoBox.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(wbSenderInfoBox);

            body.Children.Add(CreateFieldLabel("Отпуск разрешил / сдал (должность и ФИО)"));
            // Stored trimmed in wbProfile.Signer by SyncFieldsToProfile.
            wbSignerBox = CreateStyledInput(wbProfile.Signer, "Напр.: Директор Иванов Иван Иванович");
            wbSignerBox.Margin = new Thickness(0, 3, 0, 10);
            body.Children.Add(wbSignerBox);

            // 2) Грузополучатель + WB preset
            var recvHdr = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            recvHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            recvHdr.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            recvHdr.Children.Add(CreateFieldLabel("Грузополучатель"));
            // The preset only changes the receiver side and the basis prefix; sender fields are
            // left as typed.
            var btnWbPreset = CreateSmallPillButton("WB • ИМВБРБ", "#F3E8FF", "#7C3AED");
            btnWbPreset.Click += (s, a) =>
            {
                // ApplyWbPreset mutates wbProfile in place, and the three boxes are then refreshed
                // from it. Without that copy-back, the next SyncFieldsToProfile would overwrite
                // the preset with the old box text. The preset is not saved here; it persists only
                // on Save, export or a successful certificate fill.
                WaybillEngine.ApplyWbPreset(wbProfile);
                wbReceiverUnpBox.Text = wbProfile.ReceiverUnp;
                wbReceiverInfoBox.Text = wbProfile.ReceiverInfo;
                wbBasisBox.Text = wbProfile.BasisPrefix;
                ShowToast("✓ Подставлены реквизиты WB (ООО «ИМВБРБ»)");
            };
            Grid.SetColumn(btnWbPreset, 1);
            recvHdr.Children.Add(btnWbPreset);
            body.Children.Add(recvHdr);

            // УНП грузополучателя + кнопка МНС
            var recvUnpRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            recvUnpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            recvUnpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            recvUnpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The receiver row mirrors the sender row, with its own pair of boxes for the lookup.
            wbReceiverUnpBox = CreateStyledInput(wbProfile.ReceiverUnp, "УНП получателя");
            Grid.SetColumn(wbReceiverUnpBox, 0); recvUnpRow.Children.Add(wbReceiverUnpBox);
            var btnLookupRecv = CreateSmallPillButton("🔎 Найти по УНП в МНС", "#F2F2F7", "#1C1C1E");
            btnLookupRecv.Click += (s, a) => LookupUnpIntoFields(wbReceiverUnpBox, wbReceiverInfoBox);
            Grid.SetColumn(btnLookupRecv, 2); recvUnpRow.Children.Add(btnLookupRecv);
            body.Children.Add(recvUnpRow);

            wbReceiverInfoBox = CreateStyledInput(wbProfile.ReceiverInfo, "Наименование и адрес грузополучателя");
            wbReceiverInfoBox.TextWrapping = TextWrapping.Wrap;
            wbReceiverInfoBox.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(wbReceiverInfoBox);

            body.Children.Add(CreateFieldLabel("Основание отпуска (договор/оферта до номера поставки)"));
            // Holds the text placed before the supply number; it is trimmed when synced into
            // BasisPrefix.
            wbBasisBox = CreateStyledInput(wbProfile.BasisPrefix, "оферта, акц. 01.02.2023");
            wbBasisBox.Margin = new Thickness(0, 3, 0, 10);
            body.Children.Add(wbBasisBox);

            // 3) НДС + Сортировка
            var optsRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Columns: auto label, 120 px combo, 12 px gap, then the checkbox in the remaining
            // space.
            optsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            optsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            optsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            optsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var vatLabel = CreateFieldLabel("Ставка НДС:");
            vatLabel.VerticalAlignment = VerticalAlignment.Center;
            vatLabel.Margin = new Thickness(0, 0, 8, 0);
            optsRow.Children.Add(vatLabel);

            wbVatCombo = new ComboBox { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            wbVatCombo.Items.Add("Без НДС");
            wbVatCombo.Items.Add("20%");
            wbVatCombo.Items.Add("10%");
            wbVatCombo.Items.Add("0%");
            // A saved VatMode that is not one of the four items falls back to the first item. For
            // example, a null or unknown stored value shows "Без НДС".
            wbVatCombo.SelectedItem = wbVatCombo.Items.Contains(wbProfile.VatMode) ? wbProfile.VatMode : "Без НДС";
            // Reparses at once. RecomputePreviewIfLoaded syncs the fields first, so the new rate
            // reaches the engine; it does nothing while no files are loaded.
            wbVatCombo.SelectionChanged += (s, a) => RecomputePreviewIfLoaded();
            Grid.SetColumn(wbVatCombo, 1);
            optsRow.Children.Add(wbVatCombo);

            wbSortDescCheck = new CheckBox
            {
                Content = "Сортировка имён Я → А",
                IsChecked = wbProfile.SortDescendingByName,
                FontSize = 11.5,
                Foreground = GetBrush("#3A3A3C"),
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Как в вашем шаблоне: Ручка -> Пленка (Я -> А), затем по возрастанию цены"
            };
            // Click fires for both checking and unchecking, so one handler covers both directions.
            wbSortDescCheck.Click += (s, a) => RecomputePreviewIfLoaded();
            Grid.SetColumn(wbSortDescCheck, 3);
            optsRow.Children.Add(wbSortDescCheck);
            body.Children.Add(optsRow);

            // Мастер переименования
            wbUseRulesCheck = new CheckBox
            {
                Content = "Группировать названия по правилам (если снять — будут оригиналы из Excel)",
                IsChecked = wbProfile.UseNormalizationRules,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#1C1C1E"),
                Margin = new Thickness(0, 2, 0, 4)
            };
            // Toggling this switches between grouped names and the names as found in the files,
            // then refreshes the preview.
            wbUseRulesCheck.Click += (s, a) => RecomputePreviewIfLoaded();
            body.Children.Add(wbUseRulesCheck);

            // The rules box has no change handler, so edited rules take effect only on Save, on
            // another recompute trigger, or on export, which reparses.
            wbRulesBox = new TextBox
            {
                Text = wbProfile.RulesText ?? "",
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 58,
                FontSize = 11.5,
                Padding = new Thickness(8, 6, 8, 6),
                Background = GetBrush("#F9F9FB"),
                BorderBrush = GetBrush("#D1D1D6"),
                BorderThickness = new Thickness(1),
                ToolTip = "Формат: ключевое_слово1; слово2 => Название в ТН. Строка * => Название для всех остальных."
            };
            body.Children.Add(wbRulesBox);
            // A static hint under the rules box, repeating the line format for users who never
            // hover the tooltip.
            body.Children.Add(new TextBlock
            {
                Text = "Формат строки: слово1; слово2 => Название в ТН   |   * => Название для прочих",
                FontSize = 10.5,
                Foreground = GetBrush("#8E8E93"),
                Margin = new Thickness(0, 3, 0, 10)
            });

            // Папка вывода
            body.Children.Add(CreateFieldLabel("Папка для готовых накладных (.xlsx)"));
            var outRow = new Grid { Margin = new Thickness(0, 3, 0, 10) };
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            outRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // An empty folder is allowed here; RunWaybillExport then substitutes a default under
            // the user's Personal folder.
            wbOutputFolderBox = CreateStyledInput(wbProfile.OutputFolder, "Путь к папке");
            Grid.SetColumn(wbOutputFolderBox, 0); outRow.Children.Add(wbOutputFolderBox);
            var btnOpenFolder = CreateSmallPillButton("📂 Открыть", "#F2F2F7", "#1C1C1E");
            // An empty path is ignored; a missing folder is created before opening so the shell
            // has something to show. A path that cannot be created or opened is shown as a toast.
            btnOpenFolder.Click += (s, a) =>
            {
                string path = wbOutputFolderBox.Text.Trim();
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        WaybillEngine.OpenFileWithShell(path);
                    }
                    catch (Exception ex)
                    {
                        ShowToast("⚠️ Не удалось открыть папку: " + ex.Message);
                    }
                }
            };
            Grid.SetColumn(btnOpenFolder, 2); outRow.Children.Add(btnOpenFolder);
            body.Children.Add(outRow);

            // Order matters: sync before save, so the stored profile holds the box text, and
            // recompute after, so the preview uses it.
            var saveBtn = CreateSolidActionButton("✓  Сохранить настройки и обновить расчёт", "#1C1C1E", Brushes.White);
            saveBtn.Height = 34;
            saveBtn.Click += (s, a) =>
            {
                SyncFieldsToProfile();
                WaybillEngine.SaveProfile(wbProfile);
                RecomputePreviewIfLoaded();
                ShowToast("✓ Реквизиты и правила сохранены");
            };
            body.Children.Add(saveBtn);
        }

        private void SyncFieldsToProfile()
        {
            // Only wbProfile is guarded. Every input control, including wbPickingListCheck, is
            // dereferenced, so the panel must already be built.
            if (wbProfile == null) return;
            wbProfile.SenderUnp = (wbSenderUnpBox.Text ?? "").Trim();
            wbProfile.SenderInfo = (wbSenderInfoBox.Text ?? "").Trim();
            wbProfile.Signer = (wbSignerBox.Text ?? "").Trim();
            wbProfile.ReceiverUnp = (wbReceiverUnpBox.Text ?? "").Trim();
            wbProfile.ReceiverInfo = (wbReceiverInfoBox.Text ?? "").Trim();
            wbProfile.BasisPrefix = (wbBasisBox.Text ?? "").Trim();
            // A null selection is stored as "Без НДС", the same fallback used when the panel is
            // built.
            wbProfile.VatMode = wbVatCombo.SelectedItem != null ? wbVatCombo.SelectedItem.ToString() : "Без НДС";
            // IsChecked is bool?, and comparing with true maps null (indeterminate) to false.
            wbProfile.SortDescendingByName = wbSortDescCheck.IsChecked == true;
            wbProfile.UseNormalizationRules = wbUseRulesCheck.IsChecked == true;
            // Unlike the other fields, rules text is stored untrimmed, keeping its line breaks and
            // spacing.
            wbProfile.RulesText = wbRulesBox.Text ?? "";
            wbProfile.OutputFolder = (wbOutputFolderBox.Text ?? "").Trim();
            wbProfile.CreatePickingList = wbPickingListCheck.IsChecked == true;
        }

        // ---------- Автозаполнение реквизиты из ЭЦП + МНС ----------
        private void AutoFillFromCert()
        {
            // The toast appears at once, so the user sees activity while the search runs off the
            // UI thread.
            ShowToast("🔑 Поиск сертификата ЭЦП и запрос в МНС...");
            // The certificate lookup runs on a pool thread so the window stays responsive; control
            // access happens only inside the dispatcher callback.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string unp, org, signer;
                bool ok = WaybillEngine.TryExtractFromCertStore(out unp, out org, out signer);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!ok)
                    {
                        ShowToast("⚠️ Действующий ключ ЭЦП не найден — введите УНП и нажмите «Найти по УНП»");
                        return;
                    }
                    // Only non-empty values overwrite a box, so a partial result keeps whatever
                    // the user already typed in the rest.
                    if (!string.IsNullOrEmpty(unp)) wbSenderUnpBox.Text = unp;
                    if (!string.IsNullOrEmpty(org)) wbSenderInfoBox.Text = org;
                    if (!string.IsNullOrEmpty(signer)) wbSignerBox.Text = signer;
                    // A successful fill is synced and saved immediately. The registry lookup below
                    // does not save; its values persist only on the next Save or export.
                    SyncFieldsToProfile();
                    WaybillEngine.SaveProfile(wbProfile);
                    ShowToast("✓ Реквизиты подтянуты из ЭЦП и базы МНС!");
                }));
            });
        }

        private void LookupUnpIntoFields(TextBox unpBox, TextBox infoBox)
        {
            // The text is read on the UI thread before queuing, because the TextBox cannot be
            // touched from the pool thread.
            string raw = (unpBox.Text ?? "").Trim();
            ShowToast("🔎 Запрос в реестр МНС по УНП " + raw + "...");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // The raw, possibly empty text is passed as typed; validating it is left to
                // UnpChecker.Lookup.
                UnpResult res = UnpChecker.Lookup(raw);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (res == null || !res.Success)
                    {
                        // A null result gets a generic message; an unsuccessful one shows the
                        // checker's own ErrorMessage.
                        ShowToast("⚠️ " + (res != null ? res.ErrorMessage : "Ошибка запроса"));
                        return;
                    }
                    // The number box is replaced with the number the registry returned, not the
                    // text the user typed.
                    unpBox.Text = res.Unp;
                    // The short name wins when present. For example, ShortName "A" with Address
                    // "B" gives "A, B"; with no address it gives just "A".
                    string name = !string.IsNullOrEmpty(res.ShortName) ? res.ShortName : res.FullName;
                    infoBox.Text = string.IsNullOrEmpty(res.Address) ? name : name + ", " + res.Address;
                    ShowToast("✓ Заполнено из МНС: " + name);
                }));
            });
        }

        // ---------- Drop Zone события поставки WB/Ozon (.xlsx) ----------
        private void OnWaybillDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted; they get the Copy cursor and the blue highlight, and
            // anything else shows the no-drop cursor.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                wbDropZone.Background = GetBrush("#DBEAFE");
                wbDropZone.BorderBrush = GetBrush("#007AFF");
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled stops further handling from overriding the chosen effect.
            e.Handled = true;
        }

        private void ResetDropZoneVisual(bool hasFiles)
        {
            // Green means files are loaded and blue means the zone is empty; DragOver's highlight
            // is undone by calling this.
            wbDropZone.Background = hasFiles ? GetBrush("#ECFDF5") : GetBrush("#F0F7FF");
            wbDropZone.BorderBrush = hasFiles ? GetBrush("#34C759") : GetBrush("#93C5FD");
        }

        private void OnWaybillDrop(object sender, DragEventArgs e)
        {
            // The highlight is reset first, so the zone returns to its resting colour even when
            // the drop is rejected below.
            ResetDropZoneVisual(wbLoadedFiles.Count > 0);
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;
            // The extension check is case-insensitive. Non-.xlsx files are dropped silently as
            // long as at least one .xlsx remains.
            var suppliedFiles = files.Where(f => f.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)).ToList();
            if (suppliedFiles.Count == 0)
            {
                ShowToast("⚠️ Нужен файл формата .xlsx (выгрузка поставки WB/Ozon)");
                return;
            }
            // A drop replaces the whole loaded set rather than adding to it.
            LoadSupplyFiles(suppliedFiles);
        }

        private void SelectSupplyFilesDialog()
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Title = "Выберите файлы поставки Excel (.xlsx)";
            dlg.Filter = "Файлы Excel (*.xlsx)|*.xlsx";
            dlg.Multiselect = true;
            // Cancelling the dialog leaves the current files and preview untouched.
            if (dlg.ShowDialog() == true && dlg.FileNames.Length > 0)
            {
                LoadSupplyFiles(dlg.FileNames);
            }
        }

        private void ClearSupplyFiles()
        {
            wbLoadedFiles.Clear();
            // Clearing the result as well as the file list makes RunWaybillExport refuse until new
            // files are parsed.
            wbCurrentResult = null;
            wbPreviewCard.Visibility = Visibility.Collapsed;
            wbDropTitle.Text = "📥  Перетащите файлы wb-gi-*.xlsx сюда";
            wbDropTitle.Foreground = GetBrush("#007AFF");
            wbDropSubtitle.Text = "или нажмите здесь, чтобы выбрать файлы на компьютере";
            ResetDropZoneVisual(false);
        }

        private void LoadSupplyFiles(IEnumerable<string> paths)
        {
            // Paths differing only in case count as one. For example, "a.xlsx" and "A.XLSX" load
            // once, keeping the first spelling.
            wbLoadedFiles = paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            RecomputePreviewIfLoaded();
        }

        private void RecomputePreviewIfLoaded()
        {
            // With no files loaded, settings changes update nothing, and the preview card keeps
            // its current visibility.
            if (wbLoadedFiles.Count == 0) return;
            try
            {
                SyncFieldsToProfile();
                // The parse always covers every loaded file together, so the totals and grouping
                // span the whole set.
                wbCurrentResult = WaybillEngine.ParseSupplyExcelFiles(wbLoadedFiles, wbProfile);

                ResetDropZoneVisual(true);
                // When the parse finds no supply numbers, the title shows "из файла" in their
                // place.
                string supId = wbCurrentResult.SupplyIds.Count > 0 ? string.Join(", ", wbCurrentResult.SupplyIds) : "из файла";
                wbDropTitle.Text = "✓  Загружено файлов: " + wbLoadedFiles.Count + "  (" + supId + ")";
                wbDropTitle.Foreground = GetBrush("#16A34A");
                wbDropSubtitle.Text = string.Join(", ", wbLoadedFiles.Select(Path.GetFileName));

                // Сводка
                wbSummaryText.Text = string.Format(
                    "Позиций в ТН: {0}  •  Товаров: {1} шт  •  Итого: {2} BYN",
                    wbCurrentResult.GroupedItems.Count, wbCurrentResult.TotalQty,
                    wbCurrentResult.TotalWithVat.ToString("0.00", CultureInfo.InvariantCulture));

                // Список предпросмотра
                wbPreviewRowsStack.Children.Clear();
                // Rows are rebuilt from scratch each time, so the preview never mixes results from
                // two parses.
                for (int i = 0; i < wbCurrentResult.GroupedItems.Count; i++)
                {
                    GroupedWaybillItem gi = wbCurrentResult.GroupedItems[i];
                    Grid row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });

                    // Numbering is 1-based and follows the order of GroupedItems as the engine
                    // returned it.
                    TextBlock name = new TextBlock { Text = (i + 1) + ". " + gi.Name, FontSize = 11.5, Foreground = GetBrush("#1C1C1E"), TextTrimming = TextTrimming.CharacterEllipsis };
                    row.Children.Add(name);

                    TextBlock qty = new TextBlock { Text = gi.Qty + " шт", FontSize = 11.5, Foreground = GetBrush("#636366"), HorizontalAlignment = HorizontalAlignment.Right };
                    Grid.SetColumn(qty, 1); row.Children.Add(qty);

                    TextBlock price = new TextBlock { Text = gi.UnitPrice.ToString("0.00", CultureInfo.InvariantCulture), FontSize = 11.5, Foreground = GetBrush("#636366"), HorizontalAlignment = HorizontalAlignment.Right };
                    Grid.SetColumn(price, 2); row.Children.Add(price);

                    TextBlock sum = new TextBlock { Text = gi.TotalWithVat.ToString("0.00", CultureInfo.InvariantCulture), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = GetBrush("#1C1C1E"), HorizontalAlignment = HorizontalAlignment.Right };
                    Grid.SetColumn(sum, 3); row.Children.Add(sum);

                    wbPreviewRowsStack.Children.Add(row);
                }
                wbPreviewCard.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // On any failure the result is dropped and the card hidden, so export is blocked
                // until a parse succeeds.
                wbCurrentResult = null;
                wbPreviewCard.Visibility = Visibility.Collapsed;
                ShowToast("⚠️ " + ex.Message);
            }
        }

        private void RunWaybillExport(bool sendToPrinter)
        {
            // Export needs loaded files, a parse result and at least one grouped line.
            if (wbLoadedFiles.Count == 0 || wbCurrentResult == null || wbCurrentResult.GroupedItems.Count == 0)
            {
                ShowToast("⚠️ Сначала перетащите или выберите файл поставки .xlsx");
                return;
            }
            try
            {
                // The profile is saved before validation, so blank sender fields are stored too,
                // even when the export is refused just below.
                SyncFieldsToProfile();
                WaybillEngine.SaveProfile(wbProfile);
                // Перепарсим с актуальным профилем нормализации
                wbCurrentResult = WaybillEngine.ParseSupplyExcelFiles(wbLoadedFiles, wbProfile);

                // Both the sender number and the sender name are required. The settings panel is
                // expanded so the user can see what is missing.
                if (string.IsNullOrWhiteSpace(wbProfile.SenderUnp) || string.IsNullOrWhiteSpace(wbProfile.SenderInfo))
                {
                    wbSettingsBody.Visibility = Visibility.Visible;
                    wbSettingsChevron.Text = "▲ Свернуть";
                    ShowToast("⚠️ Заполните УНП и наименование Вашей организации (или нажмите «Подтянуть с ЭЦП»)");
                    return;
                }

                // With no date picked, today's date is used; the date drives both the file names
                // and the document.
                DateTime orderDate = wbDatePicker.SelectedDate ?? DateTime.Today;

                // Папка вывода
                string outDir = wbProfile.OutputFolder;
                if (string.IsNullOrWhiteSpace(outDir))
                {
                    outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Jalrovel_ТН");
                }
                // Creating the folder when missing lets a first export into a new path succeed.
                if (!Directory.Exists(outDir)) Directory.CreateDirectory(outDir);

                // The file name is the order date. In a custom format string, "." is a literal, so
                // the name has dots whatever the culture.
                string dateStr = orderDate.ToString("dd.MM.yyyy");
                string outPath = Path.Combine(outDir, dateStr + ".xlsx");
                // When that name already exists and supply numbers are known, the first two are
                // appended with colons removed. For example, supply ids "12", "34" and "56" give
                // "<date>_12_34.xlsx". Without supply numbers, the original path is passed on as
                // is, and the suffixed name is not checked again.
                if (File.Exists(outPath) && wbCurrentResult.SupplyIds.Count > 0)
                {
                    string shortenedSups = string.Join("_", wbCurrentResult.SupplyIds.Take(2)).Replace(":", "");
                    outPath = Path.Combine(outDir, dateStr + "_" + shortenedSups + ".xlsx");
                }

                // 1. Основной лист: ТН
                WaybillEngine.GenerateWaybillXlsx(wbCurrentResult, wbProfile, orderDate, outPath);

                // 2. Лист сборки
                if (wbProfile.CreatePickingList)
                {
                    // The picking list uses a fixed per-date name with no collision suffix.
                    string pickPath = Path.Combine(outDir, "Лист_сборки_" + dateStr + ".xlsx");
                    WaybillEngine.GeneratePickingListXlsx(wbCurrentResult, orderDate, pickPath);
                }

                // Printing is attempted through the shell. If that throws, the same file is opened
                // instead so the user can print it by hand.
                if (sendToPrinter)
                {
                    try
                    {
                        WaybillEngine.PrintFileWithShell(outPath);
                        ShowToast("🖨 Отправлено на печать: " + Path.GetFileName(outPath));
                    }
                    catch
                    {
                        WaybillEngine.OpenFileWithShell(outPath);
                        ShowToast("⚠️ Прямая печать недоступна — файл открыт в Excel для печати (Ctrl+P)");
                    }
                }
                else
                {
                    // Without printing, the finished file is opened for viewing.
                    WaybillEngine.OpenFileWithShell(outPath);
                    ShowToast("✓ ТН-2 создана и открыта: " + Path.GetFileName(outPath));
                }
            }
            catch (Exception ex)
            {
                // Any failure in saving, parsing, folder creation or generation ends here as a
                // toast. The earlier steps, such as the saved profile, are not rolled back.
                ShowToast("⚠️ Ошибка создания ТН: " + ex.Message);
            }
        }

        // ---------- Helpers ----------
        private TextBlock CreateFieldLabel(string text)
        {
            // A shared label style, used above every input in the settings panel.
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = GetBrush("#636366")
            };
        }

        private TextBox CreateStyledInput(string value, string tooltip)
        {
            // A null value becomes an empty box, and the tooltip doubles as the input hint,
            // because no placeholder text is set.
            return new TextBox
            {
                Text = value ?? "",
                ToolTip = tooltip,
                FontSize = 12,
                Padding = new Thickness(8, 6, 8, 6),
                Background = GetBrush("#F9F9FB"),
                BorderBrush = GetBrush("#D1D1D6"),
                BorderThickness = new Thickness(1)
            };
        }
    }
}
