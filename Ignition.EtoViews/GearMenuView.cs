/*
 * Shows the user name above a horizontal row of large menu buttons, one button per MenuItem. The
 * view model is resolved from DILocator and set as DataContext, which feeds the name binding.
 * Every CollectionChanged on MenuItems clears the button row and rebuilds it from the whole
 * collection.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Common;
using Eto.Drawing;
using Eto.Forms;
using Ignition.Core.Utilities;
using Ignition.Core.ViewModels;
using MenuItem = Ignition.Core.Utilities.MenuItem;

namespace Ignition.EtoViews
{
    public class GearMenuView : Panel
    {
        public GearMenuView()
        {
            InitializeComponent();

            var viewModel = DILocator.Instance.Any<GearMenuViewModel>();
            // The name binding resolves once DataContext is set. The constructor adds no buttons,
            // so they appear only after MenuItems next raises CollectionChanged.
            this.DataContext = viewModel;
            ((GearMenuViewModel)this.DataContext).MenuItems.CollectionChanged += MenuItemsChanged;
        }

        private void MenuItemsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // update and recreate the menu items each time
            MenuContainer.Items.Clear();
            foreach (var item in (ObservableCollection<MenuItem>)sender)
            {
                // Text color of each menu button
                var buttonTextColor = new Eto.Drawing.Color(0.85f, 0.85f, 0.85f, 1.0f);
                var buttonBackgroundColor = new Eto.Drawing.Color(0.25f, 0.25f, 0.25f, 1.0f);

                // Each lambda captures its own loop item, so a button executes the MenuItem it was
                // built from.
                MenuContainer.Items.Add(new StackLayoutItem(new Button((s, a) => item.Execute(a))
                {
                    Text = item.Title,
                    ToolTip = item.Tooltip,
                    BackgroundColor = buttonBackgroundColor,
                    TextColor = buttonTextColor,
                    Font = new Eto.Drawing.Font("sans-serif", 32),
                }));
            }
        }

        protected Label UserName { get; set; }
        protected StackLayout Container { get; set; }
        protected StackLayout MenuContainer { get; set; }

        private void InitializeComponent()
        {
            UserName = new Label
            {
                TextColor = new Color(0.85f, 0.85f, 0.85f, 1.0f),
                Font = new Font("sans-serif", 24),
            };
            UserName.TextBinding.BindDataContext<GearMenuViewModel>(m => m.UserName);

            MenuContainer = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Padding(10, 10),
            };

            Container = new StackLayout
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Top,
                Padding = new Padding(10, 10),
                Items =
                {
                    new StackLayoutItem(UserName),
                    new StackLayoutItem(MenuContainer),
                },
            };

            Content = Container;
        }
    }
}
