/*
 * The unmasked counterpart of Passwordpad: shows a prompt, builds the typed text one key at a time
 * in a plain box. Digits and the comma append the key's Content, BACK drops the last character,
 * RETURN accepts the text and ESC ends the dialog without it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace KeyPad
{
    /// <summary>
    /// Interaction logic for Keypad.xaml
    /// </summary>
    public partial class Keypad : Window, INotifyPropertyChanged
    {
        string _result = "";
        public string Result
        {
            get { return _result; }
            private set
            {
                _result = value;
                OnPropertyChanged("Result");
            }
        }

        public Keypad(Window owner, string prompt)
        {
            InitializeComponent();
            this.Owner = owner;
            this.DataContext = this;
            lblTitulo.Content = prompt;

            Activate();
            this.Focus();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private void ButtonPressed(object sender, EventArgs e)
        {
            Button button = sender as Button;
            switch (button.CommandParameter.ToString())
            {
                case "ESC":
                    this.DialogResult = false;
                    break;
                case "RETURN":
                    this.DialogResult = true;
                    break;
                case "BACK":
                    if (Result.Length > 0)
                    {
                        Result = Result.Remove(Result.Length - 1);
                    }
                    break;
                default:
                    Result += button.Content.ToString();
                    break;
            }
        }
    }
}
