/*
 * Tests drive the BackImage form through its own private members. Each test writes the six
 * appSettings keys into the test host's config file and forces the configuration system to read it
 * again. It then builds and shows the form, inspects fields and calls handlers by reflection.
 * Pictures go into a random temporary folder that Dispose deletes. The config must be written
 * before Load or ReadConfig runs, because that is when the form reads it. One test instead starts
 * the built executable under mono with its config deleted and checks the file it writes.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace BackImage.Tests
{
	/// <summary>
	/// One test a job, through the program's own code. Needs the Windows API
	/// stand-ins of stubs/ (LD_LIBRARY_PATH, MONO_CONFIG) and an X display of 1280x1024.
	/// </summary>
	public class BackImageTests : IDisposable
	{
		/// <summary>
		/// The order of these keys pairs each with values[i] in WriteConfig and with the expected
		/// values in the ReadConfig test, so callers must pass exactly six values.
		/// </summary>
		static readonly string[] Keys = { "imgpath", "opacity", "topmost", "speed", "sizemode", "loopmode" };
		/// <summary>
		/// The config file of the test host itself, which ConfigurationManager reads in this
		/// AppDomain.
		/// </summary>
		static readonly string ConfigFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
		/// <summary>
		/// Lets Call and Field reach private, protected and static members.
		/// </summary>
		const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own empty folder.
		/// </summary>
		readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		BackImage form;

		public void Dispose()
		{
			// The form stays null in tests that never create one, such as the first-start test.
			form?.Dispose();
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Looks the method up by name only, so the name must not be overloaded on the target's
		/// type; the boxed return value of the call is passed back.
		/// </summary>
		static object Call(object target, string name, params object[] args)
		{
			return target.GetType().GetMethod(name, Any).Invoke(target, args);
		}

		static T Field<T>(object target, string name)
		{
			return (T)target.GetType().GetField(name, Any).GetValue(target);
		}

		// Replaces the appSettings of the test's own config file, the one the program reads here.
		static void WriteConfig(params string[] values)
		{
			var xml = new XmlDocument();
			xml.Load(ConfigFile);
			var old = xml.DocumentElement["appSettings"];
			// Removing the old element leaves exactly the six keys written below.
			if (old != null)
				xml.DocumentElement.RemoveChild(old);
			var settings = xml.DocumentElement.AppendChild(xml.CreateElement("appSettings"));
			for (int i = 0; i < Keys.Length; i++)
			{
				var add = xml.CreateElement("add");
				add.SetAttribute("key", Keys[i]);
				add.SetAttribute("value", values[i]);
				settings.AppendChild(add);
			}
			xml.Save(ConfigFile);
			// Mono's RefreshSection keeps the file that it read first: dropping it reads the file anew.
			var system = typeof(ConfigurationManager).GetField("configSystem", Any).GetValue(null);
			// The field names configSystem and cfg are Mono internals, so this step only works on
			// Mono.
			system.GetType().GetField("cfg", Any).SetValue(system, null);
		}

		static Dictionary<string, string> ReadSettings(string file)
		{
			var xml = new XmlDocument();
			xml.Load(file);
			// Collects every add element in the file, and ToDictionary throws if a key repeats,
			// which fails the test.
			return xml.GetElementsByTagName("add").Cast<XmlElement>().ToDictionary(e => e.GetAttribute("key"), e => e.GetAttribute("value"));
		}

		string Picture(string name, int width, ImageFormat format)
		{
			var path = Path.Combine(folder, name);
			// The bitmap is square and width by width, so Image.Width tells which file is on
			// screen: 10 for a.jpg, 20 for b.jpg.
			using (var bitmap = new Bitmap(width, width))
				bitmap.Save(path, format);
			return path;
		}

		// Shows the form as Application.Run does, which raises Load.
		void Start(params string[] values)
		{
			WriteConfig(values);
			form = new BackImage();
			form.Show();
		}

		// Opens the settings window from the tray menu.
		Setting OpenSetting()
		{
			// Clicking the menu item makes the form create the window and store it in its setting
			// field, which is read back here.
			Field<ToolStripMenuItem>(form, "Menu_Setting").PerformClick();
			return Field<Setting>(form, "setting");
		}

		[Fact]
		public void FirstStartWritesTheDefaultConfig()
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BackImage.exe");
			var config = exe + ".config";
			// Deleting the config makes the run a first start, in which the program writes its
			// defaults next to the executable.
			File.Delete(config);
			using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
			{
				try
				{
					// Polls up to 300 times at 100 ms, about 30 seconds, for the file to appear,
					// then waits one more second for the write to finish.
					for (int i = 0; i < 300 && !File.Exists(config); i++)
						Thread.Sleep(100);
					Thread.Sleep(1000);
					// It waits at the first-run notice, as imgpath is empty.
					Assert.False(process.HasExited);
					Assert.Equal(new Dictionary<string, string> { { "imgpath", "" }, { "opacity", "33" }, { "topmost", "1" }, { "speed", "1000" }, { "sizemode", "4" }, { "loopmode", "1" } }, ReadSettings(config));
				}
				finally
				{
					// Kill runs in finally because the process would otherwise keep waiting at its
					// notice after a failed assert.
					process.Kill();
				}
			}
		}

		[Fact]
		public void ReadConfigTakesTheKeysAndFallsBack()
		{
			form = new BackImage();
			WriteConfig(folder, "45", "0", "500", "2", "0");
			Call(form, "ReadConfig");
			// The form's fields carry the key names, and boxed values compare by type as well, so
			// imgpath must be a string and the rest ints.
			Assert.Equal(new object[] { folder, 45, 0, 500, 2, 0 }, Keys.Select(k => Field<object>(form, k)));

			WriteConfig(folder, "not a number", "", "", "", "");
			Call(form, "ReadConfig");
			// Fallbacks: a non-numeric opacity gives 30, which is not the 33 written on first
			// start, and empty values give 1, 1000, 1 and 1.
			Assert.Equal(new object[] { folder, 30, 1, 1000, 1, 1 }, Keys.Select(k => Field<object>(form, k)));
		}

		[Fact]
		public void LoadCoversTheScreenClickThrough()
		{
			// A speed of 100000 ms keeps the rotation timer from firing during the test.
			Start(folder, "40", "0", "100000", "2", "1");
			Assert.Equal(Screen.PrimaryScreen.WorkingArea.Size, form.Size);
			Assert.Equal(form.Size, Field<PictureBox>(form, "ImageBox").Size);
			Assert.Equal(0.4, form.Opacity, 2);
			Assert.False(form.TopMost);
			Assert.Equal(PictureBoxSizeMode.AutoSize, Field<PictureBox>(form, "ImageBox").SizeMode);
			// Index -20 is the extended style; 0x80020 is WS_EX_LAYERED (0x80000) plus
			// WS_EX_TRANSPARENT (0x20), which lets clicks pass through.
			Assert.Equal(0x80020u, (uint)Call(form, "GetWindowLong", form.Handle, -20));
		}

		[Fact]
		public void RotationShowsOnlyJpegsOfTheFolder()
		{
			Picture("a.jpg", 10, ImageFormat.Jpeg);
			Picture("b.jpg", 20, ImageFormat.Jpeg);
			Picture("c.png", 30, ImageFormat.Png);
			Start(folder, "33", "1", "100", "4", "1");
			var shown = new HashSet<int>();
			// The form's messages run for a while, as its message loop would.
			for (var watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 3000; Thread.Sleep(10))
			{
				Application.DoEvents();
				shown.Add(Field<PictureBox>(form, "ImageBox").Image?.Width ?? 0);
			}
			// Width 0 stands for the moments when no image has been shown yet.
			shown.Remove(0);
			Assert.Equal(new[] { 10, 20 }, shown.OrderBy(w => w));
		}

		[Fact]
		public void LoopOffShowsTheOnePicture()
		{
			// With loopmode 0, imgpath names a single file, and a PNG is accepted here.
			Start(Picture("one.png", 30, ImageFormat.Png), "33", "1", "100", "4", "0");
			Assert.Equal(30, Field<PictureBox>(form, "ImageBox").Image.Width);
		}

		[Fact]
		public void TrayDoubleClickAndClosingHide()
		{
			Start(folder, "33", "1", "100000", "4", "1");
			var items = Field<ContextMenuStrip>(form, "MenuStrip_StatusBar").Items.Cast<ToolStripItem>();
			Assert.Equal(new[] { "BackImage v1.0 By Chen Mo", "设置", "退出" }, items.Select(i => i.Text));
			// The first menu item is a title that cannot be clicked.
			Assert.False(items.First().Enabled);

			var tray = Field<NotifyIcon>(form, "notifyIcon_StatusBar");
			var left = new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0);
			// A right double-click is ignored; a left one toggles the form between y 0 and y
			// 10000, off screen.
			Call(tray, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Right, 2, 5, 5, 0));
			Assert.Equal(new Point(0, 0), form.Location);
			Call(tray, "OnMouseDoubleClick", left);
			Assert.Equal(new Point(0, 10000), form.Location);
			Call(tray, "OnMouseDoubleClick", left);
			Assert.Equal(new Point(0, 0), form.Location);

			Call(form, "OnMouseDoubleClick", left);
			Assert.Equal(new Point(0, 10000), form.Location);

			Call(tray, "OnMouseDoubleClick", left);
			// Closing is turned into hiding: the form survives and moves off screen.
			form.Close();
			Assert.False(form.IsDisposed);
			Assert.Equal(new Point(0, 10000), form.Location);
		}

		[Fact]
		public void SettingWindowSavesAndApplies()
		{
			Picture("a.jpg", 10, ImageFormat.Jpeg);
			Start(folder, "50", "1", "100000", "4", "1");
			var setting = OpenSetting();
			Assert.Equal(100000, Field<TrackBar>(setting, "TrackBar_Speed").Value);
			Assert.Equal(50, Field<TrackBar>(setting, "TrackBar_Touming").Value);
			Assert.True(Field<CheckBox>(setting, "CheckBox_Topmost").Checked);
			Assert.True(Field<CheckBox>(setting, "cbx_Loop").Checked);
			Assert.Equal(4, Field<ComboBox>(setting, "cbx_SizeMode").SelectedIndex);
			Assert.Equal(folder, Field<TextBox>(setting, "TextBox_Path").Text);

			Field<TrackBar>(setting, "TrackBar_Touming").Value = 60;
			// Setting Value raises no Scroll event, so OnScroll is called to update the label.
			Call(Field<TrackBar>(setting, "TrackBar_Touming"), "OnScroll", EventArgs.Empty);
			Assert.Equal("背景透明 60%", Field<Label>(setting, "label_Touming").Text);
			Field<TrackBar>(setting, "TrackBar_Speed").Value = 2000;
			Call(Field<TrackBar>(setting, "TrackBar_Speed"), "OnScroll", EventArgs.Empty);
			Assert.Equal("更新频率 2000ms", Field<Label>(setting, "label_Speed").Text);
			Field<CheckBox>(setting, "CheckBox_Topmost").Checked = false;
			Field<ComboBox>(setting, "cbx_SizeMode").SelectedIndex = 1;
			// OK saves the config, closes the window and applies the values to the form; sizemode
			// 1 maps to StretchImage.
			Field<Button>(setting, "Button_OK").PerformClick();

			Assert.True(setting.IsDisposed);
			Assert.Equal(new Dictionary<string, string> { { "imgpath", folder }, { "opacity", "60" }, { "topmost", "0" }, { "speed", "2000" }, { "sizemode", "1" }, { "loopmode", "1" } }, ReadSettings(ConfigFile));
			Assert.Equal(0.6, form.Opacity, 2);
			Assert.False(form.TopMost);
			Assert.Equal(PictureBoxSizeMode.StretchImage, Field<PictureBox>(form, "ImageBox").SizeMode);
			Assert.Single(Field<string[]>(form, "ImgList"));

			// The same path again: the folder is not scanned anew.
			Picture("b.jpg", 20, ImageFormat.Jpeg);
			Field<Button>(OpenSetting(), "Button_OK").PerformClick();
			Assert.Single(Field<string[]>(form, "ImgList"));
			setting = OpenSetting();
			// The trailing slash makes the path string differ, so the folder is scanned again and
			// b.jpg is found.
			Field<TextBox>(setting, "TextBox_Path").Text = folder + "/";
			Field<Button>(setting, "Button_OK").PerformClick();
			Assert.Equal(2, Field<string[]>(form, "ImgList").Length);

			setting = OpenSetting();
			// Cancelling 浏览 keeps the path, for a folder and, with rotation off, for a file.
			using (var timer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true })
			{
				timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.DialogResult = DialogResult.Cancel);
				foreach (var loop in new[] { true, false })
				{
					Field<CheckBox>(setting, "cbx_Loop").Checked = loop;
					Call(Field<LinkLabel>(setting, "Label_Broswer"), "OnLinkClicked", new LinkLabelLinkClickedEventArgs(null));
					Assert.Equal(folder + "/", Field<TextBox>(setting, "TextBox_Path").Text);
				}
			}
			// Cancel closes and disposes the window just as OK does.
			Field<Button>(setting, "Button_Cancel").PerformClick();
			Assert.True(setting.IsDisposed);
		}
	}
}
