/*
 * Starts the app's Main on its own thread and reads the first window once it is open, checking its
 * title, its package list and that every package starts checked.
 */
using System; using System.Linq; using System.Threading; using System.Windows.Forms; using Xunit;
public class StartTests {
    [Fact] public void MainOpensTheWindowWithThePackagesOfTheEmbeddedList() {
        string title = null; string[] items = null; bool[] states = null; Exception error = null;
        Thread thread = new Thread(() => {
            EventHandler idle = null;
            idle = delegate {
                if (Application.OpenForms.Count == 0) return;
                // The handler removes itself first so it reads the window only once; closing the
                // window lets Main return and the thread end.
                Application.Idle -= idle; Form window = Application.OpenForms[0]; CheckedListBox list = window.Controls.OfType<CheckedListBox>().Single();
                title = window.Text; items = list.Items.Cast<string>().ToArray(); states = Enumerable.Range(0, list.Items.Count).Select(list.GetItemChecked).ToArray(); window.Close();
            };
            Application.Idle += idle;
            try { Sandbox.Call("Main"); } catch (Exception e) { error = e; }
        });
        // Windows Forms needs a single-threaded apartment; the 60-second join keeps a stuck window
        // from hanging the test run.
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
        Assert.True(thread.Join(60000), "the window did not close"); Assert.Null(error);
        Assert.Equal("SoftBox · онлайн", title);
        Assert.Equal(new[] { "Яндекс Браузер · поддерживает проект", "7-Zip" }, items);
        Assert.Equal(new[] { true, true }, states);
    }
}
