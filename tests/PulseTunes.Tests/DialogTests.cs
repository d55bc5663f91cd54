using System.Windows.Forms;
using Xunit;

namespace PulseTunes.Tests;

/// <summary>The tray menu's modal dialogs, driven on the UI thread as a user closes them.</summary>
public class DialogTests
{
    /// <summary>
    /// Runs a dialog method on the UI thread, where a timer hands each visible form
    /// to <paramref name="act"/>; returns the forms seen once the method has returned.
    /// </summary>
    private static async Task<List<Form>> Drive(string method, Action<Form> act)
    {
        var seen = new List<Form>();
        var shown = Ui.OnUi(() =>
        {
            using var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    if (!seen.Contains(form)) seen.Add(form);
                    act(form);
                }
            };
            timer.Start();
            App.Call(method);
        });
        Assert.True(await Task.WhenAny(shown, Task.Delay(TimeSpan.FromSeconds(120))) == shown, method + " did not close");
        await shown;
        return seen;
    }

    [Fact]
    public async Task A_closed_dialog_is_disposed_and_lets_go_of_the_message_box_it_raised()
    {
        bool asked = false;
        var forms = await Drive("ShowChangePortDialog", form =>
        {
            if (form.Text == "Invalid Port") form.Close();
            else if (form.Text == "Change Port" && !asked)
            {
                asked = true;
                form.Controls.OfType<TextBox>().Single().Text = "abc";
                var save = form.Controls.OfType<Button>().Single(b => b.Text == "Save & Restart");
                form.BeginInvoke(new Action(save.PerformClick));
            }
            else if (form.Text == "Change Port" && !Application.OpenForms.Cast<Form>().Any(f => f.Text == "Invalid Port"))
                form.Close();
        });

        // Left undisposed, the message box keeps the dialog as its owner, and Mono's finalizer
        // then lays out the dialog's text boxes after their fonts were finalized (a GDI+ error
        // that ends the program).
        Assert.True(forms.Single(f => f.Text == "Change Port").IsDisposed);
        Assert.Null(forms.Single(f => f.Text == "Invalid Port").Owner);
        forms.Clear();
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }
}
