/*
 * Builds the main window from four stacked areas: a header picture, a menu, a main area that takes
 * the spare height, and an info area. At start-up the menu and a connect-device screen are created
 * through the platform broker. After SetModel supplies an IgnitionMainViewModel, each update
 * session added to its sessions grid puts its screens into the main and info areas. Later changes
 * to a session's ViewModel or InfoViewModel replace those screens again, and so does a change of
 * the sessions grid's SelectedViewModel (the screen shown outside the sessions) in the main area.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Common;
using Eto.Forms;
using Ignition.Core;
using Ignition.Core.Communication;
using Ignition.Core.ViewModels;
using NonWindowsCommon;
using Eto.Drawing;

namespace Ignition.EtoViews
{
    public class IgnitionMainView : Form, IIgnitionView
    {
        protected IPlatformBroker Platformer;
        protected Panel HeaderContent;
        protected Panel MenuContent;
        protected Panel MainContent;
        protected Panel InfoContent;
        protected TableLayout Container;

        public IgnitionMainView()
        {
            // The broker must be fetched before InitializeComponent, because that method uses it
            // to create the menu and connect-device screens.
            Platformer = DILocator.Instance.One<IPlatformBroker>();
            InitializeComponent();

        }

        public void SetModel(object viewModel)
        {
            DataContext = viewModel;
            (DataContext as IgnitionMainViewModel).SessionsGrid.Sessions.CollectionChanged += SessionsChanged;
            (DataContext as IgnitionMainViewModel).SessionsGrid.PropertyChanged += SessionsGridPropertyChanged;
        }

        void SessionsGridPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "SelectedViewModel")
            {
                var vm = (sender as SessionsGridViewModel).SelectedViewModel;
                MainContent.Content = vm == null ? null : Platformer.CreateWindowFor(vm, true) as Control;
            }
        }

        void SessionsChanged(object source, NotifyCollectionChangedEventArgs changeArgs)
        {
            if (changeArgs.Action == NotifyCollectionChangedAction.Add)
            {
                // Only additions are handled. Each new session whose view models are already set
                // is shown at once, so when several arrive together the last one ends up
                // displayed.
                foreach (UpdateSession us in changeArgs.NewItems.Cast<UpdateSession>())
                {
                    UpdateSession us1 = us;

                    Control wnd = null;

                    if (us1.ViewModel != null)
                    {
                        wnd = Platformer.CreateWindowFor(us1.ViewModel, true) as Control;
                        MainContent.Content = wnd;
                    }

                    if(us1.InfoViewModel != null)
                    {
                        wnd = Platformer.CreateWindowFor<SessionInfoViewModel>(us1.InfoViewModel, true) as Control;
                        InfoContent.Content = wnd;
                    }

                    us1.PropertyChanged += (sender, args) => UpdateSessionPropertyChanged(sender, args, us1);
                }
            }
        }

        void UpdateSessionPropertyChanged(object sender, PropertyChangedEventArgs args, UpdateSession updateSession)
        {
            if(args.PropertyName == "ViewModel")
            { 
                var vm = updateSession.ViewModel;
                Control wnd = null;
                
                if(vm != null)
                {
                    wnd = Platformer.CreateWindowFor(vm, true) as Control;
                }
                // A null view model sets the area's content to null, which leaves that area empty.
                MainContent.Content = wnd;
            }else if(args.PropertyName == "InfoViewModel") { 
                var infoModel = updateSession.InfoViewModel;
                Control wnd = null;
                if (infoModel != null)
                {
                    wnd = Platformer.CreateWindowFor(infoModel, true) as Control;
                }
                InfoContent.Content = wnd;
            }
        }

        void InitializeComponent()
        {
            ClientSize = new Eto.Drawing.Size(1280, 900);

            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("Ignition.EtoViews.Images.IgnitionHeader.png");

            HeaderContent = new Panel { Content = new ImageView { Image = new Bitmap(stream) }, Padding = new Padding(5, 5, 5, 5) };
            MenuContent = new Panel();
            MainContent = new Panel();
            InfoContent = new Panel();

            MenuContent.Content = Platformer.CreateNewWindow<GearMenuViewModel>(true) as Control;
            MainContent.Content = Platformer.CreateNewWindow<ConnectDeviceViewModel>(true) as Control;

            TableRow headerRow = new TableRow(new TableCell(HeaderContent));
            TableRow menuRow = new TableRow(new TableCell(MenuContent));
            TableRow mainRow = new TableRow(new TableCell(MainContent)) { ScaleHeight = true };
            TableRow infoRow = new TableRow(new TableCell(InfoContent));

            Container = new TableLayout(
                headerRow,
                menuRow,
                mainRow,
                infoRow
            );

            Container.BackgroundColor = new Color(.2f, .2f, .2f, 1);
            Content = Container;
            
        }
    }

}
