/*
 * Holds an integer origen and a 15-row, 2-column integer table named destino.
 */
using Microsoft.Surface.Presentation.Controls;
using MimeVio;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SelnoLia
{
    internal class Exchanges
    {
        internal int origen;
        internal int[,] destino = new int[15, 2];
    }
}
