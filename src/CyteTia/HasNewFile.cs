/*
 * Shows a fixed-size, topmost dialog with a localized message, two buttons and a checkbox, with
 * all their texts taken from the StringTable section through Program.GetWindowText. The checkbox
 * starts from the Common/CheckByLaunch value in Program.IniFile and writes 1 or 0 back on every
 * change. When the dialog is shown modally, Download ends it with DialogResult.OK and Later with
 * Cancel, so the caller acts on that result.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
namespace CyteTia
{
	public class HasNewFile : System.Windows.Forms.Form
	{
		/// <summary>
		/// Nothing here adds to this container, so it stays null and Dispose skips it.
		/// </summary>
		private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Label MessageInfo;
        private System.Windows.Forms.CheckBox CheckByLaunch;
        private System.Windows.Forms.Button Download;
        private System.Windows.Forms.Button Later;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout is suspended while the controls are positioned and resumed once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HasNewFile));
            this.MessageInfo = new System.Windows.Forms.Label();
            this.CheckByLaunch = new System.Windows.Forms.CheckBox();
            this.Download = new System.Windows.Forms.Button();
            this.Later = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // MessageInfo
            // 
            this.MessageInfo.Location = new System.Drawing.Point(8, 5);
            this.MessageInfo.Name = "MessageInfo";
            this.MessageInfo.Size = new System.Drawing.Size(372, 47);
            this.MessageInfo.TabIndex = 1;
            this.MessageInfo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // CheckByLaunch
            // 
            this.CheckByLaunch.Location = new System.Drawing.Point(8, 62);
            this.CheckByLaunch.Name = "CheckByLaunch";
            this.CheckByLaunch.Size = new System.Drawing.Size(370, 49);
            this.CheckByLaunch.TabIndex = 1;
            this.CheckByLaunch.CheckedChanged += new System.EventHandler(this.CheckByLaunch_CheckedChanged);
            // 
            // Download
            // 
            this.Download.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.Download.Location = new System.Drawing.Point(134, 117);
            this.Download.Name = "Download";
            this.Download.Size = new System.Drawing.Size(101, 23);
            this.Download.TabIndex = 1;
            this.Download.Text = ".";
            this.Download.UseVisualStyleBackColor = true;
            this.Download.Click += new System.EventHandler(this.Download_Click);
            // 
            // Later
            // 
            this.Later.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.Later.Location = new System.Drawing.Point(255, 117);
            this.Later.Name = "Later";
            this.Later.Size = new System.Drawing.Size(102, 23);
            this.Later.TabIndex = 2;
            this.Later.Click += new System.EventHandler(this.Later_Click);
            // 
            // HasNewFile
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(389, 144);
            this.Controls.Add(this.MessageInfo);
            this.Controls.Add(this.CheckByLaunch);
            this.Controls.Add(this.Download);
            this.Controls.Add(this.Later);
            this.Font = new System.Drawing.Font("SimSun", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "HasNewFile";
            this.Text = "HasNewFile";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.HasNewFile_Load);
            this.ResumeLayout(false);
        }

		public HasNewFile()  //HasNewFile class
		{
			// Must come first, because the lines below set text on controls that
			// InitializeComponent creates.
			InitializeComponent();

			this.Text=Program.GetWindowText("StringTable","Title");
			
			TopMost = true;
            MessageInfo.Text = Program.GetWindowText("StringTable", "HasNewFile");
            CheckByLaunch.Text = Program.GetWindowText("StringTable", "IDS_DONTSHOWMSGAGAIN");
            this.Download.Text = Program.GetWindowText("StringTable", "Download");
            Later.Text = Program.GetWindowText("StringTable", "Later");
			
			string tempstr=Program.GetUpdateData("Common","CheckByLaunch",Program.IniFile);
            // Only an exact "1" ticks the box; any other stored value leaves it unticked.
            if (tempstr.CompareTo("1") == 0)
                CheckByLaunch.Checked = true;
            else
                CheckByLaunch.Checked = false;
		}
		
        private void HasNewFile_Load(object sender, System.EventArgs e)
		{
		}

        /// <summary>
        /// The dialog closes through the button's DialogResult of OK, not through this handler.
        /// </summary>
        private void Download_Click(object sender, System.EventArgs e)
		{	
		}

        /// <summary>
        /// Empty; the Cancel DialogResult set on this button is what closes the dialog.
        /// </summary>
        private void Later_Click(object sender, System.EventArgs e)
		{
		}

        /// <summary>
        /// The choice is written as soon as the box changes, so it is kept whichever button closes
        /// the dialog. Ticking the box in the constructor also raises this, writing a stored "1"
        /// back once.
        /// </summary>
        private void CheckByLaunch_CheckedChanged(object sender, System.EventArgs e)
        {
            if (CheckByLaunch.Checked)
                Program.WritePrivateProfileString("Common", "CheckByLaunch", "1", Program.IniFile);
            else
                Program.WritePrivateProfileString("Common", "CheckByLaunch", "0", Program.IniFile);
        }
    }
}
