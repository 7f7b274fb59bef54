/*
 * Lets the user pick one installed Windows printer from a modal list. The constructor builds the
 * list. It skips the printer named in Settings.Current.DDDPrinterName, moves the system default
 * printer to the front and numbers the entries from 1. It also remembers the zero-based position
 * of the caller's preselected printer. ChoosePrinterAsync disables the owner while the dialog is
 * open. On load, the window pushes SelectedPrinterIndex into the list box. Double-click, OK, or
 * Return with an item selected store that item in SelectedPrinter and close the dialog.
 */
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FiscalPrinter
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class PrinterSelectionWindow : Window
    {
        /// <summary>
        /// Stays -1 when selectedPrinter is null, empty or not among the listed printers, so the
        /// load handler falls back to the first entry.
        /// </summary>
        private readonly int _selectedIdx = -1;

        public PrinterSelectionWindow(string selectedPrinter)
        {
            var installed = new List<string>();
            if (PrinterSettings.InstalledPrinters?.Count > 0)
            {
                var defaultSettings = new PrinterSettings();
                var defaultPrinter = defaultSettings.PrinterName;
                foreach (string availablePrinter in PrinterSettings.InstalledPrinters)
                {
                    // The excluded printer is matched without regard to case, so it never appears
                    // in the list.
                    if (string.Equals(availablePrinter, Settings.Current.DDDPrinterName, System.StringComparison.OrdinalIgnoreCase))
                        continue;

                    // This comparison is ordinal and case-sensitive, unlike the other name
                    // comparisons in this class.
                    if (string.Equals(availablePrinter, defaultPrinter))
                    {
                        // Inserting at 0 puts the default first, so installed printers A, Default,
                        // B are listed as Default, A, B.
                        installed.Insert(0, availablePrinter);
                        continue;
                    }

                    installed.Add(availablePrinter);
                }
            }

            var result = new List<AvailablePrinter>(installed.Count);
            var index = 0;
            foreach (var printer in installed)
            {
                if (!string.IsNullOrEmpty(selectedPrinter) && string.Equals(selectedPrinter, printer, System.StringComparison.OrdinalIgnoreCase))
                {
                    // index is read before the ++ below, so the position is zero-based while Id is
                    // one-based. For example, the second entry gets _selectedIdx 1 and Id 2. If
                    // several names match, the last one wins.
                    _selectedIdx = index;
                }
                result.Add(new AvailablePrinter { Id = ++index, Name = printer});
            }
            AvailablePrinters = new ObservableCollection<AvailablePrinter>(result);

            InitializeComponent();

            Title = L10N.UiText_AppTitle;
        }

        public async Task<int> ChoosePrinterAsync(Window owner)
        {
            if (owner != null)
            {
                // The owner is made inert while the dialog is shown, and the finally block undoes
                // this.
                Owner = owner;
                ShowInTaskbar = false;
                ShowActivated = true;
                owner.IsHitTestVisible = false;
                owner.Focusable = false;
                owner.IsEnabled = false;
            }

            try
            {
                if (ShowDialog() == true)
                {
                    // Returns 0 when the user confirmed and -1 otherwise. The chosen printer is
                    // then read from SelectedPrinter.
                    return 0;
                }

                return -1;
            }
            finally
            {
                // Runs even if ShowDialog throws, so the owner window is never left disabled.
                if (owner != null)
                {
                    owner.IsEnabled = true;
                    owner.Focusable = true;
                    owner.IsHitTestVisible = true;
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UIFlow.Current.BringWindowToTop(this);

            PrintersListBox.Focus();
            if (_selectedIdx > -1)
            {
                SelectedPrinterIndex = _selectedIdx;
            }
            else if (AvailablePrinters.Count > 0)
            {
                SelectedPrinterIndex = 0;
            }
            else
            {
                SelectedPrinterIndex = -1;
            }

            // SelectedPrinterIndex is a plain property that raises no change notice, so the
            // binding is told to re-read it into the list box.
            PrintersListBox.GetBindingExpression(Selector.SelectedIndexProperty)?.UpdateTarget();

            // Guards the indexer, because an empty list leaves the index at -1.
            if(SelectedPrinterIndex > -1)
            {
                PrintersListBox.ScrollIntoView(AvailablePrinters[SelectedPrinterIndex]);
            }

            DialogResult = null;
        }

        public ObservableCollection<AvailablePrinter> AvailablePrinters { get; private set; }
        public int SelectedPrinterIndex { get; set; }

        public AvailablePrinter SelectedPrinter { get; private set; }

    
        private void AvailablePrinters_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentPrinter();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectCurrentPrinter();   
        }

        private void SelectCurrentPrinter()
        {
            // SelectedItem is null when nothing is selected, for example in an empty list. In that
            // case the dialog closes with a false result.
            AvailablePrinter printer = (AvailablePrinter) PrintersListBox.SelectedItem;
            if (printer != null)
            {
                SelectedPrinter = printer;
                DialogResult = true;
            }
            else
                DialogResult = false;
        }

        private void PrintersListBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return with no selection is ignored, so the dialog stays open.
            if (e.Key == Key.Return && PrintersListBox.SelectedIndex > -1)
            {
                SelectCurrentPrinter();
            }
        }
    }

    /// <summary>
    /// One list row. Id is the one-based display position and Name is the printer name used for
    /// printing.
    /// </summary>
    public class AvailablePrinter
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
