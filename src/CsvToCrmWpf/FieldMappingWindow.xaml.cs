/*
 * Builds a WPF grid with one row per CSV column. In each row the user picks a CRM schema attribute
 * label, and one row is marked as the matching key. The finished mapping is then validated into
 * the shared Config. Controls are created in code and found again by name through GetGridObject,
 * using the 1-based grid row as a name suffix, while MappingMatrix keeps each row's control names
 * keyed by 0-based column. Validation runs in two steps: IsFaultyMapping resolves labels to schema
 * names, fills and colours the type and field cells and rejects bad combinations; SetMapping then
 * reads those filled cells into a ColumnMapping, stores it on Config and caches it as JSON. The
 * parent's MIMapping check state acts as the "validated" flag: it is cleared on load, on failures
 * and on Clear, set only when SetMapping succeeds, and required before saving.
 */
using Microsoft.Win32;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

/* GUI to map the rows of csv input file to the crm columns for import purposes.
 * 1) Opens a UI window with a Grid layout. 
 * 2) Loads any existing ColumnInfo information from csv import file to grid, and updates pertinent Config properties. 
 * 3) Takes the schema attributes from Config, and sets them as the comboBox values
 * 4) The user can map the loaded schema attributes into the csv columns
 * 5) The mapping can be saved into a json file
 * 6) The mapping can also be loaded from a previously saved json file
 * 7) The user checks that the Grid's mapping is valid from "Check button" click, after which
 * 8) The mapping, if valid, is written to UI accordingly, and saved into the Config properties
 * 
 */
namespace CsvToCrmWpf
{
    /// <summary>
    /// Interaction logic for FieldMappingWindow.xaml
    /// </summary>
    public partial class FieldMappingWindow : Window
    {
        /// <summary>
        /// Source of the column count, CSV column names, module and both schema attribute maps, and
        /// the target for the validated mapping, key field and formulas. It must be assigned before
        /// the window loads, because the Loaded handler dereferences it without a null check.
        /// </summary>
        public Config Config;

        /// <summary>
        /// Must also be set before Loaded. Its MICsv state gates building the grid, and its
        /// MIMapping state is the validated flag read by SaveJsonButton_Click.
        /// </summary>
        public MainWindow ParentMainWindow { get; set; }

        /// <summary>
        /// One entry per CSV column, keyed by 0-based column. Position 0 of each list holds that
        /// column id as text, and positions 2 to 5 hold the names of the row's combo box, key check
        /// box, type label and field text box, which SetMapping passes to GetGridObject.
        /// </summary>
        public Dictionary<byte, List<string>> MappingMatrix { get; set; }

        /// <summary>
        /// Copied into the Name of the mappings built by SetMapping and by the Clear handler.
        /// </summary>
        public string JsonFilename { get; set; }

        /// <summary>
        /// Delegate shapes passed to the grid's Dispatcher.Invoke, one for reading a definition
        /// count and one for adding definitions.
        /// </summary>
        private delegate byte ByteDelegate();

        private delegate void VoidDelegate(byte iByte);

        /// <summary>
        /// DataContext is the window itself, so XAML bindings resolve against this instance; the
        /// grid is built in the Loaded handler, by which time Config and ParentMainWindow must have
        /// been assigned.
        /// </summary>
        public FieldMappingWindow()
        {
            InitializeComponent();
            Loaded += FieldMappingWindow_Loaded;
            this.DataContext = this;
        }

        /// <summary>
        /// Builds the heading and one data row per Config.CsvColumnInfo entry. Any exception,
        /// including the one thrown when no CSV is open, is shown in a message box and stops the
        /// build at that point.
        /// </summary>
        private void FieldMappingWindow_Loaded(object sender, RoutedEventArgs routedEventArgs)
        {

            // Cleared first so a mapping from an earlier session counts as unvalidated until it is
            // validated again in this window.
            ParentMainWindow.MIMapping.IsChecked = false;
            
            try
            {
                if (!ParentMainWindow.MICsv.IsChecked)
                {

                    throw new Exception("Csv file not yet open.");
                }

                // Save stays disabled until ValidateButton_Click gets through both validation
                // steps.
                SaveJsonButton.IsEnabled = false;
                Heading.Text = $"Module: " +
                             $"{Helper.CapitalizeFirstLetterAndAfterUnderscore(Config.SchemaModule)} • " +
                             $"{Config.ColumnCount} columns in " +
                             $"{Path.GetFileName(ParentMainWindow.CurrentFileInfo.FileName)}";
                // Restores the module tools text and the field formula flag from the user settings
                // that SetMapping writes on each validation.
                ModuleToolsTextBox.Text = Properties.Settings.Default.ModuleToolsList;
                FieldFormulaCheckBox.IsChecked = Properties.Settings.Default.RunFieldFormulas;
                // One extra row holds the headings: 12 CSV columns give 13 rows, with headings in
                // row 0 and data in rows 1 to 12.
                GridRows = (byte) (Config.ColumnCount + 1);
                // Six columns: number, CSV value, CRM label combo, key, type and CRM field,
                // matching the labels placed by HeadingRow.
                GridColumns = 6;
                HeadingRow();

                // index is the 1-based grid row, and the matrix key is index - 1, so keys line up
                // with CsvColumnId values; WriteToGrid reverses this with row = CsvColumnId + 1.
                byte index = 0;
                Dictionary<byte, List<string>> mappingMatrix = new Dictionary<byte, List<string>>();
                foreach (var csvValue in Config.CsvColumnInfo)
                {
                    index++;
                    var row = CreateRow(index, csvValue);
                    mappingMatrix.Add((byte)(index - 1), row);
                }

                // Assigned only after every row is built, so if CreateRow throws, the property
                // keeps its earlier value.
                MappingMatrix = mappingMatrix;
            }
            catch (Exception e)
            {
                MessageBox.Show("Cannot show Field Mapping window. Exception: " + e.Message,
                    "Error", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Generic helper method to find the correct <see cref="Grid"/> child element.
        /// Named elements are stored for reading purposes. 
        /// </summary>
        /// <typeparam name="T">Expected type of the element</typeparam>
        /// <param name="name">Name of the grid element, usually based on row index</param>
        /// <param name="objectType">An instance of expected element type, can be <see cref="Label"/>, <see cref="TextBox"/>, <see cref="ComboBox"/> or <see cref="CheckBox"/></param>
        /// <returns>Found <see cref="Grid"/> child element as an object</returns>
        private object GetGridObject<T>(string name, T objectType)
        {
            // Scans every grid child on each lookup. The type must match exactly by
            // assembly-qualified name, so the sample instance only supplies its type and
            // subclasses are not matched. The first child whose name matches is returned.
            foreach (var child in MappingGrid.Children)
                if (child != null &&
                    child.GetType().UnderlyingSystemType.AssemblyQualifiedName ==
                    objectType.GetType().AssemblyQualifiedName)
                    try
                    {
                        // Exceptions from the name check are swallowed and the scan moves on. The
                        // method returns null when nothing matches, and each caller decides
                        // whether that is an error.
                        if (CheckName(child, name)) return child;
                    }
                    catch (Exception)
                    {
                        //ignored
                    }

            return null;
        }

        /// <summary>
        /// Exact type tests for the four control kinds the grid uses; any other type gives false,
        /// so it is never matched by name.
        /// </summary>
        private static bool CheckName(object obj, string name)
        {
            if (obj.GetType() == typeof(Label)) return (((Label) obj).Name == name);
            if (obj.GetType() == typeof(CheckBox)) return (((CheckBox) obj).Name == name);
            if (obj.GetType() == typeof(TextBox)) return (((TextBox) obj).Name == name);
            return obj.GetType() == typeof(ComboBox) && (((ComboBox) obj).Name == name);
        }

        /// <summary>
        /// Places six named heading labels in row 0, columns 0 to 5. Each label is 2 units wider
        /// than the data control that CreateRow puts below it (40/38, 100/98, 200/198, 36/34,
        /// 100/98, 160/158).
        /// </summary>
        private void HeadingRow()
        {
            Label lbl = new Label
            {
                Name = $"Col1Label",
                Content = $"Col #",
                Width = 40,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 0);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);

            lbl = new Label
            {
                Name = $"Col2Label",
                Content = $"Csv Value",
                Width = 100,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 1);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);

            lbl = new Label
            {
                Name = $"Col3Label",
                Content = $"Crm Field Label",
                Width = 200,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 2);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);

            lbl = new Label
            {
                Name = $"Col4Label",
                Content = $"Key",
                Width = 36,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 3);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);

            lbl = new Label
            {
                Name = $"Col5Label",
                Content = $"Type",
                Width = 100,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 4);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);

            lbl = new Label
            {
                Name = $"Col6Label",
                Content = $"Crm Field",
                Width = 160,
                Height = 40,
                Margin = new Thickness(2),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.Beige)
            };
            Grid.SetColumn(lbl, 5);
            Grid.SetRow(lbl, 0);
            MappingGrid.Children.Add(lbl);
        }

        /// <summary>
        /// Adds the six controls of one data row at grid row `row` (1-based) and returns the list
        /// stored in MappingMatrix. The number and CSV value labels get no Name, so GetGridObject
        /// can never find them.
        /// </summary>
        private List<string> CreateRow(byte row, string csvValue)
        {
            List<string> rowElements = new List<string>();
            Label gridLbl = new Label
            {
                Content = $"{row}",
                Width = 38,
                Height = 40,
                Margin = new Thickness(2, 4, 2, 3),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.White)
            };
            Grid.SetColumn(gridLbl, 0);
            Grid.SetRow(gridLbl, row);
            MappingGrid.Children.Add(gridLbl);
            // The displayed number is 1-based but the stored id is 0-based: row 3 shows "3" and
            // stores "2", which SetMapping parses into CsvColumnId.
            rowElements.Add($"{row - 1}");

            gridLbl = new Label
            {
                Content = csvValue,
                Width = 98,
                Height = 40,
                Margin = new Thickness(2, 4, 2, 3),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.White)
            };
            Grid.SetColumn(gridLbl, 1);
            Grid.SetRow(gridLbl, row);
            MappingGrid.Children.Add(gridLbl);
            rowElements.Add("csvValue");

            // Each combo gets its own item array from LoadComboBoxItems. SelectedValue "" selects
            // the leading empty entry, which validation treats as an unmapped column.
            ComboBox cmbBox = new ComboBox
            {
                Name = $"ComboBox{row}",
                Width = 198,
                Height = 24,
                ItemsSource = LoadComboBoxItems(),
                SelectedValue = "",
                Margin = new Thickness(0, 0, 0, 2)
            };
            Grid.SetColumn(cmbBox, 2);
            Grid.SetRow(cmbBox, row);
            MappingGrid.Children.Add(cmbBox);
            rowElements.Add($"ComboBox{row}");

            // Key check box. IsFaultyMapping requires exactly one to be checked among the rows
            // that have a selected label.
            CheckBox chkbox = new CheckBox
            {
                Name = $"KeyCheckBox{row}",
                IsEnabled = true,
                IsChecked = false,
                Width = 34,
                Height = 34,
                Margin = new Thickness(6, 8, 2, 0),
                BorderThickness = new Thickness(2)
            };
            Grid.SetColumn(chkbox, 3);
            Grid.SetRow(chkbox, row);
            MappingGrid.Children.Add(chkbox);
            rowElements.Add($"KeyCheckBox{row}");

            // Starts empty and is filled by WriteTypeToGrid during validation or by WriteToGrid
            // from a loaded mapping; SetMapping reads its Content as the field type.
            gridLbl = new Label
            {
                Name = $"TypeLabel{row}",
                Content = "",
                Width = 98,
                Height = 40,
                Margin = new Thickness(2, 4, 2, 3),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.White)
            };
            Grid.SetColumn(gridLbl, 4);
            Grid.SetRow(gridLbl, row);
            MappingGrid.Children.Add(gridLbl);
            rowElements.Add($"TypeLabel{row}");

            // Read-only, so its text (the schema name) comes only from validation or a loaded
            // mapping. SetMapping treats an empty text as an unmapped row and skips it.
            TextBox txtBox = new TextBox()
            {
                Name = $"CrmField{row}",
                Width = 158,
                Height = 24,
                Margin = new Thickness(2, 0, 2, 3),
                Foreground = new SolidColorBrush(Colors.Black),
                Background = new SolidColorBrush(Colors.White),
                IsReadOnly = true
            };
            Grid.SetColumn(txtBox, 5);
            Grid.SetRow(txtBox, row);
            Binding txtBinding = new Binding("Text")
            {
                Mode = BindingMode.TwoWay,
                Source = txtBox.Text
            };
            txtBox.SetBinding(TextBox.TextProperty, txtBinding);
            MappingGrid.Children.Add(txtBox);
            rowElements.Add($"CrmField{row}");

            return rowElements;
        }

        private IEnumerable<string> LoadComboBoxItems()
        {
            // Works on a copy so that removing "id" below leaves
            // Config.SchemaAttributePropertiesMap untouched. Example: editable keys id, name,
            // cf_extra with labels "ID", "Name", "Extra", and non-editable "Created", give "",
            // "ID", "Name", "Extra", "Created".
            Dictionary<string, CrmRestManager.SchemaAttributeProperties>
                values = new Dictionary<string, CrmRestManager.SchemaAttributeProperties>(Config.SchemaAttributePropertiesMap);
            // add empty
            List<string> returnValues = new List<string> { "" };
            // add id first
            if (values.ContainsKey("id"))
            {
                // Only a key exactly equal to "id" gets this place right after the empty entry; it
                // is removed from the copy so it is not listed again among the normal fields.
                returnValues.Add(values["id"].Label);
                values.Remove("id");
            }
            // add normal import fields
            var importFieldLabels = values.Where(x => !x.Key.StartsWith("cf_"))
                .Select(kvp => kvp.Value.Label)
                .ToList();
            // Sorted by label text, not by schema key; labels are what the user sees and what
            // IsFaultyMapping matches back to schema names.
            importFieldLabels.Sort();
            returnValues.AddRange(importFieldLabels.ToArray());
            // add cf_ fields
            var customFieldLabels = values.Where(x => x.Key.StartsWith("cf_"))
                .Select(kvp => kvp.Value.Label)
                .ToList();
            customFieldLabels.Sort();
            returnValues.AddRange(customFieldLabels.ToArray());
            // add view values 
            var nonEditableFieldLabels = Config.NonEditableSchemaAttributePropertiesMap
                .Select(kvp => kvp.Value.Label)
                .ToList();
            nonEditableFieldLabels.Sort();
            // Non-editable labels come last and are not excluded from the list; IsFaultyMapping
            // and SetMapping then allow them only as the key column.
            returnValues.AddRange(nonEditableFieldLabels.ToArray());
            return returnValues.ToArray();
        }

        /// <summary>
        /// Reads and resizes the grid's column definitions through its Dispatcher, so the work runs
        /// on the thread that owns MappingGrid.
        /// </summary>
        public byte GridColumns
        {
            get
            {
                var gridColDelegate = new ByteDelegate(GetColumns);
                return (byte) MappingGrid.Dispatcher.Invoke(gridColDelegate);
            }
            set
            {
                // The setter only ever adds definitions, never removes them.
                if (GridColumns > 0)
                {
                    // Example: 4 existing columns and value 6 give difference -2, so 2 are added;
                    // 8 existing and value 6 give 2, so nothing changes; equal counts add 0.
                    var difference = (sbyte) (GridColumns - value);
                    if (difference <= 0)
                    {
                        var gridColDelegate = new VoidDelegate(AddColDefinitions);
                        MappingGrid.Dispatcher.Invoke(gridColDelegate, (byte) Math.Abs(difference));
                    }
                }
                else
                {
                    // With no definitions yet, exactly `value` columns are added.
                    var gridColDelegate = new VoidDelegate(AddColDefinitions);
                    MappingGrid.Dispatcher.Invoke(gridColDelegate, value);
                }
            }
        }

        /// <summary>
        /// Same grow-only logic as GridColumns, applied to rows. In the Loaded handler the first
        /// assignment on an empty grid adds ColumnCount + 1 rows.
        /// </summary>
        public byte GridRows
        {
            get
            {
                var gridRowDelegate = new ByteDelegate(GetRows);
                return (byte) MappingGrid.Dispatcher.Invoke(gridRowDelegate);
            }
            set
            {
                if (GridRows > 0)
                {
                    // Example: 5 existing rows and value 13 give difference -8, so 8 rows are
                    // added to reach 13.
                    var difference = (sbyte) (GridRows - value);
                    if (difference <= 0)
                    {
                        var gridRowDelegate = new VoidDelegate(AddRowDefinitions);
                        MappingGrid.Dispatcher.Invoke(gridRowDelegate, (byte) Math.Abs(difference));
                    }
                }
                else
                {
                    var gridRowDelegate = new VoidDelegate(AddRowDefinitions);
                    MappingGrid.Dispatcher.Invoke(gridRowDelegate, value);
                }
            }
        }

        private byte GetRows()
        {
            // The count is cast to byte, matching the property type.
            return (byte) MappingGrid.RowDefinitions.Count;
        }

        private byte GetColumns()
        {
            return (byte) MappingGrid.ColumnDefinitions.Count;
        }

        /// <summary>
        /// Appends iRows auto-height rows; passing 0 adds none.
        /// </summary>
        private void AddRowDefinitions(byte iRows)
        {
            for (byte i = 1; i <= iRows; i++)
            {
                RowDefinition r = new RowDefinition
                {
                    Height = GridLength.Auto
                };
                MappingGrid.RowDefinitions.Add(r);
            }
        }

        /// <summary>
        /// Appends iCols auto-width columns, so each column sizes to its widest control.
        /// </summary>
        private void AddColDefinitions(byte iCols)
        {
            for (byte i = 1; i <= iCols; i++)
            {
                ColumnDefinition c = new ColumnDefinition
                {
                    Width = GridLength.Auto
                };
                MappingGrid.ColumnDefinitions.Add(c);
            }
        }

        /// <summary>
        /// Failures are reported in a box and clear the validated flag instead of propagating, so
        /// IsFaultyMapping still goes on with its checks.
        /// </summary>
        private void WriteTypeToGrid(byte row, string typeString)
        {
            try
            {
                var typeLabelObject = GetGridObject($"TypeLabel{row}", new Label());
                Label typeLabel = (Label) typeLabelObject ?? throw new NullReferenceException($"Could not find Label object for type of row {row}");
                typeLabel.Content = typeString;
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception while setting type: " + e.Message, "Type Setting Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
            }
        }

        /// <summary>
        /// Writes the resolved schema name, which SetMapping later reads back as FieldName;
        /// failures are handled like those in WriteTypeToGrid.
        /// </summary>
        private void WriteFieldToGrid(byte row, string fieldName)
        {
            try
            {
                var fieldTextBoxObject = GetGridObject($"CrmField{row}", new TextBox());
                TextBox fieldTextBox = (TextBox) fieldTextBoxObject ??
                                       throw new NullReferenceException(
                                           $"Could not find TextBox object for field of row {row}");
                fieldTextBox.Text = fieldName;
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception while setting field: " + e.Message, "Field Setting Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
            }
        }

        #region ValidateClick
        /// <summary>
        /// IsFaultyMapping must run first, because it fills the type and field cells that
        /// SetMapping reads. Save is enabled and the parent is notified only when both steps
        /// succeed.
        /// </summary>
        private void ValidateButton_Click(object sender, RoutedEventArgs e)
        {
            if (IsFaultyMapping())
            {
                SaveJsonButton.IsEnabled = false;
                return;
            }

            if (!SetMapping()) return;

            SaveJsonButton.IsEnabled = true;
            ParentMainWindow.ValidationSuccessful();
        }
        #endregion

        /// <summary>
        /// Rejects a mapping saved for another CRM URL or another module before the grid is
        /// touched. Checks that fail after WriteToGrid leave the loaded values in the grid, show a
        /// box and clear the validated flag.
        /// </summary>
        private void ValidateLoaded(ColumnData.ColumnMapping loadedColumnMapping)
        {
            try
            {
                if(loadedColumnMapping.CrmUrl != Properties.Settings.Default.CrmUrl)
                    throw new Exception("Loaded mapping is for a different CRM.");
                if (loadedColumnMapping.Module != Config.SchemaModule)
                    throw new Exception("Loaded mapping is for a different module than selected.");
                // The mapping goes into the grid first, because IsFaultyMapping and SetMapping
                // read the controls, not the loaded object.
                WriteToGrid(loadedColumnMapping);
                if (!Helper.ValidateDateTimeFormula(loadedColumnMapping.DateTimeMapping))
                    throw new Exception("DateTime formula is invalid.");
                if (IsFaultyMapping())
                    throw new Exception("Validation for loaded json failed.");
                // SetMapping shows its own error and clears the flag on failure, so this method
                // only returns.
                if (!SetMapping()) return;

                ParentMainWindow.ValidationSuccessful();
                ParentMainWindow.Log(!String.IsNullOrWhiteSpace(loadedColumnMapping.Name) ? 
                    "Validated Field Mapping: " + loadedColumnMapping.Name : "Validated Field Mapping.", LogEventLevel.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception while validating loaded field mapping: " + e.Message, "Field Mapping Error"
                    , MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
            }
        }
        
        /// <summary>
        /// Finds each mapped column's controls by the row name CsvColumnId + 1 and copies the
        /// label, key flag, type and field name into them. Rows the mapping does not mention keep
        /// their current values. When no control has the expected name, the cast yields null and
        /// the next property assignment throws NullReferenceException to the caller.
        /// </summary>
        private void WriteToGrid(ColumnData.ColumnMapping columnMapping)
        {
            // A null formula becomes empty text rather than leaving the previous formula in place.
            DateTimeFormulaTextBox.Text = columnMapping.DateTimeMapping ?? "";

             foreach (var mappedColumn in columnMapping.Columns)
            {
                var row = mappedColumn.CsvColumnId + 1;
                var comboBoxObject = GetGridObject($"ComboBox{row}", new ComboBox());
                var comboBox = (ComboBox) comboBoxObject;
                comboBox.SelectedValue = mappedColumn.FieldData.FieldLabel;
                comboBox.Background = new SolidColorBrush(Colors.White);

                var checkBoxObject = GetGridObject($"KeyCheckBox{row}", new CheckBox());
                var checkBox = (CheckBox) checkBoxObject;
                checkBox.IsChecked = mappedColumn.FieldData.MatchingField;
                checkBox.Background = new SolidColorBrush(Colors.White);

                var typeLabelObject = GetGridObject($"TypeLabel{row}", new Label());
                Label typeLabel = (Label) typeLabelObject;
                typeLabel.Content = mappedColumn.FieldData.FieldType;
                
                var crmFieldTextBoxObject = GetGridObject($"CrmField{row}", new TextBox());
                var crmFieldTextBox = (TextBox)crmFieldTextBoxObject;
                crmFieldTextBox.Text = mappedColumn.FieldData.FieldName ?? "";
                crmFieldTextBox.Background = new SolidColorBrush(Colors.White);
            }
        } 
        
        /// <summary>
        /// Returns true after storing the mapping on Config, caching it as JSON, saving Config and
        /// setting the validated flag. Any failure shows a box, clears the flag and returns false.
        /// It relies on IsFaultyMapping having already written field names and types into the grid.
        /// </summary>
        private bool SetMapping()
        {
            try
            {
                // Checks data
                var localParsedModuleToolIds = ParseModuleToolList(ModuleToolsTextBox.Text, out var success);
                // The parser drops non-numeric entries instead of failing, so this branch is
                // reached only when parsing itself throws.
                if (!success)
                    throw new ArgumentException(
                        $"Faulty input for module tools parameter. Integer values must be separated with a comma.");
                Config.ModuleTools = localParsedModuleToolIds;
                // These settings are saved before the DateTime check below, so they persist even
                // if that check then fails.
                Properties.Settings.Default.ModuleToolsList = ModuleToolsTextBox.Text;
                Config.UseFieldFormulas = FieldFormulaCheckBox.IsChecked == true;
                Config.FieldFormulaCode = "fi_fi";
                Properties.Settings.Default.RunFieldFormulas = Config.UseFieldFormulas;
                Properties.Settings.Default.Save();
                if (!Helper.ValidateDateTimeFormula(DateTimeFormulaTextBox.Text))
                    throw new ArgumentException(
                        $"Faulty DateTime formula: Parsing current date to given format failed.");
                // The formula was checked just above, so Config only ever receives one that
                // Helper.ValidateDateTimeFormula accepted here.
                Config.DateTimeFormula = DateTimeFormulaTextBox.Text;

                // Setup mapping
                ColumnData.ColumnMapping columnMapping = new ColumnData.ColumnMapping()
                {
                    CrmUrl = Properties.Settings.Default.CrmUrl,
                    Module = Config.SchemaModule,
                    Name = JsonFilename,
                    DateTimeMapping = Config.DateTimeFormula
                };

                // configColumns collects the schema names in row order, and fieldKeyName receives
                // the name of the checked row.
                List<ColumnData.Column> columnList = new List<ColumnData.Column>();
                StringCollection configColumns = new StringCollection();
                string fieldKeyName = null;

                // eachIndex advances only for rows that are kept, giving dense Index values. With
                // columns 1 and 3 mapped out of 0 to 3, the results are Index 0 with CsvColumnId 1
                // and Index 1 with CsvColumnId 3.
                int eachIndex = 0;
                foreach (var matrixRow in MappingMatrix.Values)
                {
                    // Loop for each row in the UI grid
                    ColumnData.Column listColumn = new ColumnData.Column();
                    ColumnData.FieldData fieldData = new ColumnData.FieldData();

                    var gridObject = GetGridObject(matrixRow[5], new TextBox());
                    if (gridObject == null)
                        throw new NullReferenceException($"Could not find gridObject for field of row {eachIndex + 1}");
                    var crmField = (TextBox) gridObject;
                    if (crmField == null)
                        throw new NullReferenceException($"Could not find TextBox object for field of row {eachIndex + 1}");
                    fieldData.FieldName = crmField.Text;

                    // A row with empty field text (never validated, or reset by ClearEmptyValues)
                    // is left out of the mapping entirely.
                    if (!string.IsNullOrWhiteSpace(fieldData.FieldName))
                    {
                        var fieldLabelObject = GetGridObject(matrixRow[2], new ComboBox());
                        if (fieldLabelObject == null)
                            throw new NullReferenceException($"Could not find gridObject for comboBox of row {eachIndex + 1}");
                        var fieldLabelBox = (ComboBox)fieldLabelObject;
                        if (fieldLabelBox == null)
                            throw new NullReferenceException($"Could not find ComboBox object for row {eachIndex + 1}");
                        fieldData.FieldLabel = fieldLabelBox.SelectedValue != null
                            ? fieldLabelBox.SelectedValue.ToString()
                            : "";
                        configColumns.Add(crmField.Text);

                        var keyCheckBoxObject = GetGridObject(matrixRow[3], new CheckBox());
                        if (keyCheckBoxObject == null)
                            throw new NullReferenceException("Could not find CheckBox object.");
                        var keyCheckBox = (CheckBox) keyCheckBoxObject;
                        if (keyCheckBox == null)
                            throw new NullReferenceException("Could not read CheckBox object.");
                        // If several boxes were checked the last one would win, but
                        // IsFaultyMapping has already required exactly one.
                        if (keyCheckBox.IsChecked == true)
                        {
                            fieldKeyName = fieldData.FieldName;
                            fieldData.MatchingField = true;
                        }
                        else
                        {
                            fieldData.MatchingField = false;
                        }

                        var typeLabelObject = GetGridObject(matrixRow[4], new Label());
                        if (typeLabelObject == null)
                            throw new NullReferenceException($"Could not find Label object for type of row {eachIndex + 1}");
                        Label typeLabel = (Label) typeLabelObject;
                        if (typeLabel == null)
                            throw new NullReferenceException($"Could not find Label object for type of row {eachIndex + 1}");
                        // The type label's Content is "" when nothing was written, which then
                        // fails the key type check below if this row is the key.
                        fieldData.FieldType = typeLabel.Content.ToString();

                        // Validity checks
                        if (fieldData.FieldName.ToLower() == "id" && !fieldData.MatchingField)
                            throw new Exception(
                                "Id field can only be used as a matching field - no values can be stored to id field.");
                        // Matched by schema name, the key of the non-editable map.
                        if (Config.NonEditableSchemaAttributePropertiesMap.ContainsKey(fieldData.FieldName) &&
                            !fieldData.MatchingField)
                            throw new Exception("Field " + fieldData.FieldName +
                                                " is not editable, and can only be used as a matching field.");

                        listColumn.FieldData = fieldData;
                        listColumn.Index = eachIndex;
                        // Parses position 0 of the matrix row, the 0-based column id that
                        // CreateRow stored as text.
                        listColumn.CsvColumnId = Helper.StringToInt(matrixRow[0]);
                        // Fails if the matching field is not of a valid key type
                        if (fieldData.MatchingField && !Helper.GetValidKeyTypes().Contains(fieldData.FieldType))
                        {
                            throw new Exception("Invalid matching field selected. Matching field cannot be of type " + 
                                                fieldData.FieldType);
                        }

                        columnList.Add(listColumn);
                        eachIndex++;
                    }
                }

                columnMapping.Columns = columnList;

                Config.ColumnMapping = columnMapping;
                Config.ColumnList = configColumns;
                // A mapping without a key field is rejected, even though the columns were already
                // assigned to Config above.
                if (!String.IsNullOrWhiteSpace(fieldKeyName))
                    Config.KeyField = fieldKeyName;
                else throw new NullReferenceException("Could not get key field from the mapping.");

                // save cached mapping json
                ColumnData colData = new ColumnData();
                colData.SaveJson(columnMapping, true);

                // Finish up
                Config.Save();

                MessageBox.Show(
                    "Column Mapping Validation Successful. You can close the Field Mapping window after you have checked that the setup is correct.",
                    "Validation Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                // The only place in this window that sets the validated flag; SaveJsonButton_Click
                // checks it.
                ParentMainWindow.MIMapping.IsChecked = true;

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Exception while setting field mapping: " + e.Message, "Field Mapping Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
                return false;
            }
        }

        /// <summary>
        /// Example: "3, 7,,x, 12" gives [3, 7, 12] and rewrites the box as "3,7,12". int.TryParse
        /// accepts surrounding spaces and silently drops "x". The Khaki background marks the box as
        /// parsed until Clear resets it to white.
        /// </summary>
        private List<int> ParseModuleToolList(string input, out bool success)
        {
            success = false;
            List<int> localParsedModuleToolIds = new List<int>();
            try
            {
                List<string> cleanedToolIds = new List<string>();
                foreach (var toolIdText in input.Split(new[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries))
                    if (int.TryParse(toolIdText, out var toolId))
                    {
                        localParsedModuleToolIds.Add(toolId);
                        cleanedToolIds.Add(toolId.ToString());
                    }

                ModuleToolsTextBox.Text = string.Join(",", cleanedToolIds);
                ModuleToolsTextBox.Background = new SolidColorBrush(Colors.Khaki);

                success = true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error parsing module tools input: " + e.Message,
                    "Module Tools Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
            }

            return localParsedModuleToolIds;
        }

        /// <summary>
        /// Returns true when the mapping must be rejected, after showing a box with the reason, and
        /// false when every check passes. As side effects it colours the cells and writes type and
        /// field name for each row that has a selected label.
        /// </summary>
        private bool IsFaultyMapping()
        {
            List<int> errorValueIndices = new List<int>();
            List<int> validValueIndices = new List<int>();
            List<int> nonEditableValueIndices = new List<int>();
            int checkBoxCount = 0;
            // store checkboxes for uncheck all in case of faulty mapping
            List<CheckBox> checkBoxList = new List<CheckBox>();
            // store attributeschemanames to not allow duplicate attribute mapping to same attribute
            List<string> schemaNames = new List<string>();

            try
            {
                // ColumnCount starts from 0, rows from 1  
                if (!Helper.ValidateDateTimeFormula(DateTimeFormulaTextBox.Text))
                    throw new ArgumentException($"Faulty DateTime formula: Parsing current date to given format failed.");

                // Resetting rows whose combo is empty first drops their stale field, type and key
                // state, so those rows cannot affect the counts below.
                ClearEmptyValues();

                // index is the grid row (1 to n) used to build control names, while row[3] comes
                // from the matrix entry being enumerated.
                byte index = 0;
                foreach (var row in MappingMatrix.Values)
                {
                    // Headers are not used for processing, skip the first element 
                    index++;
                    var comboGridObject = GetGridObject($"ComboBox{index}", new ComboBox());
                    if (comboGridObject == null)
                        throw new NullReferenceException($"Could not find ComboBox object.");
                    ComboBox cmbBox = (ComboBox) comboGridObject;
                    string selectedValue = cmbBox.SelectedValue != null ? cmbBox.SelectedValue.ToString() : "";
                    if (!string.IsNullOrEmpty(selectedValue))
                    {
                        string selectedSchemaName = "";
                        // Labels are resolved back to schema names by full scans of both maps.
                        // When a label exists in both maps, the non-editable key wins because that
                        // scan runs second. When no label matches, the name stays empty.
                        foreach (var entry in Config.SchemaAttributePropertiesMap)
                        {
                            if (selectedValue == entry.Value.Label)
                                selectedSchemaName = entry.Key;
                        }
                        foreach (var entry in Config.NonEditableSchemaAttributePropertiesMap)
                        {
                            if (selectedValue == entry.Value.Label)
                                selectedSchemaName = entry.Key;
                        }

                        var gridObject = GetGridObject($"CrmField{index}", new TextBox());
                        if (gridObject == null)
                            throw new NullReferenceException($"Could not find TextBox object.");
                        var crmTxtBox = (TextBox) gridObject;

                        
                        // Regular fields
                        if (Config.SchemaAttributePropertiesMap.ContainsKey(selectedSchemaName))
                        {
                            crmTxtBox.Background = new SolidColorBrush(Colors.LightGreen);
                            if (Config.SchemaAttributePropertiesMap.TryGetValue(selectedSchemaName,
                                out CrmRestManager.SchemaAttributeProperties csap))
                            {
                                WriteTypeToGrid(index, csap.Type);
                                WriteFieldToGrid(index, selectedSchemaName);
                            }
                            else
                            {
                                
                                throw new Exception($"Could not get type for for field {selectedSchemaName}.");
                            }

                            validValueIndices.Add(index);
                            // Check that one attribute is only mapped once
                            if (schemaNames.Contains(selectedSchemaName))
                            {
                                crmTxtBox.Background = new SolidColorBrush(Colors.LightYellow);
                                // Highlights earlier rows whose field text equals this schema
                                // name, which WriteFieldToGrid has just written for them.
                                FieldTextBoxToYellowBackground(selectedSchemaName);
                                throw new Exception("Multiple columns mapped to same field.");
                            }

                            schemaNames.Add(selectedSchemaName);
                            }
                        else if (Config.NonEditableSchemaAttributePropertiesMap.ContainsKey(selectedSchemaName))
                        {
                            crmTxtBox.Background = new SolidColorBrush(Colors.Aquamarine);
                            if (Config.NonEditableSchemaAttributePropertiesMap.TryGetValue(selectedSchemaName,
                                out CrmRestManager.SchemaAttributeProperties csap))
                            {
                                WriteTypeToGrid(index, csap.Type);
                                WriteFieldToGrid(index, selectedSchemaName);
                            }
                            else
                            {
                                throw new Exception($"Could not get type for for field {selectedSchemaName}.");
                            }
                            
                            nonEditableValueIndices.Add(index);
                            // Check that one attribute is only mapped once
                            if (schemaNames.Contains(selectedSchemaName))
                            {
                                crmTxtBox.Background = new SolidColorBrush(Colors.LightYellow);
                                FieldTextBoxToYellowBackground(selectedSchemaName);
                                throw new Exception("Multiple columns mapped to same field.");
                            }
                            schemaNames.Add(selectedSchemaName);

                        }
                        // Check for empty field - all that can fail is the key type
                        else if (String.IsNullOrWhiteSpace(selectedSchemaName))
                        {
                            crmTxtBox.Background = new SolidColorBrush(Colors.White);
                            // no more checks 
                        }
                        // Register error field
                        else
                        {
                            crmTxtBox.Background = new SolidColorBrush(Colors.LightPink); 
                            errorValueIndices.Add(index);
                        }

                        var keyCheckGridObject = GetGridObject(row[3], new CheckBox());
                        if (keyCheckGridObject == null) throw new NullReferenceException($"Could not find CheckBox object.");
                        CheckBox keyCheckButton = (CheckBox) keyCheckGridObject;
                        if (keyCheckButton == null)
                            throw new NullReferenceException($"Could not read CheckBox object.");
                        // Only false counts as unchecked, so an indeterminate (null) state counts
                        // as checked.
                        if (keyCheckButton.IsChecked != false)
                        {
                            // Only one key checkbox allowed
                            checkBoxList.Add(keyCheckButton);
                            keyCheckButton.Background = new SolidColorBrush(Colors.LightGreen);
                            checkBoxCount++;
                        }
                        else
                        {
                            keyCheckButton.Background = new SolidColorBrush(Colors.White);
                        }

                        // Non editable can only be used as a matching field
                        if (nonEditableValueIndices.Contains(index))
                        {
                            // A non-editable column must itself be the key.
                            if (keyCheckButton.IsChecked != true)
                                throw new InvalidOperationException($"Non editable fields can only be used as a matching field.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show($"Validation failed. Exception: " + e.Message, "Validation Error", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return true;
            }

            // Checks checkmark count
            if (checkBoxCount != 1)
            {
                foreach (var chkBox in checkBoxList)
                {
                    chkBox.Background = new SolidColorBrush(Colors.LightPink);
                }

                ParentMainWindow.MIMapping.IsChecked = false;
                MessageBox.Show(
                    $"Validation failed. There should be exactly one key field checked.", "Validation Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }

            // Checks schema compatility 
            if (errorValueIndices.Count > 0)
            {
                MessageBox.Show(
                    $"Validation failed. Invalid field definitions detected: set fields not found in loaded schema.",
                    "Field Mapping Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
                return true;
            }
            // checks mapping validity: valid columns mapped and more than one non editable mapped - should use txt input
            if (validValueIndices.Count < 1)
            {
                MessageBox.Show(
                    $"Validation failed. No valid fields to use.",
                    "Field Mapping Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
                return true;
            }

            // At most one non-editable column. Combined with the per-row rule, that column must be
            // the single key.
            if (nonEditableValueIndices.Count > 1)
            {
                MessageBox.Show(
                    $"Validation failed. Non editable fields can only be used as a matching field.",
                    "Field Mapping Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ParentMainWindow.MIMapping.IsChecked = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Resets the field text, key box and type of every row 1 to ColumnCount whose combo has
        /// nothing selected. Per-row exceptions are swallowed so that one missing control does not
        /// stop the remaining rows.
        /// </summary>
        private void ClearEmptyValues()
        {
            for (byte index = 1; index < Config.ColumnCount + 1; index++)
            {
                try
                {
                    var gridObject = GetGridObject($"ComboBox{index}", new ComboBox());
                    if (gridObject == null) throw new NullReferenceException($"Could not find ComboBox object.");
                    var cmbBox = (ComboBox) gridObject;

                    if (cmbBox.SelectedValue != null && cmbBox.SelectedValue.ToString() != "")
                        continue;

                    // Crm Field
                    gridObject = GetGridObject($"CrmField{index}", new TextBox());
                    if (gridObject == null) throw new NullReferenceException($"Could not find TextBox object.");
                    var crmTxtBox = (TextBox) gridObject;
                    crmTxtBox.Text = "";
                    crmTxtBox.Background = new SolidColorBrush(Colors.White);

                    // Primary
                    gridObject = GetGridObject($"KeyCheckBox{index}", new CheckBox());
                    if (gridObject == null) throw new NullReferenceException($"Could not find CheckBox object.");
                    var keyCheck = (CheckBox) gridObject;
                    keyCheck.IsChecked = false;
                    keyCheck.Background = new SolidColorBrush(Colors.White);
                    
                    // Type
                    gridObject = GetGridObject($"TypeLabel{index}", new Label());
                    Label typeLabel = (Label) gridObject;
                    typeLabel.Content = "";
                }
                catch (Exception)
                {
                    // ignored;
                }
            }
        }

        /// <summary>
        /// Turns yellow every field box whose text equals fieldValue, making all rows in a
        /// duplicate mapping visible; missing controls are skipped.
        /// </summary>
        private void FieldTextBoxToYellowBackground(string fieldValue)
        {
            for (byte index = 1; index < Config.ColumnCount + 1; index++)
            {
                try
                {
                    var gridObject = GetGridObject($"CrmField{index}", new TextBox());
                    if (gridObject == null) throw new NullReferenceException($"Could not find TextBox object.");
                    var crmTxtBox = (TextBox) gridObject;

                    if (crmTxtBox.Text == fieldValue)
                    {
                        crmTxtBox.Background = new SolidColorBrush(Colors.LightYellow);
                    }
                }
                catch (Exception)
                {
                    // ignored;
                }
            }
        }

        private void LoadJsonButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog starts in the "Mapping" working folder from Folders.GetWorkingFolder.
                string rootPath = Folders.GetWorkingFolder("Mapping");
                
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "Load Mapping Json",
                    FileName = "",
                    DefaultExt = ".json",
                    Filter = "json files (.json)|*.json",
                    InitialDirectory = rootPath
                };

                if (dlg.ShowDialog() != true) return;
                string selectedFilePath = dlg.FileName;
                // Only the display is shortened, to 44 characters through Helper.ShortenString;
                // the full path is used for loading.
                JsonFileNameTextBlock.Text = Helper.ShortenString(selectedFilePath, 44);

                ColumnData colData = new ColumnData();
                ColumnData.ColumnMapping loadedColumnMapping = colData.LoadJson(selectedFilePath);
                // Loading and the CRM, module and grid checks all go through ValidateLoaded, which
                // reports its own errors; this catch covers the folder, dialog and file read.
                ValidateLoaded(loadedColumnMapping);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Loading a mapping or the mapping directory failed. Exception: " + exception.Message,
                    "Mapping load error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveJsonButton_Click(object sender, RoutedEventArgs e)
        {
            // Saving requires the flag that only a successful SetMapping sets, so
            // Config.ColumnMapping is a validated mapping.
            if (!ParentMainWindow.MIMapping.IsChecked)
            {
                MessageBox.Show("Mapping must pass validation before it can be saved.",
                    "Mapping Not Validated", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                ColumnData colData = new ColumnData();
                string rootPath = Folders.GetWorkingFolder("Mapping");
                SaveFileDialog dlg = new SaveFileDialog
                {
                    DefaultExt = ".json",
                    FileName = colData.GetFileName(Config.ColumnMapping),
                    Filter = "json files (.json)|*.json",
                    InitialDirectory = rootPath,
                    Title = "Save Mapping Json",
                    ValidateNames = true
                };

                if (dlg.ShowDialog() != true) return;
                var columnMapping = Config.ColumnMapping;
                // The mapping's Name becomes the full path chosen in the dialog before it is
                // written.
                columnMapping.Name = dlg.FileName;
                colData.SaveJson(columnMapping, dlg.FileName);
                MessageBox.Show("Mapping Saved as " + dlg.FileName + ".", "Mapping Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Failed to save mapping. Exception: " + exception.Message, "Save Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Builds an empty mapping entry for every CSV column and writes it through
            // WriteToGrid, clearing field names, key boxes and types and turning the cells white.
            ColumnData.ColumnMapping cleanMapping = new ColumnData.ColumnMapping()
            {
                CrmUrl = Properties.Settings.Default.CrmUrl,
                Module = Config.SchemaModule,
                Name = JsonFilename
            };
            var columnList = new List<ColumnData.Column>();
            for (var i = 0; i < Config.ColumnCount; i++)
            {
                ColumnData.FieldData fieldData = new ColumnData.FieldData()
                {
                    FieldName = "",
                    MatchingField = false,
                    FieldType = ""
                };
                
                ColumnData.Column column = new ColumnData.Column()
                {
                    Index = i,
                    CsvColumnId = i,
                    FieldData = fieldData
                };
                columnList.Add(column);
            }
            cleanMapping.Columns = columnList;
            WriteToGrid(cleanMapping);
            // Config.ColumnMapping is replaced with the empty mapping, and clearing the flag
            // blocks saving until the grid is validated again.
            Config.ColumnMapping = cleanMapping;
            JsonFileNameTextBlock.Text = "";
            ModuleToolsTextBox.Background = new SolidColorBrush(Colors.White);
            ParentMainWindow.MIMapping.IsChecked = false;
        }
    }
}
