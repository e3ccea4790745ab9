/*
 * TextBox that also holds a denomination's selected count, its available count and its Tag parsed
 * as an integer.
 */
using Microsoft.Win32;
using MimeVio;
using System.Windows;
using System.Windows.Controls;


namespace SelnoLia
{
    public class CustomTextBox : TextBox
    {
        public int valorActual;
        public int valorTotal;
        public int intTag;

    }
}
