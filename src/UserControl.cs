/*
 * Keeps one checkbox per user id in a FlowLayoutPanel, driven by the client's user events. A box
 * is created the first time a user is seen, shown and relabelled on each update, and hidden when
 * the user leaves. Checked holds the ids whose boxes are ticked. All control changes go through
 * the panel's Invoke, and each box's Name carries the id behind a one-letter prefix that
 * CheckBoxOnCheckedChanged strips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NMPB.Client;

namespace NMPB.Recorder
{
  public class UserControl
  {
    private FlowLayoutPanel _panel;
    private Client.Client _client;
    public Dictionary<string, CheckBox> Users = new Dictionary<string, CheckBox>();
    public HashSet<string> Checked = new HashSet<string>();
    public bool CheckedByDefault = true;

    public UserControl(FlowLayoutPanel panel, Client.Client client)
    {
      _client = client;
      _panel = panel;
      _client.UserLeft += UserLeft;
      _client.UserUpdated += UpdateUsers;
    }

    private void UserLeft(object sender, UserBaseEventArgs e)
    {
      if (!Users.ContainsKey(e.User.Auid))
        Users.Add(e.User.Auid, CreateCheckBox(e.User));

      var checkbox = Users[e.User.Auid];

      // The box is hidden rather than removed, so it and its tick are kept if the user returns.
      _panel.Invoke(new Action(() => checkbox.Visible = false));
    }

    private void UpdateUsers(object sender, UserBaseEventArgs e)
    {
      if (!Users.ContainsKey(e.User.Auid))
        Users.Add(e.User.Auid, CreateCheckBox(e.User));

      var checkbox = Users[e.User.Auid];

      // CreateCheckBox sets Checked before hooking CheckedChanged, so a default tick is added to
      // the set here. This path only adds; removals come from the checkbox handler.
      lock (Checked)
        if (checkbox.Checked)
          Checked.Add(e.User.Auid);

      try
      {
        _panel.Invoke(new Action(() =>
        {
          checkbox.Visible = true;
          checkbox.Text = e.User.Name;
          try
          {
            // FromHtml throws on a colour string it cannot parse, and the catch then leaves the
            // previous colour in place.
            checkbox.ForeColor = ColorTranslator.FromHtml(e.User.Color);
          }
          catch (Exception) { }
        }));
      }
      catch (Exception) { }
    }

    private CheckBox CreateCheckBox(UserBase user)
    {
      CheckBox result = null;

      _panel.Invoke(new Action(() =>
      {
        var checkbox = new CheckBox();
        checkbox.Checked = CheckedByDefault;
        checkbox.Name = "U" + user.Auid;
        checkbox.AutoSize = true;
        checkbox.CheckedChanged += CheckBoxOnCheckedChanged;
        _panel.Controls.Add(checkbox);
        result = checkbox;
      }));

      return result;
    }

    private void CheckBoxOnCheckedChanged(object sender, EventArgs eventArgs)
    {
      var checkbox = sender as CheckBox;
      if (checkbox == null)
        return;

      var name = checkbox.Name.Substring(1);

      // Locked as UpdateUsers adds from the client's thread.
      lock (Checked)
        if (checkbox.Checked)
          Checked.Add(name);
        else
          Checked.Remove(name);
    }
  }
}
