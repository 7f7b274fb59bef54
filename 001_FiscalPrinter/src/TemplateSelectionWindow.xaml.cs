/*
 * Lets the user choose one template from a JSON array in a modal list. The constructor reads each
 * element's "Id" and "Title" as strings into AvailableTemplate rows. ChooseTemplate disables the
 * owner, shows the dialog, and returns the chosen template or null. On load the first row is
 * preselected. Double-click, OK, or Return with a row selected set SelectedTemplate and close the
 * dialog.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace FiscalPrinter
{
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class TemplateSelectionWindow : Window
    {
        public TemplateSelectionWindow(JArray availableTemplates)
        {
            AvailableTemplates = new ObservableCollection< AvailableTemplate>();
            foreach (var availableTemplate in availableTemplates)
            {
                // An element without an "Id" or "Title" key gives a null string here rather than
                // an exception.
                AvailableTemplates.Add(new AvailableTemplate { Id = (string)availableTemplate["Id"], Name = (string)availableTemplate["Title"]});
            }
            
            InitializeComponent();

            Title = L10N.UiText_AppTitle;
        }

        public AvailableTemplate ChooseTemplate(System.Windows.Window owner)
        {
            if (owner != null)
            {
                Owner = owner;
                ShowInTaskbar = false;
                ShowActivated = true;
                owner.IsHitTestVisible = false;
                owner.Focusable = false;
                owner.IsEnabled = false;
            }

            try
            {
                // A null is returned unless the dialog was confirmed and a template was actually
                // stored.
                if (ShowDialog() == true && SelectedTemplate != null)
                {
                    return SelectedTemplate;
                }

                return null;
            }
            finally
            {
                // Runs even if ShowDialog throws, so the owner is always re-enabled.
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
            
            TemplatesListBox.Focus();
            if (AvailableTemplates.Count > 0)
            {
                SelectedTemplateIndex = 0;
            }
            else
            {
                SelectedTemplateIndex = -1;
            }

            // SelectedTemplateIndex raises no change notice, so the binding is pushed to the list
            // box by hand.
            TemplatesListBox.GetBindingExpression(Selector.SelectedIndexProperty)?.UpdateTarget();

            // Skipped for an empty list, where the index is -1 and the indexer would throw.
            if (SelectedTemplateIndex > -1)
            {
                TemplatesListBox.ScrollIntoView(AvailableTemplates[SelectedTemplateIndex]);
            }

            DialogResult = null;
        }

        public ObservableCollection<AvailableTemplate> AvailableTemplates { get; private set; }
        public int SelectedTemplateIndex { get; set; }

        public AvailableTemplate SelectedTemplate { get; private set; }

    
        private void AvailableTemplates_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            SelectCurrentTemplate();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            SelectCurrentTemplate();
        }

        private void SelectCurrentTemplate()
        {
            // A null SelectedItem closes the dialog with a false result, so ChooseTemplate returns
            // null.
            AvailableTemplate template = (AvailableTemplate) TemplatesListBox.SelectedItem;
            if (template != null)
            {
                SelectedTemplate = template;
                DialogResult = true;
            }
            else
                DialogResult = false;
        }

        private void TemplatesListBox_OnKeyDown(object sender, KeyEventArgs e)
        {
            // Return does nothing until a row is selected.
            if (e.Key == Key.Return && TemplatesListBox.SelectedIndex > -1)
            {
                SelectCurrentTemplate();
            }
        }
    }

    /// <summary>
    /// One list row. Id is the template's identifier string from the JSON, and Name comes from its
    /// "Title".
    /// </summary>
    public class AvailableTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
