using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace BraleLio.Tests
{
    [Collection("UI")]
    public class StartTests
    {
        [Fact]
        public void MainStopsAtRegistrationFailed()
        {
            var captions = new ArrayList();
            var timer = new Timer { Interval = 100 };
            // Closes whatever window Main opens, the refusal box included, which would otherwise block it.
            timer.Tick += (s, e) =>
            {
                foreach (Form f in new ArrayList(Application.OpenForms))
                {
                    captions.Add(f.Text);
                    f.Close();
                }
            };
            timer.Start();
            MethodInfo main = typeof(Form1).Assembly.GetType("BraleLio.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            main.Invoke(null, new object[] { new string[0] });
            timer.Stop();
            // Takes the quit message Application.Exit leaves, so the next window's loop runs.
            Application.DoEvents();

            Assert.Contains("Registration failed", captions.Cast<string>());
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is AboutBox1 || f is Form1);
        }
    }
}
