/*
 * A dialog that scans modules on the parent form's selected fire controller and compares them with
 * the script. The Scan button turns the typed range into module numbers, or a full scan when the
 * box is blank. It starts the scan and polls until a result arrives, then does the same for the
 * script compare. The result is stored in the parent's FCScanStatus under the controller name, and
 * FillList reads it back from there to draw one row per module with one character per pin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

using FileWatcherDemo;

namespace BraleLio
{
	public class CompareToScript : Form
	{
		#region Private Member Variables
		/// <summary>
		/// Supplies the selected controller, the log, the output list and the FCScanStatus
		/// dictionary that FillList reads.
		/// </summary>
		Form1 myParent;
		/// <summary>
		/// Set at the start of each scan; FillList uses it as the FCScanStatus key, so it must be
		/// set before FillList runs.
		/// </summary>
		string sController;
		private System.ComponentModel.IContainer components = null;
		private ListViewNoFlicker listScanResults;
		private ColumnHeader colModule;
		private ColumnHeader colPins;
		private GroupBox groupBox1;
		private Button btnScan;
		private Label label1;
		private TextBox txtScanRange;
		private Label labelRangeExpl;
		private Label label2;
		private Label labelController;
		private Button btnDone;
		#endregion

		#region Public Member Variables
		/// <summary>
		/// True when the range box is blank, which picks the argument-free ScanModules call.
		/// </summary>
		public bool doAll;
		#endregion

		#region Public Properties
		/// <summary>
		/// Cleared on every scan, then refilled in the order the parsed keys were added.
		/// </summary>
		public List<int> listModules = new List<int>();
		#endregion

		#region Constructor
		public CompareToScript(Form1 parent)
		{
			myParent = parent;
			InitializeComponent();
			// Set after InitializeComponent because the label does not exist before that call.
			labelRangeExpl.Text = "Scan ranges set limits on what modules get scanned. Example ranges are:\n";
			labelRangeExpl.Text += "    blank will scan the full range for modules\n";
			labelRangeExpl.Text += "    1,3,5,... will scan specified modules only\n";
			labelRangeExpl.Text += "    1-4 will scan all modules between first and last\n";
		}
		#endregion

		private void btnScan_Click(object sender, EventArgs e)
		{
			// With no comma, this single slot holds the whole text as one entry.
			string[] subMods = new string[1];
			// Used as a set of decimal keys; a repeated module, as in "1-3,2", makes Add throw,
			// and the outer catch reports it.
			Dictionary<string, int> scanModules = new Dictionary<string, int>();
			listModules.Clear();
			sController = myParent.SelectedFireControlFC.GetName();
			labelController.Text = sController;
			try
			{
				string scanRange = txtScanRange.Text.Trim();
				if (scanRange.Length == 0)
				{
					doAll = true;
					myParent.uiListAddLine(myParent.SelectedFireControlFC.GetName() + " : full range scan");
				}
				else
				{
					doAll = false;
					if (scanRange.Contains(','))
					{
						subMods = scanRange.Split(',');
					}
					else
					{
						subMods[0] = scanRange;
					}
					foreach (string s in subMods)
					{
						if (s.Contains("-"))
						{
							string[] range = new string[1];
							// "5-" gives an empty second part that fails to parse, while "1-2-3"
							// gives three parts and reaches the format message.
							range = s.Split('-');
							if (range.Length == 2)
							{
								int min = 0;
								int max = 0;
								if (myParent.SelectedFireControlFC.isHexAddressed())
								{
									// A bound that does not parse makes the range -1 to -1, which
									// the check below rejects.
									if (!int.TryParse(range[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out min) ||
										!int.TryParse(range[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out max))
									{
										min = max = -1;
									}
									// Hex example: "A-FF" parses to 10 and 255, and the cap makes
									// it 10..128.
									if (max > 128)
									{
										max = 128;
									}
								}
								else
								{
									if (!int.TryParse(range[0], out min) || !int.TryParse(range[1], out max))
									{
										min = max = -1;
									}
									if (max > 256)
									{
										max = 256;
									}
								}
								// When min is above max, as in "5-2", no keys are added.
								for (int i = min; i <= max; i++)
								{
									// Keys are stored in decimal even for hex controllers, so the
									// read-back loop below can parse them without hex styles.
									scanModules.Add(i.ToString(), 0);
								}
							}
							else
							{
								myParent.utils.Log.Info("btnScan Clicked.  Scan Range wrong format: " + s);
								MessageBox.Show("Something is wrong with your Scan Range.  " + s + " is not correct.  Please try again.");
								return;
							}
						}
						else
						{
							int module = 0;
							if (myParent.SelectedFireControlFC.isHexAddressed())
							{
								if (!int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out module))
								{
									module = -1;
								}
							}
							else
							{
								if (!int.TryParse(s, out module))
								{
									module = -1;
								}
							}
							// Single entries get no upper cap, unlike range bounds.
							scanModules.Add(module.ToString(), 0);
						}
					}
					// A -1 key marks an entry or range bound that did not parse; the loop turns the
					// other keys back into numbers.
					foreach (string s in scanModules.Keys)
					{
						int currentModule = -1;
						int.TryParse(s, out currentModule);
						if (currentModule == -1)
						{
							myParent.utils.Log.Info("btnScan Clicked.  Module number not correct (Hex?): " + s);
							MessageBox.Show("Something is wrong with your Scan Range Values.  " + s + " is invalid.  Please try again.");
							return;
						}
						listModules.Add(currentModule);
					}
					string listed = string.Join(",", listModules.ToArray());
					myParent.uiListAddLine(myParent.SelectedFireControlFC.GetName() + " scanning modules: " + listed);
				}
				if (doAll)
				{
					myParent.SelectedFireControlFC.ScanModules();
				}
				else
				{
					myParent.SelectedFireControlFC.ScanModules(listModules);
				}
				ScanCompare sc;
				// ScanModulesComplete returns null until the scan ends; DoEvents keeps the form
				// painting while this loop waits.
				do
				{
					sc = myParent.SelectedFireControlFC.ScanModulesComplete();
					Application.DoEvents();
				} while (sc == null);
				// The scan gives the loaded pins; the script compare then marks the pins the script uses.
				myParent.SelectedFireControlFC.ScriptCompare();
				do
				{
					sc = myParent.SelectedFireControlFC.ScriptCompareComplete();
					Application.DoEvents();
				} while (sc == null);
				// FillList reads the result from this dictionary entry under sController.
				myParent.FCScanStatus[myParent.SelectedFireControlFC.GetName()] = sc;
				FillList(sc);
			}
			catch (Exception se)
			{
				// Reached by parse errors, duplicate keys and controller call failures alike, all
				// reported as a range problem.
				myParent.utils.Log.Info("btnScan Clicked.  Scan Range threw and exception", se);
				MessageBox.Show("Something is wrong with your Scan Range.  Please try again.");
			}
		}

		/// <summary>
		/// Builds each module's pin string from compare symbols, or from raw 1/0 pin states when no
		/// compare was made.
		/// </summary>
		private void FillList(ScanCompare sc)
		{
			try
			{
				// EndUpdate sits in finally so drawing resumes even if the loop throws; the empty
				// catch leaves whatever rows were added.
				listScanResults.BeginUpdate();
				listScanResults.Items.Clear();
				int count = 0;

				if (myParent.FCScanStatus.ContainsKey(sController))
				{
					if (myParent.FCScanStatus[sController].Modules != null)
					{
						foreach (int i in myParent.FCScanStatus[sController].Modules.Keys)
						{
							count++;
							String resultString = "";
							foreach (PinStatus ps in myParent.FCScanStatus[sController].Modules[i].listPins)
							{
								// 1. Got a pin and it matches script - green block??
								// 2. Got a pin not matching script - red question mark??
								// 3. Got a pin but the script does not have it.  Should there be one there??
								// 4. Pin is loaded but unused??
								// 5. Empty Pin but script has pin there??
								switch(ps.compareStatus)
								{
									case PinStatus.ScanCompareStatus.EmptyPinNotInScript:   // nothing to see here!
										resultString += " ";
										break;
									case PinStatus.ScanCompareStatus.LoadedPinMatchesScript:
										resultString += ".";
										break;
									case PinStatus.ScanCompareStatus.EmptyPinMatchesScript:
										resultString += "X";
										break;
									case PinStatus.ScanCompareStatus.LoadedPinNotInScript:
										resultString += "?";
										break;
									// Without a compare result, weak-signal and loaded pins show
									// as 1 and all other pins show as 0.
									case PinStatus.ScanCompareStatus.NoCompare:
									default:
										switch (ps.pinStatus)
										{
											case PinStatus.ScanPinStatus.PinWeakSignal:
											case PinStatus.ScanPinStatus.PinLoaded:
												resultString += "1";
												break;
											case PinStatus.ScanPinStatus.NoPin:
											case PinStatus.ScanPinStatus.EmptyPin:
											default:
												resultString += "0";
												break;
										}
										break;
								}
							}
							ListViewItem item = null;
							item = new ListViewItem(i.ToString());
							// Example: pins LoadedPinMatchesScript, EmptyPinNotInScript,
							// LoadedPinNotInScript, then NoCompare with PinLoaded give "[. ?1]".
							item.SubItems.Add("[" + resultString + "]");
							// Every row gets the same color whatever its pins show.
							item.BackColor = System.Drawing.Color.LightGreen;
							item = listScanResults.Items.Add(item);
						}
					}
				}
			}
			catch
			{
			}
			finally
			{
				listScanResults.EndUpdate();
			}

		}

		/// <summary>
		/// Closes the dialog; the last scan stays in the parent's FCScanStatus.
		/// </summary>
		private void btnDone_Click(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Disposes the designer components container along with the form.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Lays out the range group, the controller name labels, the results list and the Done
		/// button, and wires both button handlers.
		/// </summary>
		private void InitializeComponent()
		{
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
			// CompareToScript
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(389, 618);
			this.Controls.Add(this.btnDone);
			this.Controls.Add(this.labelController);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.listScanResults);
			this.Controls.Add(this.groupBox1);
			this.Name = "ScanAndCompare";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ScanAndCompare";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
