/*
 * Lets the user fetch a CRM module's schema and store its field definitions in the shared Config.
 * Opening the window clears the parent's schema, CSV and mapping menu checks and prefills the URL
 * and module from settings. The load button lowercases and trims the module, builds and checks the
 * schema URL, and asks CrmManager for editable fields. For contacts it adds two account relation
 * pseudo-fields, then stores both field maps and the module in Config and re-checks only the
 * schema menu item. ParentMainWindow, CrmManager and Config must be assigned before the window is
 * shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Serilog.Events;

namespace CsvToCrmWpf
{
    /// <summary>
    /// Interaction logic for SchemaWindow.xaml
    /// </summary>
    public partial class SchemaWindow
    {
        public MainWindow ParentMainWindow { get; set; }
        public CrmRestManager CrmManager;
        public Config Config;

        public SchemaWindow()
        {
            InitializeComponent();
            Loaded += SchemaWindow_Loaded;
        }

        private void SchemaWindow_Loaded(object sender, RoutedEventArgs routedEventArgs)
        {
            ParentMainWindow.MISchema.IsChecked = false;
            ParentMainWindow.MICsv.IsChecked = false;
            ParentMainWindow.MIMapping.IsChecked = false;
            CrmUrlTextBox.Text = Properties.Settings.Default.CrmUrl;
            ModuleTextBox.Text = Properties.Settings.Default.Module;
            ModuleTextBox.Focus();
            ModuleTextBox.SelectionStart = 0;
            // Selects the whole module name so that typing replaces it.
            ModuleTextBox.SelectionLength = ModuleTextBox.Text.Length;
        }

        private string AutoCorrect(string input)
        {
            // For example "  Contacts " becomes "contacts".
            return input.ToLower().Trim();
        }

        private void SchemaLoadButton_Click(object sender, RoutedEventArgs e)
        {
            ResultTextBox.Text = "Loading, please wait...";
            string url = CrmUrlTextBox.Text;
            string module = AutoCorrect(ModuleTextBox.Text);
            ModuleTextBox.Text = module;

            // The text-box URL is only checked and displayed; GetEditableFieldsFromSchema receives
            // just the module. An empty URL gives "/api/v1/schema/contacts", which is not
            // absolute, so the warning is shown and nothing is loaded.
            string fullRestUrl = url + "/api/v1/schema/" + module;
            if (Uri.IsWellFormedUriString(fullRestUrl, UriKind.Absolute))
            {
                SchemaUrlTextBox.Text = fullRestUrl;
            }
            else
            {
                MessageBox.Show("Invalid Schema Url: " + Environment.NewLine + fullRestUrl, "Invalid Url", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var schemaAttributePropertiesMap = CrmManager.GetEditableFieldsFromSchema(module, out string errorMessage);

                // A null map is turned into an exception so the catch below reports errorMessage
                // in the same dialog as any other failure.
                if (schemaAttributePropertiesMap == null)
                {
                    throw new Exception("Exception: " + errorMessage);
                }

                if (schemaAttributePropertiesMap.Count > 0)
                {
                    ResultTextBox.Text = $"{schemaAttributePropertiesMap.Count} editable field definitions loaded.";

                    // Special fields for Contacts: Account.company_vat_code, Account.name
                    if (module == "contacts")
                    {
                        var accountVatCodeField = CreateSpecialSchemaFieldMapping("Account: Vat-code", "accounts", "company_vat_code");
                        schemaAttributePropertiesMap.Add(accountVatCodeField.Key, accountVatCodeField.SchemaAttributeProperties);
                        var accountNameField = CreateSpecialSchemaFieldMapping("Account: Name", "accounts", "name");
                        schemaAttributePropertiesMap.Add(accountNameField.Key, accountNameField.SchemaAttributeProperties);
                    }

                    // Config changes only once at least one editable field was found; a zero count
                    // leaves the previous schema in place.
                    Config.SchemaAttributePropertiesMap = schemaAttributePropertiesMap;
                    Config.SchemaModule = module;
                    Properties.Settings.Default.Module = module;

                    var nonEditableSchemaAttributePropertiesMap = CrmManager.GetNonEditableFieldsFromSchema(module, out string errorMsg);
                    // A null or empty result becomes an empty dictionary, so after a successful
                    // load NonEditableSchemaAttributePropertiesMap is never null.
                    if (nonEditableSchemaAttributePropertiesMap != null && nonEditableSchemaAttributePropertiesMap.Count > 0)
                    {
                        Config.NonEditableSchemaAttributePropertiesMap = nonEditableSchemaAttributePropertiesMap;
                    }
                    else
                    {
                        Config.NonEditableSchemaAttributePropertiesMap = new Dictionary<string, CrmRestManager.SchemaAttributeProperties>();
                    }

                    ParentMainWindow.MISchema.IsChecked = true;
                    ParentMainWindow.Log("Loaded Schema: " + fullRestUrl, LogEventLevel.Information);
                    // Persists the Module setting assigned above, which is saved only on this
                    // success path.
                    Properties.Settings.Default.Save();
                }
                else
                {
                    ResultTextBox.Text = "No editable fields for current user.";
                }
            }
            catch (Exception exception)
            {
                MessageBox.Show("Failed to load schema: " + Environment.NewLine + fullRestUrl + Environment.NewLine + exception.Message, "Failed To Load Schema", MessageBoxButton.OK, MessageBoxImage.Error);
                ResultTextBox.Text = "Failed to load schema.";
            }
        }

        /// <summary>
        /// Pairs a map key with the properties built for it, so the caller can add both to the
        /// schema map in one step.
        /// </summary>
        public class SpecialSchemaAttributeProperties
        {
            public string Key { get; set; }
            public CrmRestManager.SchemaAttributeProperties SchemaAttributeProperties { get; set; }
        }

        public SpecialSchemaAttributeProperties CreateSpecialSchemaFieldMapping(string label, string relatedModule,
            string relatedField)
        {
            var output = new SpecialSchemaAttributeProperties();
            // Marks the entry as a read-only, non-editable field of type "special.relation" that
            // names a field in relatedModule.
            var container = new CrmRestManager.SchemaAttributeProperties
            {
                Type = "special.relation",
                Readonly = true,
                Editable = false,
                Label = label,
                RelatedModule = relatedModule,
                RelatedField = relatedField
            };
            
            output.SchemaAttributeProperties = container;
            // For example ("accounts", "name") gives the key "accounts.name".
            output.Key = container.RelatedModule + "." + container.RelatedField;
            return output;
        }
    }
}
