// Stand-in Eto platform (no Eto platform is served for Linux here): containers and layouts keep their children and positions in memory.
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Mac.Forms
{
    public class ContainerHandler : ControlHandler, Container.IHandler
    {
        public Size ClientSize
        {
            get { return Size; }
            set { Size = value; }
        }

        public bool RecurseToChildren
        {
            get { return true; }
        }
    }

    public class PanelHandler : ContainerHandler, Panel.IHandler
    {
        public Control Content { get; set; }

        public override IEnumerable<Control> VisualControls
        {
            get { return Content == null ? new Control[0] : new[] { Content }; }
        }

        public Padding Padding { get; set; }

        public Size MinimumSize { get; set; }
    }

    /// <summary>
    /// Positional layout: keeps its children in order; a child's Location is where it was put.
    /// </summary>
    public class PositionalLayoutHandler : ContainerHandler, Layout.IHandler, Layout.IPositionalLayoutHandler
    {
        private readonly List<Control> _children = new List<Control>();

        public override IEnumerable<Control> VisualControls
        {
            get { return _children.ToArray(); }
        }

        public void Update()
        {
        }

        /// <summary>
        /// Adding a child that is already here only moves it.
        /// </summary>
        public void Add(Control control, int x, int y)
        {
            if (control == null)
            {
                return;
            }
            if (!_children.Contains(control))
            {
                _children.Add(control);
            }
            Move(control, x, y);
        }

        public void Move(Control control, int x, int y)
        {
            var child = control?.Handler as ControlHandler;
            if (child != null)
            {
                child.Location = new Point(x, y);
            }
        }

        public void Remove(Control control)
        {
            _children.Remove(control);
        }
    }

    public class PixelLayoutHandler : PositionalLayoutHandler, PixelLayout.IHandler
    {
    }

    /// <summary>
    /// Table layout (StackLayout builds one): cells are kept as children at (column, row); scales are remembered.
    /// </summary>
    public class TableLayoutHandler : PositionalLayoutHandler, TableLayout.IHandler
    {
        private readonly HashSet<int> _scaledColumns = new HashSet<int>();
        private readonly HashSet<int> _scaledRows = new HashSet<int>();

        public int Columns { get; private set; }

        public int Rows { get; private set; }

        public Size Spacing { get; set; }

        public Padding Padding { get; set; }

        public void CreateControl(int columns, int rows)
        {
            Columns = columns;
            Rows = rows;
        }

        public bool GetColumnScale(int column)
        {
            return _scaledColumns.Contains(column);
        }

        public void SetColumnScale(int column, bool scale)
        {
            if (scale)
            {
                _scaledColumns.Add(column);
            }
            else
            {
                _scaledColumns.Remove(column);
            }
        }

        public bool GetRowScale(int row)
        {
            return _scaledRows.Contains(row);
        }

        public void SetRowScale(int row, bool scale)
        {
            if (scale)
            {
                _scaledRows.Add(row);
            }
            else
            {
                _scaledRows.Remove(row);
            }
        }
    }
}
