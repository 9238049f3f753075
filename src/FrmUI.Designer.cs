using System;
using System.Collections.Generic;
using System.Drawing;
namespace BrinoVia
{
    partial class FrmUI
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
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmUI));
            this.picControls = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.cboInstrument = new System.Windows.Forms.ComboBox();
            this.cboPort = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.cmdDownload = new System.Windows.Forms.Button();
            this.lblInfo = new System.Windows.Forms.Label();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.lblVersion = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picControls)).BeginInit();
            this.SuspendLayout();
            // 
            // picControls
            // 
            this.picControls.BackColor = System.Drawing.Color.Transparent;
            this.picControls.Location = new System.Drawing.Point(54, 49);
            this.picControls.Name = "picControls";
            this.picControls.Size = new System.Drawing.Size(670, 152);
            this.picControls.TabIndex = 0;
            this.picControls.TabStop = false;
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.Color.White;
            this.label1.Location = new System.Drawing.Point(58, 62);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(187, 23);
            this.label1.TabIndex = 1;
            this.label1.Text = "Download from:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cboInstrument
            // 
            this.cboInstrument.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboInstrument.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboInstrument.BackColor = System.Drawing.SystemColors.Window;
            this.cboInstrument.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboInstrument.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.cboInstrument.FormattingEnabled = true;
            this.cboInstrument.Items.AddRange(new object[] {
            "Dalleno MIT430 (Mk.1)",
            "Dalleno MIT2500 (Mk.1)"});
            this.cboInstrument.Location = new System.Drawing.Point(251, 62);
            this.cboInstrument.Name = "cboInstrument";
            this.cboInstrument.Size = new System.Drawing.Size(402, 27);
            this.cboInstrument.TabIndex = 2;
            this.cboInstrument.SelectedIndexChanged += new System.EventHandler(this.cboInstrument_SelectedIndexChanged);
            // 
            // cboPort
            // 
            this.cboPort.BackColor = System.Drawing.SystemColors.Window;
            this.cboPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboPort.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.cboPort.FormattingEnabled = true;
            this.cboPort.Items.AddRange(new object[] {
            "Dalleno MIT430 (Mk.1)"});
            this.cboPort.Location = new System.Drawing.Point(251, 110);
            this.cboPort.Name = "cboPort";
            this.cboPort.Size = new System.Drawing.Size(402, 27);
            this.cboPort.TabIndex = 4;
            this.cboPort.SelectedIndexChanged += new System.EventHandler(this.cboPort_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = System.Drawing.Color.White;
            this.label2.Location = new System.Drawing.Point(62, 110);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(183, 23);
            this.label2.TabIndex = 3;
            this.label2.Text = "Using port:";
            this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cmdDownload
            // 
            this.cmdDownload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cmdDownload.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.cmdDownload.ForeColor = System.Drawing.Color.White;
            this.cmdDownload.Location = new System.Drawing.Point(529, 143);
            this.cmdDownload.Name = "cmdDownload";
            this.cmdDownload.Size = new System.Drawing.Size(124, 43);
            this.cmdDownload.TabIndex = 5;
            this.cmdDownload.Text = "Download";
            this.cmdDownload.UseVisualStyleBackColor = true;
            this.cmdDownload.Click += new System.EventHandler(this.cmdDownload_Click);
            // 
            // lblInfo
            // 
            this.lblInfo.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            this.lblInfo.ForeColor = System.Drawing.Color.White;
            this.lblInfo.Location = new System.Drawing.Point(66, 143);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(457, 43);
            this.lblInfo.TabIndex = 6;
            this.lblInfo.Text = "Info...";
            this.lblInfo.UseMnemonic = false;
            // 
            // serialPort1
            // 
            this.serialPort1.DtrEnable = true;
            this.serialPort1.Handshake = System.IO.Ports.Handshake.RequestToSend;
            this.serialPort1.PortName = "COM0";
            this.serialPort1.ReadBufferSize = 8192;
            this.serialPort1.ReadTimeout = 2000;
            this.serialPort1.RtsEnable = true;
            this.serialPort1.WriteBufferSize = 1;
            this.serialPort1.WriteTimeout = 2000;
            // 
            // lblVersion
            // 
            this.lblVersion.BackColor = System.Drawing.Color.Transparent;
            this.lblVersion.ForeColor = System.Drawing.Color.Yellow;
            this.lblVersion.Location = new System.Drawing.Point(658, 240);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(100, 23);
            this.lblVersion.TabIndex = 7;
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // FrmUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Red;
            this.ClientSize = new System.Drawing.Size(770, 272);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.cmdDownload);
            this.Controls.Add(this.cboPort);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.cboInstrument);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.picControls);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "FrmUI";
            this.Text = "BrinoVia";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmUI_FormClosing);
            this.Load += new System.EventHandler(this.FrmUI_Load);
            ((System.ComponentModel.ISupportInitialize)(this.picControls)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.PictureBox picControls;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox cboInstrument;
        private System.Windows.Forms.ComboBox cboPort;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button cmdDownload;
        private System.Windows.Forms.Label lblInfo;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Label lblVersion;



        #endregion
    }
}
