using System;
using System.Windows;

namespace TalsaTec
{
    /// <summary>
    /// Starts the service when it opens and ends it when it closes. Its WOperation is the callback
    /// target the service registers with the library.
    /// </summary>
    public partial class MainWindow : Window
    {
        internal static MainWindow instance;
        internal WorkerOperation WOperation;
        private Service service;

        public MainWindow()
        {
            InitializeComponent();
            instance = this;
            service = new Service();
            WOperation = service.WOperation;
            service.OnStart();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            Service.shutDown = true;
        }
    }
}
