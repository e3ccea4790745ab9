using System.Drawing;
using System.Globalization;
using System.Resources;

namespace MimeVio.Properties
{
	// Texts of the screens, receipts and messages (Resources.resx) and the contactless logo.
	public class Resources
	{
		private static ResourceManager resourceMan;

		public static ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new ResourceManager("MimeVio.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		public static CultureInfo Culture { get; set; }

		public static Bitmap contactless
		{
			get { return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("MimeVio.Properties.contactless.png")); }
		}

		public static string btnFinalizarRellenado { get { return ResourceManager.GetString("btnFinalizarRellenado", Culture); } }
		public static string btnSolicitarCambio { get { return ResourceManager.GetString("btnSolicitarCambio", Culture); } }
		public static string lblCambio { get { return ResourceManager.GetString("lblCambio", Culture); } }
		public static string lblImporteTotal { get { return ResourceManager.GetString("lblImporteTotal", Culture); } }
		public static string lblPorPagar { get { return ResourceManager.GetString("lblPorPagar", Culture); } }
		public static string txtACEPTADA { get { return ResourceManager.GetString("txtACEPTADA", Culture); } }
		public static string txtBanco { get { return ResourceManager.GetString("txtBanco", Culture); } }
		public static string txtBanda { get { return ResourceManager.GetString("txtBanda", Culture); } }
		public static string txtCancelando { get { return ResourceManager.GetString("txtCancelando", Culture); } }
		public static string txtCantidadRetirada { get { return ResourceManager.GetString("txtCantidadRetirada", Culture); } }
		public static string txtChip { get { return ResourceManager.GetString("txtChip", Culture); } }
		public static string txtCiudad { get { return ResourceManager.GetString("txtCiudad", Culture); } }
		public static string txtCodigo { get { return ResourceManager.GetString("txtCodigo", Culture); } }
		public static string txtConectando { get { return ResourceManager.GetString("txtConectando", Culture); } }
		public static string txtCopiaCliente { get { return ResourceManager.GetString("txtCopiaCliente", Culture); } }
		public static string txtCopiaComercio { get { return ResourceManager.GetString("txtCopiaComercio", Culture); } }
		public static string txtDENEGADA { get { return ResourceManager.GetString("txtDENEGADA", Culture); } }
		public static string txtDEVOLUCION { get { return ResourceManager.GetString("txtDEVOLUCION", Culture); } }
		public static string txtDefault { get { return ResourceManager.GetString("txtDefault", Culture); } }
		public static string txtDevolucionRealizada { get { return ResourceManager.GetString("txtDevolucionRealizada", Culture); } }
		public static string txtDevoluciones { get { return ResourceManager.GetString("txtDevoluciones", Culture); } }
		public static string txtDevolviendoImporte { get { return ResourceManager.GetString("txtDevolviendoImporte", Culture); } }
		public static string txtDisp { get { return ResourceManager.GetString("txtDisp", Culture); } }
		public static string txtDobleId { get { return ResourceManager.GetString("txtDobleId", Culture); } }
		public static string txtEfectivo { get { return ResourceManager.GetString("txtEfectivo", Culture); } }
		public static string txtError { get { return ResourceManager.GetString("txtError", Culture); } }
		public static string txtErrorDeCertificado { get { return ResourceManager.GetString("txtErrorDeCertificado", Culture); } }
		public static string txtFecha { get { return ResourceManager.GetString("txtFecha", Culture); } }
		public static string txtFirma { get { return ResourceManager.GetString("txtFirma", Culture); } }
		public static string txtFirmaCliente { get { return ResourceManager.GetString("txtFirmaCliente", Culture); } }
		public static string txtImporteCambio { get { return ResourceManager.GetString("txtImporteCambio", Culture); } }
		public static string txtImporteEMV { get { return ResourceManager.GetString("txtImporteEMV", Culture); } }
		public static string txtImporteEfectivo { get { return ResourceManager.GetString("txtImporteEfectivo", Culture); } }
		public static string txtIniciandoPagoTarjeta { get { return ResourceManager.GetString("txtIniciandoPagoTarjeta", Culture); } }
		public static string txtIntroducidos { get { return ResourceManager.GetString("txtIntroducidos", Culture); } }
		public static string txtIntroduzcaEfectivo { get { return ResourceManager.GetString("txtIntroduzcaEfectivo", Culture); } }
		public static string txtManual { get { return ResourceManager.GetString("txtManual", Culture); } }
		public static string txtModoEntrada { get { return ResourceManager.GetString("txtModoEntrada", Culture); } }
		public static string txtMuchasGracias { get { return ResourceManager.GetString("txtMuchasGracias", Culture); } }
		public static string txtNinguna { get { return ResourceManager.GetString("txtNinguna", Culture); } }
		public static string txtNo { get { return ResourceManager.GetString("txtNo", Culture); } }
		public static string txtNoCambio { get { return ResourceManager.GetString("txtNoCambio", Culture); } }
		public static string txtNoCash { get { return ResourceManager.GetString("txtNoCash", Culture); } }
		public static string txtNoCashNoEMV { get { return ResourceManager.GetString("txtNoCashNoEMV", Culture); } }
		public static string txtNoEMV { get { return ResourceManager.GetString("txtNoEMV", Culture); } }
		public static string txtNoHayConexion { get { return ResourceManager.GetString("txtNoHayConexion", Culture); } }
		public static string txtNoHayOperaciones { get { return ResourceManager.GetString("txtNoHayOperaciones", Culture); } }
		public static string txtNombre { get { return ResourceManager.GetString("txtNombre", Culture); } }
		public static string txtNumAut { get { return ResourceManager.GetString("txtNumAut", Culture); } }
		public static string txtNumTicket { get { return ResourceManager.GetString("txtNumTicket", Culture); } }
		public static string txtNumTrans { get { return ResourceManager.GetString("txtNumTrans", Culture); } }
		public static string txtOPPINFirmaNoNecesaria { get { return ResourceManager.GetString("txtOPPINFirmaNoNecesaria", Culture); } }
		public static string txtPagoCorrecto { get { return ResourceManager.GetString("txtPagoCorrecto", Culture); } }
		public static string txtPagoCorrectoCambio { get { return ResourceManager.GetString("txtPagoCorrectoCambio", Culture); } }
		public static string txtPagoCorrectoImprimiendo { get { return ResourceManager.GetString("txtPagoCorrectoImprimiendo", Culture); } }
		public static string txtPagos { get { return ResourceManager.GetString("txtPagos", Culture); } }
		public static string txtPruebeDeNuevo { get { return ResourceManager.GetString("txtPruebeDeNuevo", Culture); } }
		public static string txtRespAut { get { return ResourceManager.GetString("txtRespAut", Culture); } }
		public static string txtTerminal { get { return ResourceManager.GetString("txtTerminal", Culture); } }
		public static string txtTotales { get { return ResourceManager.GetString("txtTotales", Culture); } }
		public static string txtUds { get { return ResourceManager.GetString("txtUds", Culture); } }
		public static string txtUnidades { get { return ResourceManager.GetString("txtUnidades", Culture); } }
		public static string txtVENTA { get { return ResourceManager.GetString("txtVENTA", Culture); } }
		public static string txtValor { get { return ResourceManager.GetString("txtValor", Culture); } }
		public static string txtValorDevoluciones { get { return ResourceManager.GetString("txtValorDevoluciones", Culture); } }
		public static string txtValorPagos { get { return ResourceManager.GetString("txtValorPagos", Culture); } }
		public static string txtVerif { get { return ResourceManager.GetString("txtVerif", Culture); } }
		public static string txtVerifNoNecesaria { get { return ResourceManager.GetString("txtVerifNoNecesaria", Culture); } }
	}
}
