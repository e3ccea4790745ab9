namespace SelnoLia
{
    //Ajustes del servicio que cambian las pantallas: cashinput es el tipo de efectivo (1 SafePay, 2 CyteviaPay)
    internal class ServiceSettings
    {
        private static ServiceSettings form;
        internal int cashinput;

        public static ServiceSettings getInstance()
        {
            if (form == null)
            {
                form = new ServiceSettings();
            }
            int.TryParse(MainWindow.getRegistryClient("cashinput"), out form.cashinput);
            return form;
        }
    }
}
