namespace BraleLio
{
    using System.Windows.Forms;

    partial class MidiSetup
    {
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
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnSave = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.inputComboBox = new System.Windows.Forms.ComboBox();
            this.inputLabel = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.audioComboBox = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.outputComboBox = new System.Windows.Forms.ComboBox();
            this.btnConnectMidi = new System.Windows.Forms.Button();
            this.grpMapControls = new System.Windows.Forms.GroupBox();
            this.textHoldFireKey = new System.Windows.Forms.TextBox();
            this.textHoldFireChannel = new System.Windows.Forms.TextBox();
            this.radioMapHoldFire = new System.Windows.Forms.RadioButton();
            this.textArmKey = new System.Windows.Forms.TextBox();
            this.textArmChannel = new System.Windows.Forms.TextBox();
            this.textStopKey = new System.Windows.Forms.TextBox();
            this.textStopChannel = new System.Windows.Forms.TextBox();
            this.textPauseKey = new System.Windows.Forms.TextBox();
            this.textPauseChannel = new System.Windows.Forms.TextBox();
            this.textPlayKey = new System.Windows.Forms.TextBox();
            this.textPlayChannel = new System.Windows.Forms.TextBox();
            this.textEnableKey = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textEnableChannel = new System.Windows.Forms.TextBox();
            this.radioMapArm = new System.Windows.Forms.RadioButton();
            this.radioMapStop = new System.Windows.Forms.RadioButton();
            this.radioMapPause = new System.Windows.Forms.RadioButton();
            this.radioMapPlay = new System.Windows.Forms.RadioButton();
            this.radioMapEnable = new System.Windows.Forms.RadioButton();
            this.grpMapControls.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.AccessibleDescription = "The okay button.";
            this.btnSave.AccessibleName = "Okay";
            this.btnSave.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnSave.Location = new System.Drawing.Point(283, 213);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 0;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.AccessibleDescription = "The cancel button";
            this.cancelButton.AccessibleName = "Cancel";
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(364, 213);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Close";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // inputComboBox
            // 
            this.inputComboBox.AccessibleDescription = "Chooses the MIDI keypad input device to use for receiving sample dump standard mes" +
    "sages.";
            this.inputComboBox.AccessibleName = "MIDI Device Input";
            this.inputComboBox.AccessibleRole = System.Windows.Forms.AccessibleRole.DropList;
            this.inputComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.inputComboBox.FormattingEnabled = true;
            this.inputComboBox.Location = new System.Drawing.Point(12, 49);
            this.inputComboBox.Name = "inputComboBox";
            this.inputComboBox.Size = new System.Drawing.Size(186, 21);
            this.inputComboBox.TabIndex = 2;
            // 
            // inputLabel
            // 
            this.inputLabel.AutoSize = true;
            this.inputLabel.Location = new System.Drawing.Point(69, 33);
            this.inputLabel.Name = "inputLabel";
            this.inputLabel.Size = new System.Drawing.Size(70, 13);
            this.inputLabel.TabIndex = 4;
            this.inputLabel.Text = "Input Keypad";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(70, 143);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(69, 13);
            this.label1.TabIndex = 7;
            this.label1.Text = "Output Audio";
            this.label1.Visible = false;
            // 
            // audioComboBox
            // 
            this.audioComboBox.AccessibleDescription = "Chooses the MIDI audio output device to use for sending sample dump standard mess" +
    "ages.";
            this.audioComboBox.AccessibleName = "MIDI Device Output";
            this.audioComboBox.AccessibleRole = System.Windows.Forms.AccessibleRole.DropList;
            this.audioComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.audioComboBox.FormattingEnabled = true;
            this.audioComboBox.Location = new System.Drawing.Point(12, 159);
            this.audioComboBox.Name = "audioComboBox";
            this.audioComboBox.Size = new System.Drawing.Size(186, 21);
            this.audioComboBox.TabIndex = 6;
            this.audioComboBox.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(65, 87);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(78, 13);
            this.label2.TabIndex = 9;
            this.label2.Text = "Output Keypad";
            // 
            // outputComboBox
            // 
            this.outputComboBox.AccessibleDescription = "Chooses the MIDI audio output device to use for sending sample dump standard mess" +
    "ages.";
            this.outputComboBox.AccessibleName = "MIDI Device Output";
            this.outputComboBox.AccessibleRole = System.Windows.Forms.AccessibleRole.DropList;
            this.outputComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.outputComboBox.FormattingEnabled = true;
            this.outputComboBox.Location = new System.Drawing.Point(14, 103);
            this.outputComboBox.Name = "outputComboBox";
            this.outputComboBox.Size = new System.Drawing.Size(186, 21);
            this.outputComboBox.TabIndex = 8;
            // 
            // btnConnectMidi
            // 
            this.btnConnectMidi.Location = new System.Drawing.Point(50, 213);
            this.btnConnectMidi.Name = "btnConnectMidi";
            this.btnConnectMidi.Size = new System.Drawing.Size(103, 23);
            this.btnConnectMidi.TabIndex = 10;
            this.btnConnectMidi.Text = "Connect Midi";
            this.btnConnectMidi.UseVisualStyleBackColor = true;
            this.btnConnectMidi.Click += new System.EventHandler(this.btnConnectMidi_Click);
            // 
            // grpMapControls
            // 
            this.grpMapControls.Controls.Add(this.textHoldFireKey);
            this.grpMapControls.Controls.Add(this.textHoldFireChannel);
            this.grpMapControls.Controls.Add(this.radioMapHoldFire);
            this.grpMapControls.Controls.Add(this.textArmKey);
            this.grpMapControls.Controls.Add(this.textArmChannel);
            this.grpMapControls.Controls.Add(this.textStopKey);
            this.grpMapControls.Controls.Add(this.textStopChannel);
            this.grpMapControls.Controls.Add(this.textPauseKey);
            this.grpMapControls.Controls.Add(this.textPauseChannel);
            this.grpMapControls.Controls.Add(this.textPlayKey);
            this.grpMapControls.Controls.Add(this.textPlayChannel);
            this.grpMapControls.Controls.Add(this.textEnableKey);
            this.grpMapControls.Controls.Add(this.label4);
            this.grpMapControls.Controls.Add(this.label3);
            this.grpMapControls.Controls.Add(this.textEnableChannel);
            this.grpMapControls.Controls.Add(this.radioMapArm);
            this.grpMapControls.Controls.Add(this.radioMapStop);
            this.grpMapControls.Controls.Add(this.radioMapPause);
            this.grpMapControls.Controls.Add(this.radioMapPlay);
            this.grpMapControls.Controls.Add(this.radioMapEnable);
            this.grpMapControls.Location = new System.Drawing.Point(227, 12);
            this.grpMapControls.Name = "grpMapControls";
            this.grpMapControls.Size = new System.Drawing.Size(259, 186);
            this.grpMapControls.TabIndex = 11;
            this.grpMapControls.TabStop = false;
            this.grpMapControls.Text = "Map Control Buttons";
            // 
            // textHoldFireKey
            // 
            this.textHoldFireKey.Location = new System.Drawing.Point(202, 133);
            this.textHoldFireKey.Name = "textHoldFireKey";
            this.textHoldFireKey.Size = new System.Drawing.Size(35, 20);
            this.textHoldFireKey.TabIndex = 19;
            // 
            // textHoldFireChannel
            // 
            this.textHoldFireChannel.Location = new System.Drawing.Point(150, 133);
            this.textHoldFireChannel.Name = "textHoldFireChannel";
            this.textHoldFireChannel.Size = new System.Drawing.Size(37, 20);
            this.textHoldFireChannel.TabIndex = 18;
            // 
            // radioMapHoldFire
            // 
            this.radioMapHoldFire.AutoSize = true;
            this.radioMapHoldFire.Location = new System.Drawing.Point(6, 135);
            this.radioMapHoldFire.Name = "radioMapHoldFire";
            this.radioMapHoldFire.Size = new System.Drawing.Size(125, 17);
            this.radioMapHoldFire.TabIndex = 17;
            this.radioMapHoldFire.TabStop = true;
            this.radioMapHoldFire.Text = "Map Hold Fire Button";
            this.radioMapHoldFire.UseVisualStyleBackColor = true;
            // 
            // textArmKey
            // 
            this.textArmKey.Location = new System.Drawing.Point(202, 42);
            this.textArmKey.Name = "textArmKey";
            this.textArmKey.Size = new System.Drawing.Size(35, 20);
            this.textArmKey.TabIndex = 16;
            // 
            // textArmChannel
            // 
            this.textArmChannel.Location = new System.Drawing.Point(150, 42);
            this.textArmChannel.Name = "textArmChannel";
            this.textArmChannel.Size = new System.Drawing.Size(37, 20);
            this.textArmChannel.TabIndex = 15;
            // 
            // textStopKey
            // 
            this.textStopKey.Location = new System.Drawing.Point(202, 88);
            this.textStopKey.Name = "textStopKey";
            this.textStopKey.Size = new System.Drawing.Size(35, 20);
            this.textStopKey.TabIndex = 14;
            // 
            // textStopChannel
            // 
            this.textStopChannel.Location = new System.Drawing.Point(150, 88);
            this.textStopChannel.Name = "textStopChannel";
            this.textStopChannel.Size = new System.Drawing.Size(37, 20);
            this.textStopChannel.TabIndex = 13;
            // 
            // textPauseKey
            // 
            this.textPauseKey.Location = new System.Drawing.Point(202, 110);
            this.textPauseKey.Name = "textPauseKey";
            this.textPauseKey.Size = new System.Drawing.Size(35, 20);
            this.textPauseKey.TabIndex = 12;
            // 
            // textPauseChannel
            // 
            this.textPauseChannel.Location = new System.Drawing.Point(150, 110);
            this.textPauseChannel.Name = "textPauseChannel";
            this.textPauseChannel.Size = new System.Drawing.Size(37, 20);
            this.textPauseChannel.TabIndex = 11;
            // 
            // textPlayKey
            // 
            this.textPlayKey.Location = new System.Drawing.Point(202, 156);
            this.textPlayKey.Name = "textPlayKey";
            this.textPlayKey.Size = new System.Drawing.Size(35, 20);
            this.textPlayKey.TabIndex = 10;
            // 
            // textPlayChannel
            // 
            this.textPlayChannel.Location = new System.Drawing.Point(150, 156);
            this.textPlayChannel.Name = "textPlayChannel";
            this.textPlayChannel.Size = new System.Drawing.Size(37, 20);
            this.textPlayChannel.TabIndex = 9;
            // 
            // textEnableKey
            // 
            this.textEnableKey.Location = new System.Drawing.Point(202, 65);
            this.textEnableKey.Name = "textEnableKey";
            this.textEnableKey.Size = new System.Drawing.Size(35, 20);
            this.textEnableKey.TabIndex = 8;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(202, 21);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(25, 13);
            this.label4.TabIndex = 7;
            this.label4.Text = "Key";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(147, 21);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(46, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Channel";
            // 
            // textEnableChannel
            // 
            this.textEnableChannel.Location = new System.Drawing.Point(150, 65);
            this.textEnableChannel.Name = "textEnableChannel";
            this.textEnableChannel.Size = new System.Drawing.Size(37, 20);
            this.textEnableChannel.TabIndex = 5;
            // 
            // radioMapArm
            // 
            this.radioMapArm.AutoSize = true;
            this.radioMapArm.Location = new System.Drawing.Point(6, 44);
            this.radioMapArm.Name = "radioMapArm";
            this.radioMapArm.Size = new System.Drawing.Size(101, 17);
            this.radioMapArm.TabIndex = 4;
            this.radioMapArm.TabStop = true;
            this.radioMapArm.Text = "Map Arm Button";
            this.radioMapArm.UseVisualStyleBackColor = true;
            // 
            // radioMapStop
            // 
            this.radioMapStop.AutoSize = true;
            this.radioMapStop.Location = new System.Drawing.Point(6, 90);
            this.radioMapStop.Name = "radioMapStop";
            this.radioMapStop.Size = new System.Drawing.Size(105, 17);
            this.radioMapStop.TabIndex = 3;
            this.radioMapStop.TabStop = true;
            this.radioMapStop.Text = "Map Stop Button";
            this.radioMapStop.UseVisualStyleBackColor = true;
            // 
            // radioMapPause
            // 
            this.radioMapPause.AutoSize = true;
            this.radioMapPause.Location = new System.Drawing.Point(6, 112);
            this.radioMapPause.Name = "radioMapPause";
            this.radioMapPause.Size = new System.Drawing.Size(113, 17);
            this.radioMapPause.TabIndex = 2;
            this.radioMapPause.TabStop = true;
            this.radioMapPause.Text = "Map Pause Button";
            this.radioMapPause.UseVisualStyleBackColor = true;
            // 
            // radioMapPlay
            // 
            this.radioMapPlay.AutoSize = true;
            this.radioMapPlay.Location = new System.Drawing.Point(6, 158);
            this.radioMapPlay.Name = "radioMapPlay";
            this.radioMapPlay.Size = new System.Drawing.Size(103, 17);
            this.radioMapPlay.TabIndex = 1;
            this.radioMapPlay.TabStop = true;
            this.radioMapPlay.Text = "Map Play Button";
            this.radioMapPlay.UseVisualStyleBackColor = true;
            // 
            // radioMapEnable
            // 
            this.radioMapEnable.AutoSize = true;
            this.radioMapEnable.Location = new System.Drawing.Point(6, 67);
            this.radioMapEnable.Name = "radioMapEnable";
            this.radioMapEnable.Size = new System.Drawing.Size(116, 17);
            this.radioMapEnable.TabIndex = 0;
            this.radioMapEnable.TabStop = true;
            this.radioMapEnable.Text = "Map Enable Button";
            this.radioMapEnable.UseVisualStyleBackColor = true;
            // 
            // MidiSetup
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(500, 251);
            this.Controls.Add(this.grpMapControls);
            this.Controls.Add(this.btnConnectMidi);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.outputComboBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.audioComboBox);
            this.Controls.Add(this.inputLabel);
            this.Controls.Add(this.inputComboBox);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.btnSave);
            this.Name = "MidiSetup";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "MIDI Devices";
            this.grpMapControls.ResumeLayout(false);
            this.grpMapControls.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private Button btnSave;
        private Button cancelButton;
        private ComboBox inputComboBox;
        private Label inputLabel;
        private Label label1;
        private ComboBox audioComboBox;
        private Label label2;
        private ComboBox outputComboBox;
        private Button btnConnectMidi;
        private GroupBox grpMapControls;
        private RadioButton radioMapArm;
        private RadioButton radioMapStop;
        private RadioButton radioMapPause;
        private RadioButton radioMapPlay;
        private RadioButton radioMapEnable;
        private TextBox textArmKey;
        private TextBox textArmChannel;
        private TextBox textStopKey;
        private TextBox textStopChannel;
        private TextBox textPauseKey;
        private TextBox textPauseChannel;
        private TextBox textPlayKey;
        private TextBox textPlayChannel;
        private TextBox textEnableKey;
        private Label label4;
        private Label label3;
        private TextBox textEnableChannel;
        private TextBox textHoldFireKey;
        private TextBox textHoldFireChannel;
        private RadioButton radioMapHoldFire;

    }
}
