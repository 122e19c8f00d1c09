/*
 * Checks TestProcedureView through its only DataGridView: which rows adding steps produces, and
 * how switching AllowExecute by step name reaches both the grid cell and the step object.
 */
using System.Linq;
using System.Windows.Forms;
using MELSAVEL.CSU3.FCT.Controller.Script;
using MELSAVEL.CSU3.FCT.View;
using Xunit;

namespace DCMainBoard.Tests
{
    public class TestProcedureViewTests
    {
        [Fact]
        public void RowsKeepInsertionOrderAndTheFirstStepOfAName()
        {
            var steps = new IScript[] { new EraseChip(), new AM335xReset(), new KillNormalProcess() };
            using (var view = new TestProcedureView())
            {
                foreach (var step in steps) view.AddTestProcedure(step);
                // Both are named like a step already in the grid.
                view.AddTestProcedure(new CCSTestPrepare());
                // Neither of these later additions adds a row.
                view.AddTestProcedure(new AM335xReset());

                // Column 0 holds the name, and the three rows keep the order in which they were
                // added.
                Assert.Equal(new[] { "Erase Chip", "Reset", "Test Prepare" }, Cells(view, 0));
                // The steps returned are the first instances added, not the later ones with the
                // same names.
                Assert.Equal(steps, view.GetTestProcedures());
            }
        }

        [Fact]
        public void AllowExecuteIsSwitchedByName()
        {
            var erase = new EraseChip();
            var reset = new AM335xReset();
            using (var view = new TestProcedureView())
            {
                view.AddTestProcedure(erase);
                view.AddTestProcedure(reset);

                view.GvTestProcedureSetAllowExecute("Erase Chip", false);
                // Column 2 holds the flag; only the named row changes, and the step object follows
                // it.
                Assert.Equal(new object[] { false, true }, Cells(view, 2));
                Assert.False(erase.AllowExecute);
                Assert.True(reset.AllowExecute);

                view.GvTestProcedureSetAllowExecute("Erase Chip", true);
                Assert.True(erase.AllowExecute);
            }
        }

        private static object[] Cells(TestProcedureView view, int column)
        {
            // Single fails the test unless the view holds exactly one grid.
            var grid = view.Controls.OfType<DataGridView>().Single();
            return grid.Rows.Cast<DataGridViewRow>().Select(row => row.Cells[column].Value).ToArray();
        }
    }
}
