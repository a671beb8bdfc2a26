namespace BraleLio {
    partial class ScanModules {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.labelRangeExpl = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtScanRange = new System.Windows.Forms.TextBox();
            this.btnScan = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.labelController = new System.Windows.Forms.Label();
            this.listScanResults = new FileWatcherDemo.ListViewNoFlicker();
            this.colModule = new System.Windows.Forms.ColumnHeader();
            this.colPins = new System.Windows.Forms.ColumnHeader();
            this.btnDone = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelRangeExpl);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.txtScanRange);
            this.groupBox1.Controls.Add(this.btnScan);
            this.groupBox1.Location = new System.Drawing.Point(13, 13);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(367, 120);
            this.groupBox1.TabIndex = 30;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Module Range";
            // 
            // labelRangeExpl
            // 
            this.labelRangeExpl.AutoSize = true;
            this.labelRangeExpl.Location = new System.Drawing.Point(19, 65);
            this.labelRangeExpl.Name = "labelRangeExpl";
            this.labelRangeExpl.Size = new System.Drawing.Size(116, 13);
            this.labelRangeExpl.TabIndex = 4;
            this.labelRangeExpl.Text = "Scan Range Explained";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(6, 24);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(113, 20);
            this.label1.TabIndex = 1;
            this.label1.Text = "Scan Range:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // txtScanRange
            // 
            this.txtScanRange.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtScanRange.Location = new System.Drawing.Point(125, 21);
            this.txtScanRange.Name = "txtScanRange";
            this.txtScanRange.Size = new System.Drawing.Size(108, 26);
            this.txtScanRange.TabIndex = 0;
            // 
            // btnScan
            // 
            this.btnScan.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnScan.Location = new System.Drawing.Point(252, 14);
            this.btnScan.Name = "btnScan";
            this.btnScan.Size = new System.Drawing.Size(109, 38);
            this.btnScan.TabIndex = 3;
            this.btnScan.Text = "Scan";
            this.btnScan.UseVisualStyleBackColor = true;
            this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 142);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(148, 20);
            this.label2.TabIndex = 31;
            this.label2.Text = "Controller Name :";
            // 
            // labelController
            // 
            this.labelController.AutoSize = true;
            this.labelController.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelController.Location = new System.Drawing.Point(166, 142);
            this.labelController.Name = "labelController";
            this.labelController.Size = new System.Drawing.Size(87, 20);
            this.labelController.TabIndex = 32;
            this.labelController.Text = "Controller";
            // 
            // listScanResults
            // 
            this.listScanResults.BackColor = System.Drawing.Color.LightYellow;
            this.listScanResults.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colModule,
            this.colPins});
            this.listScanResults.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.listScanResults.ForeColor = System.Drawing.Color.Black;
            this.listScanResults.FullRowSelect = true;
            this.listScanResults.GridLines = true;
            this.listScanResults.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.listScanResults.HideSelection = false;
            this.listScanResults.Location = new System.Drawing.Point(12, 165);
            this.listScanResults.MultiSelect = false;
            this.listScanResults.Name = "listScanResults";
            this.listScanResults.Size = new System.Drawing.Size(365, 392);
            this.listScanResults.TabIndex = 29;
            this.listScanResults.UseCompatibleStateImageBehavior = false;
            this.listScanResults.View = System.Windows.Forms.View.Details;
            // 
            // colModule
            // 
            this.colModule.Text = "Module";
            this.colModule.Width = 90;
            // 
            // colPins
            // 
            this.colPins.Text = "Pins";
            this.colPins.Width = 480;
            // 
            // btnDone
            // 
            this.btnDone.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDone.Location = new System.Drawing.Point(265, 568);
            this.btnDone.Name = "btnDone";
            this.btnDone.Size = new System.Drawing.Size(109, 38);
            this.btnDone.TabIndex = 33;
            this.btnDone.Text = "Done";
            this.btnDone.UseVisualStyleBackColor = true;
            this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
            // 
            // ScanModules
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(389, 618);
            this.Controls.Add(this.btnDone);
            this.Controls.Add(this.labelController);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.listScanResults);
            this.Controls.Add(this.groupBox1);
            this.Name = "ScanModules";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Scan Modules";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnScan;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox txtScanRange;
        private FileWatcherDemo.ListViewNoFlicker listScanResults;
        private System.Windows.Forms.Label labelRangeExpl;
        private System.Windows.Forms.ColumnHeader colModule;
        private System.Windows.Forms.ColumnHeader colPins;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label labelController;
        private System.Windows.Forms.Button btnDone;
    }
}
