/*
 * Drives the program's embedded browser against the service's pages, using the running program
 * from ProgramFixture. One test registers a user through the page, another opens the store and
 * closes it, and a third logs out through the gear menu. Script polls the page on the UI thread
 * until an element exists and the injected script returns text.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.Communication.F5;
using Ignition.Core.Interfaces;
using Ignition.Core.ViewModels;
using Xunit;

namespace Ignition.Tests
{
    /// <summary>
    /// The service's registration and store pages in the program's browser, and logging out from
    /// the gear menu.
    /// </summary>
    [Collection("Program")]
    public class WebPageTests
    {
        private readonly ProgramFixture Program;
        private readonly UpdateServiceFixture Service;

        public WebPageTests(ProgramFixture program, UpdateServiceFixture service)
        {
            Program = program;
            Service = service;
        }

        /// <summary>Runs a script in the page the browser shows once the page has the element.</summary>
        private string Script(string selector, string script)
        {
            // The cast reaches the concrete browser so its WebView can run scripts.
            var browser = (EtoViews.WebBrowser)Program.Di.One<IWebBrowser>();
            // Up to 300 tries 100 ms apart give the page about 30 seconds to show the element.
            for (var tries = 0; tries < 300; tries++)
            {
                // The script runs on the UI thread through Invoke. It returns '' when the selector
                // matches nothing, and WebView?. gives null before the view exists; either keeps
                // polling. The passed script must return non-empty text to end the wait, and the
                // selector must not contain a single quote.
                var result = Application.Instance.Invoke(() => browser.WebView?.ExecuteScript($"var e = document.querySelector('{selector}'); if (!e) return ''; {script}"));
                if (!string.IsNullOrEmpty(result))
                    return result;
                Thread.Sleep(100);
            }
            throw new System.TimeoutException("The page has no " + selector);
        }

        [Fact]
        public void RegistrationPageSavesTheNewUserAndTheUpdateGoesOn()
        {
            File.AppendAllText(Path.Combine(Program.Home, ".ignitionrc"), "\nLanguage=en\n"); // a blank line, as an edit may leave
            // A null user makes the session stop at the registration page.
            var session = Program.Connect(Program.NewBroker<F5Detector>(ProgramFixture.CopyDevice("F5")), null);
            ProgramFixture.WaitFor<UserRegistrationViewModel>(session);

            Script("input[name=userName]", "e.value = 'Dee Fox'; e.form.submit(); return 'sent';");
            // Confirming the prompt lets the update go on to the reboot screen.
            ProgramFixture.Click(ProgramFixture.WaitFor<PromptUserViewModel>(session).Affirmative);
            Assert.Equal("REBOOT DEVICE", ProgramFixture.WaitFor<ConnectDeviceViewModel>(session).Title);

            // The saved user key must match both an entry in the service's users.json and
            // Main.UserGuid.
            var saved = Program.Di.One<IPlatformBroker>().GetPersistentSetting(ProgramFixture.UserKey);
            Assert.Contains(saved, File.ReadAllText(Path.Combine(Service.State, "users.json")));
            Assert.Equal("Dee Fox", Program.Main.MenuViewModel.UserName);
            Assert.Equal("en", Program.Di.One<IPlatformBroker>().GetPersistentSetting("Language"));
            Assert.Equal(saved, Program.Main.UserGuid);
            Assert.True(Program.Main.MenuViewModel.MenuItems.Single().IsEnabled);
        }

        [Fact]
        public void StorePageShowsTheDeviceAndClosingItRestoresTheScreen()
        {
            // The user is registered before connecting, so the session goes to the store page
            // instead of registration.
            var user = Service.RegisterUser(Program.Di, "F5-FD-200", "F5A10003", "Eli Gray").Result;
            var session = Program.Connect(Program.NewBroker<F5Detector>(ProgramFixture.CopyDevice("F5-FD-200")), user);
            var store = ProgramFixture.WaitFor<StoreViewModel>(session);

            // The store address must carry the device's serial and SKU as query values.
            Assert.Contains("Serial=F5A10003", store.Address);
            Assert.Contains("SKU=F5-FD-200", store.Address);
            Assert.True(session.InfoViewModel.SessionInfoMinimized);
            // Clicking the page's first link closes the store; the session then moves to an
            // installation step and the info panel is restored.
            Script("a", "e.click(); return 'clicked';");
            ProgramFixture.WaitFor<InstallationStepViewModel>(session);
            Assert.False(session.InfoViewModel.SessionInfoMinimized);
        }

        [Fact]
        public void LogoutForgetsTheSavedUserAndThePromptLeadsToTheConnectScreen()
        {
            var platform = Program.Di.One<IPlatformBroker>();
            var menu = Program.Main.MenuViewModel;
            var logout = menu.MenuItems.Single();
            Assert.Equal("Logout", logout.Title);
            ProgramFixture.Click(() => menu.UserName = "Fay Hall"); // as a session names the user

            // Logout runs inside Click like the user name change above, so it takes effect before
            // the checks below.
            ProgramFixture.Click(() => logout.Execute(System.EventArgs.Empty));

            // Logout must clear the saved user key and the menu's user name, and disable its own
            // item.
            Assert.Null(platform.GetPersistentSetting(ProgramFixture.UserKey));
            Assert.Null(menu.UserName);
            Assert.False(logout.IsEnabled);
            var prompt = Assert.IsType<PromptUserViewModel>(Program.MainArea());
            Assert.Equal("Logged Out", prompt.Title);
            // StartsWith allows the message to go on after the sentence naming the user.
            Assert.StartsWith("Fay Hall has been logged out.", prompt.Message);
            ProgramFixture.Click(prompt.Affirmative);
            Assert.IsType<ConnectDeviceViewModel>(Program.MainArea());
        }
    }
}
