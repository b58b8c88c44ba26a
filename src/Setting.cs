/*
 * Lets the user edit the image path, rotation interval, opacity, size mode, and the topmost and
 * rotation flags, then hands them to the owning BackImage. The constructor stores the incoming
 * values, and Load copies them into the controls. OK reads the controls back and calls SaveSetting
 * on Owner before closing, while Cancel closes without sending anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BackImage
{
	public class Setting : Form
	{
		int speed = 1000;
		/// <summary>
		/// touming holds the opacity percent passed in as tm and shown on TrackBar_Touming.
		/// </summary>
		int touming = 33;
		int sizemode = 4;
		bool topmost;
		bool loopmode = true;
		string imgpath = "";

		private IContainer components;
		private Button Button_OK;
		private Button Button_Cancel;
		private Label label_Touming;
		private TrackBar TrackBar_Touming;
		private CheckBox CheckBox_Topmost;
		private Label label1;
		private TextBox TextBox_Path;
		private Label label_Speed;
		private TrackBar TrackBar_Speed;
		private Label label2;
		private ComboBox cbx_SizeMode;
		private CheckBox cbx_Loop;
		private LinkLabel Label_Broswer;

		public Setting(int s, int tm, int mode, bool top, bool loop, string path)
		{
			InitializeComponent();
			ShowInTaskbar = false;
			speed = s;
			sizemode = mode;
			touming = tm;
			topmost = top;
			loopmode = loop;
			imgpath = path;
		}

		private void Setting_Load(object sender, EventArgs e)
		{
			// TrackBar.Value throws when the value is outside its range. Incoming values must
			// therefore be 100 to 100000 for speed and 10 to 100 for touming, and sizemode must be
			// a valid combo index.
			TrackBar_Speed.Value = speed;
			TrackBar_Touming.Value = touming;
			CheckBox_Topmost.Checked = topmost;
			this.TextBox_Path.Text = imgpath;
			this.cbx_Loop.Checked = loopmode;
			cbx_SizeMode.SelectedIndex = sizemode;
			label_Touming.Text = string.Format("背景透明 {0}%", touming);
			label_Speed.Text = string.Format("更新频率 {0}ms", speed);
		}

		private void TrackBar_Touming_Scroll(object sender, EventArgs e)
		{
			int tm = TrackBar_Touming.Value;
			label_Touming.Text = string.Format("背景透明 {0}%", tm);
		}

		private void Button_OK_Click(object sender, EventArgs e)
		{
			imgpath = TextBox_Path.Text;
			speed = TrackBar_Speed.Value;
			sizemode = cbx_SizeMode.SelectedIndex;
			touming = TrackBar_Touming.Value;
			topmost = CheckBox_Topmost.Checked;
			loopmode = cbx_Loop.Checked;
			// SaveSetting is called on the BackImage that ShowSetting set as Owner.
			var main = (BackImage)this.Owner;
			main.SaveSetting(speed, touming, sizemode,topmost,loopmode,imgpath);
			Dispose();
			this.Close();

		}

		private void TrackBar_Speed_Scroll(object sender, EventArgs e)
		{
			int sp = TrackBar_Speed.Value;
			label_Speed.Text = string.Format("更新频率 {0}ms", sp);
		}

		private void Label_Broswer_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// loopmode follows the checkbox through Cbx_Loop_CheckedChanged. The link picks a
			// folder while rotation is ticked and a single image file otherwise.
			if (loopmode)
			{
				TextBox_Path.Text = GetFolderPath();
			}
			else 
			{
				TextBox_Path.Text = GetFilePath();
			}
		}

		private string GetFolderPath()
		{
			using (FolderBrowserDialog fbd = new FolderBrowserDialog
			{
				Description = "请选择图片目录",
				SelectedPath = imgpath
			})
			{
				if (fbd.ShowDialog() == DialogResult.OK)
				{
					return fbd.SelectedPath;
				}
			}
			// Cancelling the dialog returns what the path box holds, so the box keeps it.
			return TextBox_Path.Text;
		}

		private string GetFilePath()
		{
			using (OpenFileDialog dlg = new OpenFileDialog
			{
				Filter = "Image Files(*.bmp;*.jpg;*.png)|*.bmp;*.jpg;*.png|All files (*.*)|*.*"
			})
			{
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					return dlg.FileName;
				}
			}
			return TextBox_Path.Text;
		}

		private void Button_Cancel_Click(object sender, EventArgs e)
		{
			Dispose();
			this.Close();
		}

		private void Cbx_Loop_CheckedChanged(object sender, EventArgs e)
		{
			loopmode = cbx_Loop.Checked;
		}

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
			ComponentResourceManager resources = new ComponentResourceManager(typeof(Setting));
			this.Button_OK = new Button();
			this.Button_Cancel = new Button();
			this.label_Touming = new Label();
			this.TrackBar_Touming = new TrackBar();
			this.CheckBox_Topmost = new CheckBox();
			this.label1 = new Label();
			this.TextBox_Path = new TextBox();
			this.label_Speed = new Label();
			this.TrackBar_Speed = new TrackBar();
			this.label2 = new Label();
			this.cbx_SizeMode = new ComboBox();
			this.cbx_Loop = new CheckBox();
			this.Label_Broswer = new LinkLabel();
			((ISupportInitialize)this.TrackBar_Touming).BeginInit();
			((ISupportInitialize)this.TrackBar_Speed).BeginInit();
			this.SuspendLayout();
			// 
			// Button_OK
			// 
			this.Button_OK.Location = new Point(367, 133);
			this.Button_OK.Name = "Button_OK";
			this.Button_OK.Size = new Size(75, 23);
			this.Button_OK.TabIndex = 0;
			this.Button_OK.Text = "确定(&O)";
			this.Button_OK.UseVisualStyleBackColor = true;
			this.Button_OK.Click += new EventHandler(this.Button_OK_Click);
			// 
			// Button_Cancel
			// 
			this.Button_Cancel.Location = new Point(286, 133);
			this.Button_Cancel.Name = "Button_Cancel";
			this.Button_Cancel.Size = new Size(75, 23);
			this.Button_Cancel.TabIndex = 1;
			this.Button_Cancel.Text = "取消(&C)";
			this.Button_Cancel.UseVisualStyleBackColor = true;
			this.Button_Cancel.Click += new EventHandler(this.Button_Cancel_Click);
			// 
			// label_Touming
			// 
			this.label_Touming.AutoSize = true;
			this.label_Touming.ForeColor = Color.White;
			this.label_Touming.Location = new Point(25, 53);
			this.label_Touming.Name = "label_Touming";
			this.label_Touming.Size = new Size(77, 12);
			this.label_Touming.TabIndex = 2;
			this.label_Touming.Text = "背景透明 33%";
			// 
			// TrackBar_Touming
			// 
			this.TrackBar_Touming.Location = new Point(120, 47);
			this.TrackBar_Touming.Maximum = 100;
			this.TrackBar_Touming.Minimum = 10;
			this.TrackBar_Touming.Name = "TrackBar_Touming";
			this.TrackBar_Touming.Size = new Size(277, 45);
			this.TrackBar_Touming.SmallChange = 2;
			this.TrackBar_Touming.TabIndex = 3;
			this.TrackBar_Touming.TickFrequency = 0;
			this.TrackBar_Touming.TickStyle = TickStyle.None;
			this.TrackBar_Touming.Value = 33;
			this.TrackBar_Touming.Scroll += new EventHandler(this.TrackBar_Touming_Scroll);
			// 
			// CheckBox_Topmost
			// 
			this.CheckBox_Topmost.AutoSize = true;
			this.CheckBox_Topmost.ForeColor = Color.White;
			this.CheckBox_Topmost.Location = new Point(27, 107);
			this.CheckBox_Topmost.Name = "CheckBox_Topmost";
			this.CheckBox_Topmost.Size = new Size(72, 16);
			this.CheckBox_Topmost.TabIndex = 5;
			this.CheckBox_Topmost.Text = "总是最前";
			this.CheckBox_Topmost.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.ForeColor = Color.White;
			this.label1.Location = new Point(25, 26);
			this.label1.Name = "label1";
			this.label1.Size = new Size(53, 12);
			this.label1.TabIndex = 6;
			this.label1.Text = "图片目录";
			// 
			// TextBox_Path
			// 
			this.TextBox_Path.Location = new Point(85, 22);
			this.TextBox_Path.Name = "TextBox_Path";
			this.TextBox_Path.ReadOnly = true;
			this.TextBox_Path.Size = new Size(312, 21);
			this.TextBox_Path.TabIndex = 7;
			// 
			// label_Speed
			// 
			this.label_Speed.AutoSize = true;
			this.label_Speed.ForeColor = Color.White;
			this.label_Speed.Location = new Point(25, 80);
			this.label_Speed.Name = "label_Speed";
			this.label_Speed.Size = new Size(95, 12);
			this.label_Speed.TabIndex = 9;
			this.label_Speed.Text = "更新频率 1000ms";
			// 
			// TrackBar_Speed
			// 
			this.TrackBar_Speed.LargeChange = 100;
			this.TrackBar_Speed.Location = new Point(120, 76);
			this.TrackBar_Speed.Maximum = 100000;
			this.TrackBar_Speed.Minimum = 100;
			this.TrackBar_Speed.Name = "TrackBar_Speed";
			this.TrackBar_Speed.Size = new Size(277, 45);
			this.TrackBar_Speed.SmallChange = 100;
			this.TrackBar_Speed.TabIndex = 10;
			this.TrackBar_Speed.TickFrequency = 0;
			this.TrackBar_Speed.TickStyle = TickStyle.None;
			this.TrackBar_Speed.Value = 1000;
			this.TrackBar_Speed.Scroll += new EventHandler(this.TrackBar_Speed_Scroll);
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.ForeColor = Color.White;
			this.label2.Location = new Point(25, 138);
			this.label2.Name = "label2";
			this.label2.Size = new Size(53, 12);
			this.label2.TabIndex = 11;
			this.label2.Text = "图片模式";
			// 
			// cbx_SizeMode
			// 
			this.cbx_SizeMode.DropDownStyle = ComboBoxStyle.DropDownList;
			this.cbx_SizeMode.FormattingEnabled = true;
			this.cbx_SizeMode.Items.AddRange(new object[] {
				"普通",
				"拉伸",
				"自适应",
				"居中",
				"缩放"});
			this.cbx_SizeMode.Location = new Point(85, 134);
			this.cbx_SizeMode.Name = "cbx_SizeMode";
			this.cbx_SizeMode.Size = new Size(121, 20);
			this.cbx_SizeMode.TabIndex = 12;
			// 
			// cbx_Loop
			// 
			this.cbx_Loop.AutoSize = true;
			this.cbx_Loop.ForeColor = Color.White;
			this.cbx_Loop.Location = new Point(120, 107);
			this.cbx_Loop.Name = "cbx_Loop";
			this.cbx_Loop.Size = new Size(216, 16);
			this.cbx_Loop.TabIndex = 13;
			this.cbx_Loop.Text = "轮换图片(图片目录为单张图片路径)";
			this.cbx_Loop.UseVisualStyleBackColor = true;
			this.cbx_Loop.CheckedChanged += new EventHandler(this.Cbx_Loop_CheckedChanged);
			// 
			// Label_Broswer
			// 
			this.Label_Broswer.AutoSize = true;
			this.Label_Broswer.LinkColor = Color.DodgerBlue;
			this.Label_Broswer.Location = new Point(404, 26);
			this.Label_Broswer.Name = "Label_Broswer";
			this.Label_Broswer.Size = new Size(29, 12);
			this.Label_Broswer.TabIndex = 14;
			this.Label_Broswer.TabStop = true;
			this.Label_Broswer.Text = "浏览";
			this.Label_Broswer.LinkClicked += new LinkLabelLinkClickedEventHandler(this.Label_Broswer_LinkClicked);
			// 
			// Setting
			// 
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.FromArgb(68, 67, 85);
			this.ClientSize = new Size(459, 167);
			this.ControlBox = false;
			this.Controls.Add(this.Label_Broswer);
			this.Controls.Add(this.cbx_Loop);
			this.Controls.Add(this.cbx_SizeMode);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label_Speed);
			this.Controls.Add(this.TextBox_Path);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.CheckBox_Topmost);
			this.Controls.Add(this.label_Touming);
			this.Controls.Add(this.Button_Cancel);
			this.Controls.Add(this.Button_OK);
			this.Controls.Add(this.TrackBar_Speed);
			this.Controls.Add(this.TrackBar_Touming);
			this.FormBorderStyle = FormBorderStyle.None;
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.Name = "Setting";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Setting";
			this.Load += new EventHandler(this.Setting_Load);
			((ISupportInitialize)this.TrackBar_Touming).EndInit();
			((ISupportInitialize)this.TrackBar_Speed).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
