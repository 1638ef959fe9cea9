/*
 * Modal window that lists choices as radio buttons and binds to itself for the header and list. A
 * radio click records the chosen index. OK passes the chosen string to the callback, leaving
 * closing to the caller. Any close, including the title-bar button, is refused with a message
 * until something is selected.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace WindowsCommon.WpfControls
{
    /// <summary>
    /// Interaction logic for ChoiceSupplierWindow.xaml
    /// </summary>
    public partial class ChoiceSupplierWindow : Window, INotifyPropertyChanged
    {
        private List<string> choiceList;
        private string header;
        private Action<string[]> Callback;
        /// <summary>
        /// -1 means nothing has been picked yet; both OK and closing check for it.
        /// </summary>
        private int SelectedIndex = -1;

        public List<string> ChoiceList
        {   
            get
            {
                return choiceList;
            }
            set
            {
                choiceList = value;
                OnPropertyChanged("ChoiceList");
            }
        }

        public string Header
        {
            get
            {
                return header;
            }
            set
            {
                header = value;
                OnPropertyChanged("Header");
            }
        }
      
        /// <summary>
        /// The properties are set before InitializeComponent, so the XAML bindings find values when
        /// they are first evaluated.
        /// </summary>
        public ChoiceSupplierWindow(string choiceHeader, string[] choiceList, Action<string[]> onResult)
        {
            this.DataContext = this;
            this.Callback = onResult;
            this.ChoiceList = choiceList.ToList();
            this.Header = choiceHeader;            
            InitializeComponent();
        }

        /// <summary>
        /// Cancelling here blocks closing the window by any route until a choice is made.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if( this.SelectedIndex == -1 )
            {
                e.Cancel = true;
                TellUserTheyMustChoose();
                return;
            }
            base.OnClosing(e);
        }

        private void TellUserTheyMustChoose()
        {
            MessageBox.Show("Please select an option and click OK", "No option selected");
        }

        private void RadioButton_Click_1(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = e.Source as RadioButton;
            // Matches on the button's content string, so for duplicate entries the first index
            // wins.
            SelectedIndex = this.ChoiceList.FindIndex(x => object.Equals( x, radioButton.Content));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if( this.SelectedIndex == -1 )
            {
                TellUserTheyMustChoose();
                return;
            }

            // Hands back a one-element array holding the selected string.
            this.Callback( new string[] { this.ChoiceList[this.SelectedIndex] });
        }
    }
}
