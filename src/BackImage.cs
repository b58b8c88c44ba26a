/*
 * Shows a borderless, click-through, semi-transparent window sized to the primary screen less the
 * taskbar. It holds either one image file or, with rotation on, a random .jpg from a folder,
 * changed at a set interval on a background thread. ReadConfig fills the fields from the app's
 * config file at load, UpdateStatus applies them and starts the rotation thread once, and
 * SaveSetting, called by the Setting form, stores each key and reapplies them. A tray icon reaches
 * the window, closing only moves it off-screen, and a named mutex stops a second instance.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Configuration;
using System.Xml;
using System.Text;

namespace BackImage
{
	public class BackImage : Form
	{

		//是否隐藏
		private bool isHide = false;
		//设置窗口
		private Setting setting;
		//更换背景线程
		private Thread threadLoop;
		//图片列表
		private string[] ImgList;
		//随机数
		private Random random;
		//WS_EX_LAYERED Style =524288
		const uint WS_EX_LAYERED = 0x80000;
		/// <summary>
		/// UpdateStatus writes WS_EX_LAYERED and WS_EX_TRANSPARENT together as the window's new
		/// extended style, so mouse input passes through to whatever lies behind it.
		/// </summary>
		const int WS_EX_TRANSPARENT = 0x20;
		const int GWL_EXSTYLE = (-20);

		private IContainer components;
		private NotifyIcon notifyIcon_StatusBar;
		private ContextMenuStrip MenuStrip_StatusBar;
		private ToolStripMenuItem Menu_About;
		private ToolStripMenuItem Menu_Exit;
		private ToolStripMenuItem Menu_Setting;
		private PictureBox ImageBox;


		[DllImport("user32.dll", EntryPoint = "GetDC")]
		public static extern IntPtr GetDC(IntPtr ptr);
		[DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
		public static extern int GetDeviceCaps(
			IntPtr hdc, // handle to DC
			int nIndex // index of capability
		);
		[DllImport("user32.dll", EntryPoint = "ReleaseDC")]
		public static extern IntPtr ReleaseDC(IntPtr hWnd, System.IntPtr hDc);

		/// <summary>
		/// Reads capability indexes 118 and 117 as width and height from the device context that
		/// GetDC returns for a null window, which covers the whole screen, and releases that
		/// context before returning.
		/// </summary>
		public static Size ScreenSize()
		{
			IntPtr hdc = GetDC(IntPtr.Zero);
			Size size = new Size()
			{
				Width = GetDeviceCaps(hdc, 118),
				Height = GetDeviceCaps(hdc, 117),
			};
			ReleaseDC(IntPtr.Zero, hdc);
			return size;
		}

		/// <summary>
		/// 设置窗体具有鼠标穿透效果
		/// </summary>
		/// <param name="hwnd">要设置的窗体句柄</param>
		/// <param name="nIndex">设置的参数索引</param>
		/// <param name="dwNewLong">具体参数</param>
		/// <returns>通过 GetWindowLong() 返回</returns>
		[DllImport("user32", EntryPoint = "SetWindowLong")]
		private static extern uint SetWindowLong(IntPtr hwnd, int nIndex, uint dwNewLong);

		/// <summary>
		/// 返回窗体具有的鼠标穿透效果
		/// </summary>
		/// <param name="hwnd">要获取的窗体句柄</param>
		/// <param name="nIndex">获取的参数索引</param>
		/// <returns>返回一个整数，具有不同的含义。可以通过该整数判断窗体是否具有鼠标穿透效果</returns>
		[DllImport("user32", EntryPoint = "GetWindowLong")]
		private static extern uint GetWindowLong(IntPtr hwnd, int nIndex);


		
		//置顶模式
		private int topmost = 1;
		//更新时间
		private int speed = 1000;
		//尺寸模式
		private int sizemode = 4;
		//轮换模式
		private int loopmode = 1;
		//透明度
		private int opacity = 50;
		//图片路径
		private string imgpath = "";

		public BackImage()
		{
			InitializeComponent();
			this.ShowInTaskbar = false;
			Menu_About.Text = "BackImage v1.0 By Chen Mo";
			// Lets the rotation thread set controls without WinForms throwing for a call from a
			// thread other than the one that created them.
			Control.CheckForIllegalCrossThreadCalls = false;
		}

		private void HideMe()
		{
			isHide = true;
			// Parks the window at y = 10000 instead of hiding it, so it stays shown but lies below
			// the screen; ShowMe moves it back to the working area's corner.
			this.Location = new Point(0, 10000);
		}

		private void ShowMe()
		{
			isHide = false;
			this.Location = Screen.PrimaryScreen.WorkingArea.Location;
		}

		//加载时
		private void BackImage_Load(object sender, EventArgs e)
		{
			// The working area starts below or beside a taskbar at the top or left edge.
			this.Location = Screen.PrimaryScreen.WorkingArea.Location;
			random = new Random((int)DateTime.Now.Ticks);
			// ReadConfig must run first because UpdateStatus applies the fields it fills; true
			// makes UpdateStatus scan the image folder on start.
			ReadConfig();
			UpdateStatus(true);
		}

		private void SetImage(string path)
		{
			// UpdateStatus passes imgpath here; when it names a folder, as in rotation mode, or a
			// file that does not exist, File.Exists is false and the shown image stays as it is.
			if (File.Exists(imgpath))
			{
				// The file is copied into memory and closed right away, so it is not left locked
				// while it is shown. The image keeps the copy, which it reads from as long as it lives.
				FileStream fStream = new FileStream(path, FileMode.Open, FileAccess.Read);
				MemoryStream mStream = new MemoryStream();
				fStream.CopyTo(mStream);
				fStream.Close();
				fStream.Dispose();
				this.ImageBox.Image = Image.FromStream(mStream);
			}

		}

		//更改背景
		private void ChangeBackImage()
		{
			while (true)
			{
				// Each pass sleeps speed milliseconds, then shows a random file from ImgList.
				// speed, loopmode and ImgList are read afresh each pass, so SaveSetting changes
				// apply on the next cycle without restarting the thread. Example: with three
				// files, Next(0, 3) gives 0, 1 or 2, so repeats can occur. Any exception, such as
				// from a file that is not an image, is swallowed and the loop goes on.
				Thread.Sleep(speed);
				try { 
					if (this.ImgList.Length == 0 || this.loopmode==0)
					{
						continue;
					}
					// Copied into memory and closed before decoding, as in SetImage, so a file that is
					// no picture is closed too.
					FileStream fStream = new FileStream(this.ImgList[this.random.Next(0, this.ImgList.Length)], FileMode.Open, FileAccess.Read);
					MemoryStream mStream = new MemoryStream();
					fStream.CopyTo(mStream);
					fStream.Close();
					fStream.Dispose();
					// Set on the form's own thread, which then repaints at once.
					this.ImageBox.Invoke(new MethodInvoker(() => this.ImageBox.Image = Image.FromStream(mStream)));
				}catch { }
			}
		}

		//更新状态
		private void UpdateStatus(bool reload)
		{
			
			//设置不透明度
			this.Opacity = opacity / 100.0;
			//设置Topmost
			this.TopMost = topmost == 1;
			// The stored number is cast straight to PictureBoxSizeMode. Its values 0 to 4 run
			// Normal, StretchImage, AutoSize, CenterImage, Zoom, the same order as the five
			// entries in the settings combo box.
			ImageBox.SizeMode = (PictureBoxSizeMode)sizemode;
			Size curTaskbarSize= this.GetCurTaskbarSize();
			var _size = ScreenSize();
			// A taskbar wider than it is tall is horizontal, so its height comes off the screen
			// height; otherwise its width comes off the screen width. Example: a 1920x1080 screen
			// with a 1920x40 taskbar gives a 1920x1040 window. A 0x0 result takes the else branch
			// and keeps the full screen size.
			if (curTaskbarSize.Width > curTaskbarSize.Height)
			{
				this.Size = new Size(_size.Width, _size.Height- curTaskbarSize.Height);
			}
			else
			{
				this.Size = new Size(_size.Width- curTaskbarSize.Width, _size.Height);
			}
			this.ImageBox.Size = this.Size;

			var r = GetWindowLong(this.Handle, GWL_EXSTYLE);
			SetWindowLong(this.Handle, GWL_EXSTYLE, WS_EX_LAYERED | WS_EX_TRANSPARENT);

			//读取设置 获取图片列表
			if (reload && imgpath != "" && Directory.Exists(imgpath))
			{
				try
				{
					// Lists only .jpg files directly in the folder. The list is replaced only when
					// reload is true, so saving with the same path does not rescan, and a failed
					// scan keeps the previous list.
					this.ImgList = Directory.GetFiles(imgpath, "*.jpg");
				}
				catch (Exception ex)
				{
					MessageBox.Show(string.Format("获取图片失败:\n{0}\n{1}",imgpath, ex));
				}
			}

			//判断时间间隔
			if (this.loopmode == 1)
			{
				// The thread is started at most once for the form's life; turning rotation off
				// later only makes its passes skip. With rotation off, the single image at imgpath
				// is set in the else branch instead.
				if (threadLoop == null)
				{
					//开启线程实时更换背景
					threadLoop = new Thread(new ThreadStart(ChangeBackImage));
					threadLoop.IsBackground = true;
					threadLoop.Start();
				}
			}
			else
			{
				SetImage(this.imgpath);
			}
		}

		//读取配置文件
		private void ReadConfig()
		{
			// Reads the running app domain's config file; when it does not exist a default one is
			// written first, so every key looked up below is present on first run.
			var configPath = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			if (!File.Exists(configPath))
				this.GenerateConfig(configPath);
			
			imgpath = ConfigurationManager.AppSettings["imgpath"];
			if (imgpath == null || imgpath == "")
			{
				//首次运行提示
				MessageBox.Show("首次运行请设置图片目录", "首次运行", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			var str = ConfigurationManager.AppSettings["opacity"];
			if (str == null || str == "")
			{
				opacity = 30;
			}
			else
			{
				try
				{
					opacity = int.Parse(str);
				}
				catch
				{
					opacity = 30;
				}
			}

			str = ConfigurationManager.AppSettings["speed"];
			if (str == null || str == "")
			{
				speed = 1000;
			}
			else
			{
				speed = int.Parse(str);
			}

			str = ConfigurationManager.AppSettings["topmost"];
			if (str == null || str == "")
			{
				Console.WriteLine("topmost null");
				topmost = 1;
			}
			else
			{
				topmost = int.Parse(str);
			}
			str = ConfigurationManager.AppSettings["sizemode"];
			if (str == null || str == "")
			{
				Console.WriteLine("sizemode null");
				sizemode = 1;
			}
			else
			{
				sizemode = int.Parse(str);
			}

			str = ConfigurationManager.AppSettings["loopmode"];
			if (str == null || str == "")
			{
				Console.WriteLine("loopmode null");
				loopmode = 1;
			}
			else
			{
				loopmode = int.Parse(str);
			}
		}

		//保存设置
		private void SaveConfig(String key, String value)
		{
			// Edits the config XML directly: the first add element whose key attribute equals key
			// gets its value replaced, then the file is saved. appSettings is refreshed so the
			// next ConfigurationManager read sees the new value. A key with no matching element is
			// not added, and the file is saved unchanged.
			XmlDocument xmlDoc = new XmlDocument();
			string name = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
			xmlDoc.Load(name);
			XmlNodeList xmlNodeList = xmlDoc.GetElementsByTagName("add");
			for (int i = 0; i < xmlNodeList.Count; i++)
			{
				if (xmlNodeList[i].Attributes["key"].Value == key)
				{
					xmlNodeList[i].Attributes["value"].Value = value;
					break;
				}
			}
			xmlDoc.Save(name);
			ConfigurationManager.RefreshSection("appSettings");
		}


		private void SkinTrackBar1_Scroll(object sender, EventArgs e)
		{
			// Clamps the window opacity at 0.1 and stores the clamped percent back before saving.
			// Example: opacity 5 gives 0.05, which is raised to 0.1 and saved as 10.
			this.Opacity = opacity / 100.0;
			if (this.Opacity < 0.1)
			{
				this.Opacity = 0.1;
				opacity = 10;
			}
			SaveConfig("opacity", opacity + "");
		}


		private void BackImage_FormClosing(object sender, FormClosingEventArgs e)
		{
			e.Cancel = true;
			isHide = true;
			this.Location = new Point(0, 10000);
		}

		private void Menu_Exit_Click(object sender, EventArgs e)
		{
			// Ends the process directly instead of closing the form, whose FormClosing handler
			// would cancel the close.
			System.Environment.Exit(0);
		}

		private void NotifyIcon_StatusBar_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			HideMeOrShowMe();
		}

		private void BackImage_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			HideMe();
		}

		//显示或隐藏
		private void HideMeOrShowMe()
		{
			if (isHide)
			{
				ShowMe();
			}
			else
			{
				HideMe();
			}
		}


		//获取当前任务栏大小
		public Size GetCurTaskbarSize()
		{
			// Compares the primary screen's bounds with its working area: equal widths mean a
			// horizontal taskbar, equal heights a vertical one, and the working area's X or Y
			// offset tells the edge. Example: bounds of 1920x1080 and a working area at (0,0) of
			// 1920x1040 give 1920x40. If no case matches, the result is 0x0.
			int taskBarWidth = 0;
			int taskBarHeight = 0;

			if ((Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.WorkingArea.Width) && (Screen.PrimaryScreen.WorkingArea.Y == 0))
			{
				//任务栏水平放置在底部
				taskBarWidth = Screen.PrimaryScreen.WorkingArea.Width;
				taskBarHeight = Screen.PrimaryScreen.Bounds.Height - Screen.PrimaryScreen.WorkingArea.Height;
			}
			else if ((Screen.PrimaryScreen.Bounds.Height == Screen.PrimaryScreen.WorkingArea.Height) && (Screen.PrimaryScreen.WorkingArea.X == 0))
			{
				//任务栏垂直放置在屏幕右边
				taskBarWidth = Screen.PrimaryScreen.Bounds.Width - Screen.PrimaryScreen.WorkingArea.Width;
				taskBarHeight = Screen.PrimaryScreen.WorkingArea.Height;
			}
			else if ((Screen.PrimaryScreen.Bounds.Width == Screen.PrimaryScreen.WorkingArea.Width) && (Screen.PrimaryScreen.WorkingArea.Y > 0))
			{
				//任务栏水平放置顶部。
				taskBarWidth = Screen.PrimaryScreen.WorkingArea.Width;
				taskBarHeight = Screen.PrimaryScreen.Bounds.Height - Screen.PrimaryScreen.WorkingArea.Height;
			}
			else if ((Screen.PrimaryScreen.Bounds.Height == Screen.PrimaryScreen.WorkingArea.Height) && (Screen.PrimaryScreen.WorkingArea.X > 0))
			{
				//任务栏垂直放置在屏幕左边
				taskBarWidth = Screen.PrimaryScreen.Bounds.Width - Screen.PrimaryScreen.WorkingArea.Width;
				taskBarHeight = Screen.PrimaryScreen.WorkingArea.Height;
			}
			return new Size(taskBarWidth, taskBarHeight);
		}

		private void Menu_Setting_Click(object sender, EventArgs e)
		{
			ShowSetting();

		}


		//显示设置
		private void ShowSetting()
		{
			// Each call builds a new Setting form from the current fields, turning the 0/1 flags
			// into booleans. Owner is set so that form can cast it back and call SaveSetting.
			setting = new Setting(speed, opacity, sizemode, topmost==1, loopmode == 1, imgpath);
			setting.Owner = this;
			setting.Show();
		}

		//保存设置
		public void SaveSetting(int s, int tm, int mode, bool top,bool loop, string path)
		{
			bool reload = false;
			if (path != imgpath) 
			{
				reload = true;
			}
			speed = s;
			opacity = tm;
			topmost = top ? 1 : 0;
			imgpath = path;
			sizemode = mode;
			loopmode = loop ? 1 : 0;
			SaveConfig("imgpath", imgpath);
			SaveConfig("opacity", opacity + "");
			SaveConfig("topmost", topmost + "");
			SaveConfig("speed", speed + "");
			SaveConfig("sizemode", sizemode + "");
			SaveConfig("loopmode", loopmode + "");

			UpdateStatus(reload);
		}

		//生成默认的配置文件
		private void GenerateConfig(string name)
		{
			// Overwrites name with a full default config holding every key ReadConfig reads, with
			// imgpath empty so the first-run prompt appears.
			var xmlStr = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
    <startup>
        <supportedRuntime version=""v4.0"" sku="".NETFramework,Version=v4.5""/>
    </startup>
    <appSettings>
        <add key = ""imgpath"" value = """" />
        <add key = ""opacity"" value = ""33"" />
        <add key = ""topmost"" value = ""1"" />
        <add key = ""speed"" value = ""1000"" />
        <add key = ""sizemode"" value = ""4"" />
        <add key = ""loopmode"" value = ""1"" />
   </appSettings>
</configuration>
";
			using (var sw = new StreamWriter(name,false,Encoding.GetEncoding("UTF-8")))
			{
				sw.Write(xmlStr);
				sw.Flush();
			}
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
			this.components = new Container();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(BackImage));
			this.notifyIcon_StatusBar = new NotifyIcon(this.components);
			this.MenuStrip_StatusBar = new ContextMenuStrip(this.components);
			this.Menu_About = new ToolStripMenuItem();
			this.Menu_Setting = new ToolStripMenuItem();
			this.Menu_Exit = new ToolStripMenuItem();
			this.ImageBox = new PictureBox();
			this.MenuStrip_StatusBar.SuspendLayout();
			((ISupportInitialize)this.ImageBox).BeginInit();
			this.SuspendLayout();
			// 
			// notifyIcon_StatusBar
			// 
			this.notifyIcon_StatusBar.ContextMenuStrip = this.MenuStrip_StatusBar;
			this.notifyIcon_StatusBar.Icon = (System.Drawing.Icon)resources.GetObject("notifyIcon_StatusBar.Icon");
			this.notifyIcon_StatusBar.Text = "背景图";
			this.notifyIcon_StatusBar.Visible = true;
			this.notifyIcon_StatusBar.MouseDoubleClick += new MouseEventHandler(this.NotifyIcon_StatusBar_MouseDoubleClick);
			// 
			// MenuStrip_StatusBar
			// 
			this.MenuStrip_StatusBar.Items.AddRange(new ToolStripItem[] {
				this.Menu_About,
				this.Menu_Setting,
				this.Menu_Exit});
			this.MenuStrip_StatusBar.Name = "contextMenuStrip1";
			this.MenuStrip_StatusBar.Size = new Size(101, 70);
			// 
			// Menu_About
			// 
			this.Menu_About.Enabled = false;
			this.Menu_About.Name = "Menu_About";
			this.Menu_About.Size = new Size(100, 22);
			// 
			// Menu_Setting
			// 
			this.Menu_Setting.Name = "Menu_Setting";
			this.Menu_Setting.Size = new Size(100, 22);
			this.Menu_Setting.Text = "设置";
			this.Menu_Setting.Click += new EventHandler(this.Menu_Setting_Click);
			// 
			// Menu_Exit
			// 
			this.Menu_Exit.Name = "Menu_Exit";
			this.Menu_Exit.Size = new Size(100, 22);
			this.Menu_Exit.Text = "退出";
			this.Menu_Exit.Click += new EventHandler(this.Menu_Exit_Click);
			// 
			// ImageBox
			// 
			this.ImageBox.Location = new Point(0, 0);
			this.ImageBox.Name = "ImageBox";
			this.ImageBox.Size = new Size(400, 200);
			this.ImageBox.SizeMode = PictureBoxSizeMode.Zoom;
			this.ImageBox.TabIndex = 1;
			this.ImageBox.TabStop = false;
			// 
			// BackImage
			// 
			this.AutoScaleDimensions = new SizeF(6F, 12F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.FromArgb(68, 67, 85);
			this.ClientSize = new Size(400, 200);
			this.ControlBox = false;
			this.Controls.Add(this.ImageBox);
			this.ForeColor = Color.White;
			this.FormBorderStyle = FormBorderStyle.None;
			this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "BackImage";
			this.SizeGripStyle = SizeGripStyle.Show;
			this.StartPosition = FormStartPosition.Manual;
			this.FormClosing += new FormClosingEventHandler(this.BackImage_FormClosing);
			this.Load += new EventHandler(this.BackImage_Load);
			this.MouseDoubleClick += new MouseEventHandler(this.BackImage_MouseDoubleClick);
			this.MenuStrip_StatusBar.ResumeLayout(false);
			((ISupportInitialize)this.ImageBox).EndInit();
			this.ResumeLayout(false);
		}
	}

	internal static class Program
	{
		/// <summary>
		///  The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Requests initial ownership of a mutex named after the product; isNew is false when
			// another process already created it, and this process then shows a message and exits
			// with code 1.
			using (var checkExist = new System.Threading.Mutex(true, Application.ProductName, out var isNew))
			{
				if (isNew)
				{
					Application.EnableVisualStyles();
					Application.SetCompatibleTextRenderingDefault(false);
					Application.Run(new BackImage());
				}
				else
				{
					MessageBox.Show("背景图已经在运行中", "背景图", MessageBoxButtons.OK, MessageBoxIcon.Information);
					Environment.Exit(1);
				}
			}
		}
	}
}
