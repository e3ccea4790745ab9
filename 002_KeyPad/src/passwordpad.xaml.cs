/*
 * Builds a typed string one key at a time and mirrors it into a masked box. Every key sends its
 * event to ButtonPressed, which switches on the key's CommandParameter. Digits append the key's
 * Content, and BACK drops the last character. RETURN and ESC set DialogResult to end the dialog,
 * and ESC also replaces the result with a single space. The cursor is hidden in the constructor
 * when asked, and either closing key restores it to the arrow.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Surface.Presentation;
using Microsoft.Surface.Presentation.Controls;
using Microsoft.Surface.Presentation.Input;

namespace KeyPad
{
    /// <summary>
    /// Interaction logic for passwordpad.xaml
    /// </summary>
    public partial class Passwordpad : Window, INotifyPropertyChanged
    {
        string _result;
        public string Result
        {
            get { return _result; }
            // Every change raises PropertyChanged, and the DataContext is the window itself, so
            // its bindings follow each keystroke.
            private set 
            {
                _result = value;
                OnPropertyChanged("Result");
            }
        }

        bool hideCursor = true;
        public Passwordpad(Window owner, bool hideCursor = false)
        {
            InitializeComponent();
            // The parameter replaces the field's default of true, so a caller that omits it keeps
            // the cursor visible.
            this.hideCursor = hideCursor;
            this.DataContext = this;

            // This code is a fix because the window doesn't get the focus after shown.
            Activate();
            this.Focus();

            if (hideCursor)
            {
                // OverrideCursor applies to the whole application, so the cursor stays hidden
                // until ESC or RETURN sets it back.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.None;
            }
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private void button15_MouseEnter(object sender, MouseEventArgs e)
        {

        }

        private void ButtonPressed(object sender, EventArgs e)
        {
            try
            {
                Button button = sender as Button;
                // Keys are told apart by CommandParameter, while the default case appends Content;
                // for example, Result "12" becomes "125" when the "5" key is pressed.
                switch (button.CommandParameter.ToString())
                {
                    case "ESC":
                        this.DialogResult = true;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                        Result = " ";
                        break;
                    case "RETURN": //return button
                        this.DialogResult = true;
                        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case "BACK": //backspace button
                        if (Result.Length > 0)
                        {
                            // Removes only the final character, so "125" becomes "12".
                            Result = Result.Remove(Result.Length - 1);
                        }
                        break;
                    default: //add button content to result
                        Result += button.Content.ToString();
                        break;
                }
                // PasswordBox.Password cannot be bound, so it is copied over after each key.
                passwordlabel.Password = Result;
                
            }
            catch (Exception) { } //empty catch to ignore other button funciton that don't have commandParameters
        }

        private void button16_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(sender.ToString());
        }



    }
}
