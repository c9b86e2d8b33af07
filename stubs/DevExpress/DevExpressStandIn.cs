/*
 * Stand-in for the DevExpress WPF types the Job Card views and code-behind use, written on the
 * standard WPF controls; it has no DevExpress look. ThemedWindow is a plain Window and the theme
 * managers only store their attached values. GridControl is a DataGrid that shows its ItemsSource
 * rows in the GridColumns declared for it: a column shows its CellTemplate, a combo box for
 * ComboBoxEditSettings, or a text box, check box or read-only text for its FieldName (read-only
 * when the grid or column is, or the row's property has no setter). The cells
 * edit their rows directly, so the DataGrid's own edit mode is never entered; every value a cell
 * writes back raises the TableView's CellValueChanged with the row and the column. DateEdit is a
 * DatePicker whose EditValue is the selected date.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace DevExpress.Xpf.Core
{
    /// <summary>A plain window in place of the themed one.</summary>
    public class ThemedWindow : Window
    {
    }

    /// <summary>Keeps the theme name given to an element; no theme is applied.</summary>
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeNameProperty = DependencyProperty.RegisterAttached(
            "ThemeName", typeof(string), typeof(ThemeManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static void SetThemeName(DependencyObject element, string value) => element.SetValue(ThemeNameProperty, value);
    }

    /// <summary>Keeps the standard-controls theming flag given to an element.</summary>
    public static class LightweightThemeManager
    {
        public static readonly DependencyProperty AllowStandardControlsThemingProperty = DependencyProperty.RegisterAttached(
            "AllowStandardControlsTheming", typeof(bool), typeof(LightweightThemeManager), new PropertyMetadata(false));

        public static void SetAllowStandardControlsTheming(DependencyObject element, bool value) => element.SetValue(AllowStandardControlsThemingProperty, value);
    }
}

namespace DevExpress.Xpf.Editors
{
    /// <summary>A date picker whose EditValue reads and writes the selected date.</summary>
    public class DateEdit : DatePicker
    {
        public object EditValue
        {
            get => SelectedDate;
            set => SelectedDate = value == null ? (DateTime?)null : Convert.ToDateTime(value);
        }
    }
}

namespace DevExpress.Xpf.Editors.Settings
{
    /// <summary>Turns a grid column's cells into combo boxes over ItemsSource.</summary>
    public class ComboBoxEditSettings : DependencyObject
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(ComboBoxEditSettings));

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>Member of an item shown in the list.</summary>
        public string DisplayMember { get; set; }

        /// <summary>
        /// Member of an item stored in the row's field. Without one the combo is editable and the
        /// field takes its text.
        /// </summary>
        public string ValueMember { get; set; }
    }
}

namespace DevExpress.Xpf.Grid
{
    using DevExpress.Xpf.Editors.Settings;

    /// <summary>A data grid showing its rows in the declared GridColumns.</summary>
    [ContentProperty("Columns")]
    public class GridControl : DataGrid
    {
        public static readonly DependencyProperty ViewProperty = DependencyProperty.Register(
            "View", typeof(TableView), typeof(GridControl),
            new PropertyMetadata(null, (d, e) => { if (e.NewValue is TableView view) view.Grid = (GridControl)d; }));

        public TableView View
        {
            get => (TableView)GetValue(ViewProperty);
            set => SetValue(ViewProperty, value);
        }

        public GridControl()
        {
            AutoGenerateColumns = false;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            AddHandler(Binding.SourceUpdatedEvent, new EventHandler<DataTransferEventArgs>(OnCellSourceUpdated));
        }

        /// <summary>Cells hold live editors, so the DataGrid's swap into edit mode is refused.</summary>
        protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
        {
            e.Cancel = true;
            base.OnBeginningEdit(e);
        }

        private void OnCellSourceUpdated(object sender, DataTransferEventArgs e)
        {
            DependencyObject node = e.TargetObject;
            while (node != null && !(node is DataGridCell))
                node = VisualTreeHelper.GetParent(node);
            if (node is DataGridCell cell && cell.Column is GridColumn column)
                View?.RaiseCellValueChanged(cell.DataContext, column);
        }
    }

    /// <summary>One grid column bound to FieldName, or drawn by CellTemplate.</summary>
    public class GridColumn : DataGridColumn
    {
        public string FieldName { get; set; }
        public ComboBoxEditSettings EditSettings { get; set; }
        public DataTemplate CellTemplate { get; set; }

        /// <summary>Shows the field as text even when the row could take a new value.</summary>
        public bool ReadOnly { get; set; }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null)
            {
                var presenter = new ContentPresenter { ContentTemplate = CellTemplate };
                presenter.SetBinding(ContentPresenter.ContentProperty, new Binding());
                return presenter;
            }

            var property = dataItem?.GetType().GetProperty(FieldName ?? string.Empty);
            bool editable = property != null && property.CanWrite && !ReadOnly && DataGridOwner?.IsReadOnly != true;
            if (!editable)
            {
                var text = new TextBlock { Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
                text.SetBinding(TextBlock.TextProperty, new Binding(FieldName) { Mode = BindingMode.OneWay });
                return text;
            }

            if (EditSettings != null)
            {
                var combo = new ComboBox { DisplayMemberPath = EditSettings.DisplayMember };
                combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ComboBoxEditSettings.ItemsSource)) { Source = EditSettings });
                if (string.IsNullOrEmpty(EditSettings.ValueMember))
                {
                    combo.IsEditable = true;
                    combo.SetBinding(ComboBox.TextProperty, RowBinding(UpdateSourceTrigger.LostFocus));
                }
                else
                {
                    combo.SelectedValuePath = EditSettings.ValueMember;
                    combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, RowBinding(UpdateSourceTrigger.PropertyChanged));
                }
                return combo;
            }

            if (property.PropertyType == typeof(bool))
            {
                var check = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                check.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, RowBinding(UpdateSourceTrigger.PropertyChanged));
                return check;
            }

            var box = new TextBox { BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Center };
            box.SetBinding(TextBox.TextProperty, RowBinding(UpdateSourceTrigger.LostFocus));
            return box;
        }

        /// <summary>A two-way binding to FieldName that reports each write back to the grid.</summary>
        private Binding RowBinding(UpdateSourceTrigger trigger) => new Binding(FieldName)
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = trigger,
            NotifyOnSourceUpdated = true,
            TargetNullValue = string.Empty
        };
    }

    public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);

    /// <summary>The row and column of a cell whose value was written back.</summary>
    public class CellValueChangedEventArgs : EventArgs
    {
        public CellValueChangedEventArgs(object row, GridColumn column)
        {
            Row = row;
            Column = column;
        }

        public object Row { get; }
        public GridColumn Column { get; }
    }

    /// <summary>The grid's view: raises CellValueChanged and commits a pending text edit.</summary>
    public class TableView : DependencyObject
    {
        internal GridControl Grid { get; set; }

        public event CellValueChangedEventHandler CellValueChanged;

        internal void RaiseCellValueChanged(object row, GridColumn column) =>
            CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(row, column));

        /// <summary>Writes the text box being typed in, if it is in this grid, back to its row.</summary>
        public void CommitEditing()
        {
            if (Grid != null && Keyboard.FocusedElement is TextBox box && Grid.IsAncestorOf(box))
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }
}
