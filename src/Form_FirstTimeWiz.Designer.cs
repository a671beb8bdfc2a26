namespace BraleLio
{
 partial class Form_FirstTimeWiz
 {
  /// <summary>
  /// Holds designer components so Dispose can release them along with the form.
  /// </summary>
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
   System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form_FirstTimeWiz));
   this.labelWhichTab = new System.Windows.Forms.Label();
   this.chkDontShowAgain = new System.Windows.Forms.CheckBox();
   this.btnDone = new System.Windows.Forms.Button();
   this.SuspendLayout();
   // 
   // labelWhichTab
   // 
   this.labelWhichTab.AutoSize = true;
   this.labelWhichTab.Location = new System.Drawing.Point(12, 9);
   this.labelWhichTab.Name = "labelWhichTab";
   this.labelWhichTab.Size = new System.Drawing.Size(79, 13);
   this.labelWhichTab.TabIndex = 0;
   this.labelWhichTab.Text = "labelWhichTab";
   // 
   // chkDontShowAgain
   // 
   this.chkDontShowAgain.AutoSize = true;
   this.chkDontShowAgain.Location = new System.Drawing.Point(17, 302);
   this.chkDontShowAgain.Name = "chkDontShowAgain";
   this.chkDontShowAgain.Size = new System.Drawing.Size(323, 17);
   this.chkDontShowAgain.TabIndex = 1;
   this.chkDontShowAgain.Text = "Don't show this help again.  Can be turned back on in Settings.";
   this.chkDontShowAgain.UseVisualStyleBackColor = true;
   this.chkDontShowAgain.CheckedChanged += new System.EventHandler(this.chkDontShowAgain_CheckedChanged);
   // 
   // btnDone
   // 
   this.btnDone.Location = new System.Drawing.Point(445, 285);
   this.btnDone.Name = "btnDone";
   this.btnDone.Size = new System.Drawing.Size(101, 33);
   this.btnDone.TabIndex = 2;
   this.btnDone.Text = "Done";
   this.btnDone.UseVisualStyleBackColor = true;
   this.btnDone.Click += new System.EventHandler(this.btnDone_Click);
   // 
   // Form_FirstTimeWiz
   // 
   this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
   this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
   this.ClientSize = new System.Drawing.Size(569, 328);
   this.Controls.Add(this.btnDone);
   this.Controls.Add(this.chkDontShowAgain);
   this.Controls.Add(this.labelWhichTab);
   this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
   this.Name = "Form_FirstTimeWiz";
   this.Text = "First Time Wizard";
   this.Load += new System.EventHandler(this.Form_FirstTimeWiz_Load);
   this.Closing += new System.ComponentModel.CancelEventHandler(this.Form_FirstTimeWiz_Closing);
   this.ResumeLayout(false);
   this.PerformLayout();
  }

  private System.Windows.Forms.Label labelWhichTab;
  private System.Windows.Forms.CheckBox chkDontShowAgain;
  private System.Windows.Forms.Button btnDone;
 }
}
