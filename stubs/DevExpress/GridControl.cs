// Stand-in for the DevExpress XtraGrid (not project code), on a Windows Forms DataGridView. A
// GridView shows the columns that the form adds (a tick box for a bool) for the list in its
// GridControl's DataSource, shares the form's CurrencyManager for that list (so focus and bindings
// follow each other) and raises CellValueChanged once an edit is in the bound object.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace DevExpress.XtraGrid
{
    public class GridControl : UserControl, ISupportInitialize
    {
        internal readonly DataGridView Grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        private object dataSource;

        public GridControl()
        {
            Controls.Add(Grid);
        }

        public BaseView MainView { get; set; }

        public List<BaseView> ViewCollection { get; } = new List<BaseView>();

        public object DataSource
        {
            get { return dataSource; }
            set
            {
                dataSource = value;
                (MainView as GridView)?.Bind();
            }
        }

        /// <summary>Shows again the values of the bound objects, for changes made in code.</summary>
        public void RefreshDataSource()
        {
            Grid.Invalidate();
        }

        public void BeginInit() { }
        public void EndInit() { }
    }

    namespace Columns
    {
        public class GridColumn
        {
            public string FieldName { get; set; } = "";
            public string Name { get; set; } = "";
            public bool Visible { get; set; }
            public int VisibleIndex { get; set; } = -1;
            public int Width { get; set; } = 75;
        }

        public class GridColumnCollection : Collection<GridColumn>
        {
            internal event Action Changed;

            protected override void InsertItem(int index, GridColumn item)
            {
                base.InsertItem(index, item);
                Changed?.Invoke();
            }
        }
    }

    namespace Views.Base
    {
        public class BaseView : Component, ISupportInitialize
        {
            public string Name { get; set; }
            public void BeginInit() { }
            public void EndInit() { }
        }

        public class CellValueChangedEventArgs : EventArgs
        {
            public CellValueChangedEventArgs(int rowHandle, GridColumn column, object value)
            {
                RowHandle = rowHandle;
                Column = column;
                Value = value;
            }

            public int RowHandle { get; }
            public GridColumn Column { get; }
            public object Value { get; }
        }

        public delegate void CellValueChangedEventHandler(object sender, CellValueChangedEventArgs e);
    }

    namespace Views.Grid
    {
        public class GridOptionsView
        {
            public bool ShowGroupPanel { get; set; } = true;
            public bool ShowIndicator { get; set; } = true;
        }

        public class GridView : BaseView
        {
            private GridControl gridControl;
            private CurrencyManager manager;
            private List<GridColumn> shown = new List<GridColumn>();
            private bool filling;

            public GridView()
            {
                Columns.Changed += Fill;
            }

            public GridColumnCollection Columns { get; } = new GridColumnCollection();
            public GridOptionsView OptionsView { get; } = new GridOptionsView();
            public event CellValueChangedEventHandler CellValueChanged;

            public GridControl GridControl
            {
                get { return gridControl; }
                set
                {
                    gridControl = value;
                    DataGridView grid = value.Grid;
                    grid.VirtualMode = true;
                    grid.CellValueNeeded += (s, e) => e.Value = Property(e.ColumnIndex)?.GetValue(manager.List[e.RowIndex]);
                    grid.CellValuePushed += (s, e) => Edit(e.RowIndex, e.ColumnIndex, e.Value);
                    grid.CurrentCellChanged += (s, e) =>
                    {
                        if (!filling && grid.CurrentCell != null && manager != null) manager.Position = grid.CurrentCell.RowIndex;
                    };
                    // A tick takes effect when it is clicked, not when the cell is left.
                    grid.CellContentClick += (s, e) =>
                    {
                        if (grid.CurrentCell is DataGridViewCheckBoxCell) grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                    };
                }
            }

            /// <summary>The row's object, or null where there is no such row.</summary>
            public object GetRow(int rowHandle)
            {
                return manager != null && rowHandle >= 0 && rowHandle < manager.Count ? manager.List[rowHandle] : null;
            }

            public int FocusedRowHandle
            {
                get { return manager == null ? -1 : manager.Position; }
            }

            internal void Bind()
            {
                if (manager != null)
                {
                    manager.ListChanged -= ListChanged;
                    manager.PositionChanged -= PositionChanged;
                }
                manager = gridControl.DataSource == null ? null : (CurrencyManager)gridControl.BindingContext[gridControl.DataSource];
                if (manager != null)
                {
                    manager.ListChanged += ListChanged;
                    manager.PositionChanged += PositionChanged;
                }
                Fill();
            }

            private void ListChanged(object sender, ListChangedEventArgs e) => Fill();

            private void PositionChanged(object sender, EventArgs e)
            {
                DataGridView grid = gridControl.Grid;
                if (filling || manager.Position < 0 || manager.Position >= grid.RowCount || grid.ColumnCount == 0) return;
                if (grid.CurrentCell == null || grid.CurrentCell.RowIndex != manager.Position)
                {
                    filling = true;
                    grid.CurrentCell = grid.Rows[manager.Position].Cells[grid.CurrentCell?.ColumnIndex ?? 0];
                    filling = false;
                }
            }

            private PropertyDescriptor Property(int column)
            {
                return column < shown.Count ? manager?.GetItemProperties()[shown[column].FieldName] : null;
            }

            /// <summary>Builds the grid's columns from the view's and sets its rows to the bound list's.</summary>
            internal void Fill()
            {
                if (gridControl == null) return;
                DataGridView grid = gridControl.Grid;
                filling = true;
                try
                {
                    grid.RowHeadersVisible = OptionsView.ShowIndicator;
                    List<GridColumn> columns = Columns.Where(c => c.Visible).OrderBy(c => c.VisibleIndex).ToList();
                    PropertyDescriptorCollection properties = manager?.GetItemProperties();
                    List<bool> ticks = columns.Select(c => properties?[c.FieldName]?.PropertyType == typeof(bool)).ToList();
                    if (!columns.SequenceEqual(shown) || !ticks.SequenceEqual(grid.Columns.Cast<DataGridViewColumn>().Select(c => c is DataGridViewCheckBoxColumn)))
                    {
                        grid.RowCount = 0;
                        grid.Columns.Clear();
                        for (int i = 0; i < columns.Count; i++)
                        {
                            DataGridViewColumn gridColumn = ticks[i] ? (DataGridViewColumn)new DataGridViewCheckBoxColumn() : new DataGridViewTextBoxColumn();
                            gridColumn.Name = columns[i].Name;
                            gridColumn.HeaderText = columns[i].FieldName;
                            gridColumn.Width = columns[i].Width;
                            grid.Columns.Add(gridColumn);
                        }
                        shown = columns;
                    }
                    if (grid.ColumnCount > 0) grid.RowCount = manager?.Count ?? 0;
                    grid.Invalidate();
                }
                finally
                {
                    filling = false;
                }
                if (manager != null) PositionChanged(this, EventArgs.Empty);
            }

            private void Edit(int row, int column, object value)
            {
                PropertyDescriptor property = Property(column);
                if (property == null || property.IsReadOnly || row >= manager.Count) return;
                if (property.PropertyType == typeof(string)) value = value?.ToString() ?? "";
                else if (property.PropertyType == typeof(bool)) value = Convert.ToBoolean(value);
                property.SetValue(manager.List[row], value);
                CellValueChanged?.Invoke(this, new CellValueChangedEventArgs(row, shown[column], value));
            }
        }
    }
}
