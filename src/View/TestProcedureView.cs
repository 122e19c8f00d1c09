/*
 * A user control that lists scripts in a three-column grid (name, content, action checkbox) and
 * keeps a name-keyed dictionary of the same scripts in step with the rows. Scripts enter only
 * through AddTestProcedure, which inserts the row at the dictionary's count, so the row count and
 * the dictionary count stay equal. Ticking the action checkbox, by the user or through
 * GvTestProcedureSetAllowExecute, copies the value to that script's AllowExecute. Clear empties
 * both stores together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MELSAVEL.CSU3.FCT.Controller.Script;

namespace MELSAVEL.CSU3.FCT.View
{
    public partial class TestProcedureView : UserControl
    {
        /// <summary>
        /// Keyed by script Name, so a second script with the same name is ignored; its count
        /// doubles as the index for the next grid row.
        /// </summary>
        private Dictionary<string, IScript> _tpPool;

        public TestProcedureView()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it configures the gvTestProcedure instance
            // created there.
            InitializeCustom();
        }

        private void InitializeCustom()
        {
            _tpPool = new Dictionary<string, IScript>();

            var colName             = new DataGridViewTextBoxColumn();
            colName.HeaderText      = "Name";
            colName.Width           = 200;
            colName.SortMode        = DataGridViewColumnSortMode.NotSortable;
            colName.ReadOnly        = true;
            colName.HeaderCell.Style.Alignment     = DataGridViewContentAlignment.MiddleCenter;
            colName.DefaultCellStyle.ForeColor     = Color.Gray;

            var colContent          = new DataGridViewTextBoxColumn();
            colContent.HeaderText   = "Content";
            colContent.Width        = 400;
            colContent.SortMode     = DataGridViewColumnSortMode.NotSortable;
            colContent.ReadOnly     = true;
            colContent.HeaderCell.Style.Alignment  = DataGridViewContentAlignment.MiddleCenter;
            colContent.DefaultCellStyle.ForeColor  = Color.Gray;

            var colAction           = new DataGridViewCheckBoxColumn();
            colAction.HeaderText    = "Action";
            colAction.Width         = 100;
            colAction.SortMode      = DataGridViewColumnSortMode.NotSortable;
            colAction.ReadOnly      = false;
            colAction.HeaderCell.Style.Alignment   = DataGridViewContentAlignment.MiddleCenter;

            // Clearing first drops any designer columns, so cell indexes 0, 1 and 2 always mean
            // name, content and action in the methods below.
            gvTestProcedure.Columns.Clear();
            gvTestProcedure.Columns.AddRange(new DataGridViewColumn[]
            {
                colName,
                colContent,
                colAction
            });
            gvTestProcedure.AllowUserToAddRows          = false;
            gvTestProcedure.AllowUserToDeleteRows       = false;
            gvTestProcedure.AllowUserToResizeColumns    = false;
            gvTestProcedure.AllowUserToResizeRows       = false;
            gvTestProcedure.AllowUserToOrderColumns     = false;
            gvTestProcedure.SelectionMode               = DataGridViewSelectionMode.FullRowSelect;
            gvTestProcedure.MultiSelect                 = false;
            gvTestProcedure.ScrollBars                  = ScrollBars.Vertical;
            gvTestProcedure.Dock                        = DockStyle.Fill;
            // For checkbox cells this event is raised once the edit is committed, which is usually
            // when the cell loses focus rather than on each click.
            gvTestProcedure.CellValueChanged            += GvTestProcedure_CellValueChanged;
        }
        
        public void AddTestProcedure(IScript tp)
        {
            if (!_tpPool.ContainsKey(tp.Name))
            {
                // Rows go in at the pool count, so after two scripts the third lands at row 2; its
                // row values fill the cells in column order.
                gvTestProcedure.Rows.Insert(_tpPool.Keys.Count, tp.ToRowValues());
                _tpPool.Add(tp.Name, tp);
            }
        }

        public void Clear()
        {
            // Both stores are cleared together so row indexes and pool positions stay aligned for
            // later inserts.
            _tpPool.Clear();
            gvTestProcedure.Rows.Clear();
        }

        public IScript[] GetTestProcedures()
        {
            // Builds a new array, so changing the array does not alter the pool, though the
            // scripts themselves are shared.
            return _tpPool.Values.ToList().ToArray();
        }

        public void SelectTestProcedure(int index)
        {
            if (index < gvTestProcedure.Rows.Count)
            {
                // With full-row selection, pointing CurrentCell at the first cell selects the
                // whole row; indexes at or past the row count are ignored.
                gvTestProcedure.CurrentCell = gvTestProcedure.Rows[index].Cells[0];
            }
        }

        public void GvTestProcedureSetAllowExecute(string testProcedureName, bool isAllow)
        {
            if (_tpPool.ContainsKey(testProcedureName))
            {
                // Bounding by the pool count works because each row came from the pool; the
                // matching row is found by comparing the name in column 0.
                for (int idx = 0; idx < _tpPool.Count; idx++)
                {
                    if (((string)gvTestProcedure.Rows[idx].Cells[0].Value) == testProcedureName)
                    {
                        // Setting the cell raises CellValueChanged, which writes the same flag to
                        // the script again.
                        gvTestProcedure.Rows[idx].Cells[2].Value = isAllow;
                        _tpPool[testProcedureName].AllowExecute  = isAllow;
                    }
                }
            }
        }

        private void GvTestProcedure_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (gvTestProcedure.Rows.Count > 0)
                if (e.ColumnIndex == 2)
                {
                    var dataGridViewRow = gvTestProcedure.Rows[e.RowIndex];
                    var nameCell        = dataGridViewRow.Cells[0];
                    var actionCell      = dataGridViewRow.Cells[2];
                    if (nameCell != null && actionCell != null)
                    {
                        string name     = nameCell.Value as string;
                        // Column 2 is the checkbox column, so its value is cast to bool before
                        // being copied to the script named in column 0.
                        bool isAction   = (bool)actionCell.Value;
                        if (_tpPool.ContainsKey(name))
                        {
                            _tpPool[name].AllowExecute = isAction;
                        }
                    }
                }
        }

        private void GvTestProcedure_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
        }
    }
}
