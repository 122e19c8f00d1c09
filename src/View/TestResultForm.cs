using System.Drawing;
using System.Windows.Forms;

namespace MELSAVEL.CSU3.FCT.View
{
    /// <summary>
    /// The modal dialog that shows a run's result.
    /// </summary>
    public partial class TestResultForm : Form
    {
        public TestResultForm()
        {
            InitializeComponent();
        }

        public void SetResult(bool isPass)
        {
            lbResult.Text      = isPass ? "PASS" : "FAIL";
            lbResult.BackColor = isPass ? Color.Green : Color.Red;
        }
    }
}
