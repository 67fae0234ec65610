using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LANNERIO.MCV;
using NUnit.Framework;

namespace MCV_PC_Tool_Test
{
  /// <summary>Drives MainForm the way a user does: shows it, selects tabs, clicks, answers dialogs and waits for the workers.</summary>
  public sealed class FormDriver : IDisposable
  {
    public readonly MCV_PC_Tool.MainForm Form;
    /// <summary>
    /// Ticks on the UI thread whenever messages are pumped, even inside a modal dialog's own loop,
    /// so dialogs get answered while the program waits on them.
    /// </summary>
    readonly System.Windows.Forms.Timer dialogTimer = new System.Windows.Forms.Timer { Interval = 100 };
    public readonly Queue<string> Answers = new Queue<string>();
    public readonly List<string> Messages = new List<string>();

    static FormDriver()
    {
      // Mono's file dialogs open in the last folder they remember; one that an earlier run deleted stops them on a message box
      var dialogState = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "mwf_config");
      if (File.Exists(dialogState))
        File.Delete(dialogState);
    }

    /// <summary>Starts the program with the tool config naming the port (as LoadConfig reads it).</summary>
    public FormDriver(string port = "/dev/ttyUSB0", byte modbusId = 54)
    {
      var config = MCV_Tool_Config_t.GetDefault();
      config.Port.ComPort = port;
      config.Port.ModBusID = modbusId;
      // Written before MainForm is constructed, so the program starts with this port and Modbus
      // id.
      Directory.CreateDirectory("Config");
      MCV_Tool_Config_t.SaveConfig("Config/ToolConfig.xml", config);
      Form = new MCV_PC_Tool.MainForm();
      dialogTimer.Tick += AnswerDialogs;
      dialogTimer.Start();
      Form.Show();
      // The program asks some questions from its workers' threads. Under Mono a window opening or closing beneath the pointer
      // starts or stops a hover timer shared by all threads, and two threads doing so at once break it: keep the pointer in a
      // corner, away from the dialogs
      Cursor.Position = new System.Drawing.Point(Screen.PrimaryScreen.Bounds.Right - 1, Screen.PrimaryScreen.Bounds.Bottom - 1);
      Pump(300);
    }

    public T Get<T>(string name) where T : Control
    {
      // Single throws when the name is missing or matches more than one control.
      return (T)Form.Controls.Find(name, true).Single();
    }

    public T Field<T>(string name)
    {
      return (T)typeof(MCV_PC_Tool.MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    public string Status { get { return Form.Controls.OfType<StatusStrip>().Single().Items["toolStripStatusLabelStatus"].Text; } }

    public void Tab(string name)
    {
      // the page and the pages it lies in
      for (Control page = Get<TabPage>(name); page != null; page = page.Parent)
        if (page is TabPage)
          ((TabControl)page.Parent).SelectedTab = (TabPage)page;
      Pump(200);
      WaitIdle();
    }

    /// <summary>Clicks a button and waits until the device worker it starts has finished (and its follow-ups).</summary>
    public void Click(string button, int timeoutMs = 60000)
    {
      var page = Get<Button>(button).Parent;
      // The button must lie in a tab page. A button on a hidden page is not visible, so its page
      // is shown first.
      while (!(page is TabPage))
        page = page.Parent;
      if (!page.Visible)
        Tab(page.Name);
      Get<Button>(button).PerformClick();
      WaitIdle(timeoutMs);
    }

    /// <summary>Picks an item of a combo box as a user does (the choice is committed).</summary>
    public void Choose(string combo, object item)
    {
      var box = Get<ComboBox>(combo);
      box.SelectedItem = item;
      // Setting SelectedItem does not raise SelectionChangeCommitted, which WinForms raises only
      // for user changes, so the protected raiser is called directly.
      typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
    }

    public void WaitIdle(int timeoutMs = 60000)
    {
      var workers = new[] { "backgroundWorkerGetVersion", "backgroundWorkerProgram" }.Select(Field<BackgroundWorker>).ToArray();
      var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
      do
      {
        Pump(100);
      } while ((workers.Any(w => w.IsBusy) || Answers.Count > 0 && Application.OpenForms.Count > 1) && DateTime.UtcNow < end);
      Assert.IsFalse(workers.Any(w => w.IsBusy), "the device job did not finish");
      Pump(300);
    }

    public void Pump(int milliseconds)
    {
      var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
      while (DateTime.UtcNow < end)
      {
        Application.DoEvents();
        Thread.Sleep(10);
      }
    }

    /// <summary>File dialogs get the next queued path, message boxes are noted and answered with the next queued button text (default OK).</summary>
    void AnswerDialogs(object sender, EventArgs e)
    {
      // Copied first, because answering closes dialogs and that changes OpenForms.
      foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible).ToArray())
      {
        var controls = All(dialog).ToList();
        // Only a file dialog has an editable combo of exactly type ComboBox for the name. Anything
        // else with buttons is treated as a message box.
        var fileName = controls.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown);
        var buttons = controls.OfType<Button>().Where(b => b.Visible).ToList();
        if (fileName != null)
        {
          fileName.Text = Answers.Count > 0 ? Answers.Dequeue() : "";
          // the file type whose pattern names the answer's extension
          var types = controls.OfType<ComboBox>().FirstOrDefault(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDownList);
          var type = types?.Items.Cast<object>().FirstOrDefault(i => i.ToString().EndsWith("*" + Path.GetExtension(fileName.Text)));
          if (type != null)
            types.SelectedItem = type;
          buttons.First(b => b.Text.Contains("Open") || b.Text.Contains("Save")).PerformClick();
        }
        else if (buttons.Count > 0)
        {
          // Mono's message box keeps its text in msgbox_text. Without that field, the window title
          // is recorded.
          Messages.Add((string)dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) ?? dialog.Text);
          // A queued answer is used only when it matches a button, with the '&' mnemonic ignored.
          // Otherwise OK is clicked and the answer stays queued.
          var answer = Answers.Count > 0 && buttons.Any(b => b.Text.Replace("&", "") == Answers.Peek()) ? Answers.Dequeue() : "OK";
          buttons.First(b => b.Text.Replace("&", "") == answer).PerformClick();
        }
      }
    }

    static IEnumerable<Control> All(Control c)
    {
      return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
    }

    public void Dispose()
    {
      // Stopped first so no tick runs against a disposed form.
      dialogTimer.Stop();
      Form.Dispose();
    }
  }
}
