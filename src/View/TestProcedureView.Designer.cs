namespace MELSAVEL.CSU3.FCT.View
{
    partial class TestProcedureView
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gvTestProcedure = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.gvTestProcedure)).BeginInit();
            this.SuspendLayout();
            // 
            // gvTestProcedure
            // 
            this.gvTestProcedure.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gvTestProcedure.Location = new System.Drawing.Point(0, 0);
            this.gvTestProcedure.Name = "gvTestProcedure";
            this.gvTestProcedure.RowTemplate.Height = 24;
            this.gvTestProcedure.Size = new System.Drawing.Size(772, 243);
            this.gvTestProcedure.TabIndex = 5;
            // 
            // TestProcedureView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.gvTestProcedure);
            this.Name = "TestProcedureView";
            this.Size = new System.Drawing.Size(772, 243);
            ((System.ComponentModel.ISupportInitialize)(this.gvTestProcedure)).EndInit();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.DataGridView gvTestProcedure;
    }
}
