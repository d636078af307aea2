using EvreBex.Utils;
using Xamarin.Forms;

namespace xfapp {
    /// <summary>
    /// The app: it shows MainPage and, once started, runs the server.
    /// </summary>
    public class App : Application {
        public App() {
            MainPage = new MainPage();
        }

        protected override void OnStart() {
            new ServMgr().Start();
        }
    }
}
