namespace ChatClient
{
    partial class Frm_Chat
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

        #region Windows 窗体设计器生成的代码

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Frm_Chat));
            this.listBox = new System.Windows.Forms.ListBox();
            this.rtb_Context = new System.Windows.Forms.RichTextBox();
            this.rtb_Send = new System.Windows.Forms.RichTextBox();
            this.comboBox = new System.Windows.Forms.ComboBox();
            this.checkBox = new System.Windows.Forms.CheckBox();
            this.bt_Send = new System.Windows.Forms.Button();
            this.bt_Close = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.btnFileTrans = new System.Windows.Forms.Button();
            this.panelFile = new System.Windows.Forms.Panel();
            this.lbState = new System.Windows.Forms.Label();
            this.lbRefuse = new System.Windows.Forms.Label();
            this.lbAccept = new System.Windows.Forms.Label();
            this.panelFile.SuspendLayout();
            this.SuspendLayout();
            // 
            // listBox
            // 
            this.listBox.FormattingEnabled = true;
            this.listBox.ItemHeight = 12;
            this.listBox.Location = new System.Drawing.Point(448, 21);
            this.listBox.Name = "listBox";
            this.listBox.Size = new System.Drawing.Size(120, 388);
            this.listBox.Sorted = true;
            this.listBox.TabIndex = 0;
            // 
            // rtb_Context
            // 
            this.rtb_Context.AcceptsTab = true;
            this.rtb_Context.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.rtb_Context.Location = new System.Drawing.Point(12, 21);
            this.rtb_Context.Name = "rtb_Context";
            this.rtb_Context.ReadOnly = true;
            this.rtb_Context.Size = new System.Drawing.Size(430, 236);
            this.rtb_Context.TabIndex = 1;
            this.rtb_Context.Text = "";
            // 
            // rtb_Send
            // 
            this.rtb_Send.Location = new System.Drawing.Point(12, 313);
            this.rtb_Send.Name = "rtb_Send";
            this.rtb_Send.Size = new System.Drawing.Size(430, 96);
            this.rtb_Send.TabIndex = 2;
            this.rtb_Send.Text = "";
            this.rtb_Send.KeyDown += new System.Windows.Forms.KeyEventHandler(this.rtb_Send_KeyDown);
            // 
            // comboBox
            // 
            this.comboBox.BackColor = System.Drawing.Color.LightGray;
            this.comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox.FormattingEnabled = true;
            this.comboBox.Items.AddRange(new object[] {
            "平和的",
            "微笑的",
            "有一点生气的",
            "愤怒的",
            "狂笑的"});
            this.comboBox.Location = new System.Drawing.Point(304, 272);
            this.comboBox.Name = "comboBox";
            this.comboBox.Size = new System.Drawing.Size(121, 20);
            this.comboBox.TabIndex = 0;
            // 
            // checkBox
            // 
            this.checkBox.AutoSize = true;
            this.checkBox.BackColor = System.Drawing.Color.DarkGray;
            this.checkBox.Location = new System.Drawing.Point(12, 272);
            this.checkBox.Name = "checkBox";
            this.checkBox.Size = new System.Drawing.Size(60, 16);
            this.checkBox.TabIndex = 4;
            this.checkBox.Text = "悄悄话";
            this.checkBox.UseVisualStyleBackColor = false;
            // 
            // bt_Send
            // 
            this.bt_Send.BackColor = System.Drawing.Color.DarkGray;
            this.bt_Send.Image = ((System.Drawing.Image)(resources.GetObject("bt_Send.Image")));
            this.bt_Send.Location = new System.Drawing.Point(259, 419);
            this.bt_Send.Name = "bt_Send";
            this.bt_Send.Size = new System.Drawing.Size(75, 23);
            this.bt_Send.TabIndex = 5;
            this.bt_Send.Text = "发送";
            this.bt_Send.UseVisualStyleBackColor = false;
            this.bt_Send.Click += new System.EventHandler(this.bt_Send_Click);
            // 
            // bt_Close
            // 
            this.bt_Close.Image = ((System.Drawing.Image)(resources.GetObject("bt_Close.Image")));
            this.bt_Close.Location = new System.Drawing.Point(367, 419);
            this.bt_Close.Name = "bt_Close";
            this.bt_Close.Size = new System.Drawing.Size(75, 23);
            this.bt_Close.TabIndex = 6;
            this.bt_Close.Text = "关闭";
            this.bt_Close.UseVisualStyleBackColor = true;
            this.bt_Close.Click += new System.EventHandler(this.bt_Close_Click);
            // 
            // button1
            // 
            this.button1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("button1.BackgroundImage")));
            this.button1.Location = new System.Drawing.Point(78, 272);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(67, 23);
            this.button1.TabIndex = 7;
            this.button1.Text = "字体颜色";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(263, 276);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 12);
            this.label1.TabIndex = 8;
            this.label1.Text = "表情:";
            // 
            // button2
            // 
            this.button2.Image = ((System.Drawing.Image)(resources.GetObject("button2.Image")));
            this.button2.Location = new System.Drawing.Point(460, 419);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 9;
            this.button2.Text = "聊天记录";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // btnFileTrans
            // 
            this.btnFileTrans.Image = ((System.Drawing.Image)(resources.GetObject("btnFileTrans.Image")));
            this.btnFileTrans.Location = new System.Drawing.Point(182, 272);
            this.btnFileTrans.Name = "btnFileTrans";
            this.btnFileTrans.Size = new System.Drawing.Size(75, 23);
            this.btnFileTrans.TabIndex = 10;
            this.btnFileTrans.Text = "文件传输";
            this.btnFileTrans.UseVisualStyleBackColor = true;
            this.btnFileTrans.Click += new System.EventHandler(this.btnFileTrans_Click);
            // 
            // panelFile
            // 
            this.panelFile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelFile.Controls.Add(this.lbState);
            this.panelFile.Controls.Add(this.lbRefuse);
            this.panelFile.Controls.Add(this.lbAccept);
            this.panelFile.Location = new System.Drawing.Point(12, 212);
            this.panelFile.Name = "panelFile";
            this.panelFile.Size = new System.Drawing.Size(430, 45);
            this.panelFile.TabIndex = 11;
            // 
            // lbState
            // 
            this.lbState.AutoSize = true;
            this.lbState.Location = new System.Drawing.Point(19, 8);
            this.lbState.Name = "lbState";
            this.lbState.Size = new System.Drawing.Size(0, 12);
            this.lbState.TabIndex = 2;
            // 
            // lbRefuse
            // 
            this.lbRefuse.AutoSize = true;
            this.lbRefuse.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbRefuse.ForeColor = System.Drawing.Color.Red;
            this.lbRefuse.Location = new System.Drawing.Point(382, 31);
            this.lbRefuse.Name = "lbRefuse";
            this.lbRefuse.Size = new System.Drawing.Size(44, 12);
            this.lbRefuse.TabIndex = 1;
            this.lbRefuse.Text = "拒　绝";
            this.lbRefuse.MouseLeave += new System.EventHandler(this.lbRefuse_MouseLeave);
            this.lbRefuse.Click += new System.EventHandler(this.lbRefuse_Click);
            this.lbRefuse.MouseEnter += new System.EventHandler(this.lbRefuse_MouseEnter);
            // 
            // lbAccept
            // 
            this.lbAccept.AutoSize = true;
            this.lbAccept.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lbAccept.ForeColor = System.Drawing.Color.Red;
            this.lbAccept.Location = new System.Drawing.Point(330, 31);
            this.lbAccept.Name = "lbAccept";
            this.lbAccept.Size = new System.Drawing.Size(44, 12);
            this.lbAccept.TabIndex = 0;
            this.lbAccept.Text = "接　受";
            this.lbAccept.MouseLeave += new System.EventHandler(this.lbAccept_MouseLeave);
            this.lbAccept.Click += new System.EventHandler(this.lbAccept_Click);
            this.lbAccept.MouseEnter += new System.EventHandler(this.lbAccept_MouseEnter);
            // 
            // Frm_Chat
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
            this.ClientSize = new System.Drawing.Size(580, 459);
            this.Controls.Add(this.panelFile);
            this.Controls.Add(this.btnFileTrans);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.bt_Close);
            this.Controls.Add(this.bt_Send);
            this.Controls.Add(this.checkBox);
            this.Controls.Add(this.comboBox);
            this.Controls.Add(this.rtb_Send);
            this.Controls.Add(this.rtb_Context);
            this.Controls.Add(this.listBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "Frm_Chat";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "聊天窗口";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Frm_Chat_FormClosed);
            this.MinimumSizeChanged += new System.EventHandler(this.Frm_Chat_MinimumSizeChanged);
            this.LocationChanged += new System.EventHandler(this.Frm_Chat_LocationChanged);
            this.Load += new System.EventHandler(this.Frm_Chat_Load);
            this.panelFile.ResumeLayout(false);
            this.panelFile.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ListBox listBox;
        private System.Windows.Forms.RichTextBox rtb_Context;
        private System.Windows.Forms.RichTextBox rtb_Send;
        private System.Windows.Forms.ComboBox comboBox;
        private System.Windows.Forms.CheckBox checkBox;
        private System.Windows.Forms.Button bt_Send;
        private System.Windows.Forms.Button bt_Close;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button btnFileTrans;
        private System.Windows.Forms.Label lbAccept;
        private System.Windows.Forms.Label lbRefuse;
        private System.Windows.Forms.Label lbState;
        public System.Windows.Forms.Panel panelFile;
    }
}
