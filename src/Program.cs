/*
 * Opens the recorder window, joining the room in args[1] (lobby by default) at the URL in args[0].
 * UserControl lists the players in a panel. The buttons call the Recorder's record, stop, continue
 * and save methods, and Save first asks for a .mid file name.
 */
using System;
using System.Windows.Forms;
using NMPB.Client;

namespace NMPB.Recorder
{
  public static class Program
  {
    [STAThread]
    public static void Main(string[] args)
    {
      // Without args[0] this throws, since the server URL has no default.
      var player = new Player(new Uri(args[0]), args.Length > 1 ? args[1] : "lobby");
      var recorder = new Recorder(player);
      var form = new Form { Text = "NMPB Recorder" };
      var panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
      var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
      form.Controls.Add(panel);
      form.Controls.Add(buttons);
      var users = new UserControl(panel, player);
      // Unchecked players are not recorded.
      recorder.Enabled = users.Checked;

      AddButton(buttons, "Record", recorder.StartRecord);
      AddButton(buttons, "Stop", recorder.StopRecord);
      AddButton(buttons, "Continue", recorder.ContinueRecord);
      AddButton(buttons, "Save", () =>
      {
        var dialog = new SaveFileDialog { Filter = "MIDI files (*.mid)|*.mid" };
        if (dialog.ShowDialog() == DialogResult.OK)
          recorder.Save(dialog.FileName);
      });

      // UserControl invokes on the panel, which needs its handle first.
      form.Shown += (sender, e) => player.Start();
      // Run blocks until the form closes; the client's reader thread is a background thread and
      // does not hold the process open.
      Application.Run(form);
    }

    private static void AddButton(Control parent, string text, Action action)
    {
      var button = new Button { Text = text, AutoSize = true };
      button.Click += (sender, e) => action();
      parent.Controls.Add(button);
    }
  }
}
