// Stand-in for the nordanex.pk Enterprise Desktop application (a Flutter program that cannot be
// had here). Setup installs it as the payload; it only opens one plain window.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "nordanex.pk Enterprise Desktop", Width = 480, Height = 160 };
        form.Controls.Add(new Label
        {
            Text = "This program stands in for the nordanex.pk Enterprise Desktop application.",
            Dock = DockStyle.Fill
        });
        Application.Run(form);
    }
}
