using System.Globalization;
using System.Resources;

namespace SelnoLia.Properties
{
    // Texts of the screens and messages (Resources.resx).
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("SelnoLia.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        internal static string btnCambiarEfectivo { get { return ResourceManager.GetString("btnCambiarEfectivo", Culture); } }
        internal static string btnCancelar { get { return ResourceManager.GetString("btnCancelar", Culture); } }
        internal static string btnFinRellenado { get { return ResourceManager.GetString("btnFinRellenado", Culture); } }
        internal static string btnRellenar { get { return ResourceManager.GetString("btnRellenar", Culture); } }
        internal static string btnResetCounter { get { return ResourceManager.GetString("btnResetCounter", Culture); } }
        internal static string btnResetHardware { get { return ResourceManager.GetString("btnResetHardware", Culture); } }
        internal static string btnRetiradaSelectiva { get { return ResourceManager.GetString("btnRetiradaSelectiva", Culture); } }
        internal static string btnSalir { get { return ResourceManager.GetString("btnSalir", Culture); } }
        internal static string btnSolicitarCambio { get { return ResourceManager.GetString("btnSolicitarCambio", Culture); } }
        internal static string btnVaciar { get { return ResourceManager.GetString("btnVaciar", Culture); } }
        internal static string lblAlbaran { get { return ResourceManager.GetString("lblAlbaran", Culture); } }
        internal static string lblCambioDeEfectivo { get { return ResourceManager.GetString("lblCambioDeEfectivo", Culture); } }
        internal static string lblCargando { get { return ResourceManager.GetString("lblCargando", Culture); } }
        internal static string lblFecha { get { return ResourceManager.GetString("lblFecha", Culture); } }
        internal static string lblImporte { get { return ResourceManager.GetString("lblImporte", Culture); } }
        internal static string lblIntroduzcaPin { get { return ResourceManager.GetString("lblIntroduzcaPin", Culture); } }
        internal static string lblOpciones { get { return ResourceManager.GetString("lblOpciones", Culture); } }
        internal static string txtAbriendoTapa { get { return ResourceManager.GetString("txtAbriendoTapa", Culture); } }
        internal static string txtCambio0 { get { return ResourceManager.GetString("txtCambio0", Culture); } }
        internal static string txtCambioCorrecto { get { return ResourceManager.GetString("txtCambioCorrecto", Culture); } }
        internal static string txtCambioNoRealizado { get { return ResourceManager.GetString("txtCambioNoRealizado", Culture); } }
        internal static string txtCantidadRetiradaCorrectamente { get { return ResourceManager.GetString("txtCantidadRetiradaCorrectamente", Culture); } }
        internal static string txtCassetteNoSoltado { get { return ResourceManager.GetString("txtCassetteNoSoltado", Culture); } }
        internal static string txtCassetteSoltado { get { return ResourceManager.GetString("txtCassetteSoltado", Culture); } }
        internal static string txtCerrando { get { return ResourceManager.GetString("txtCerrando", Culture); } }
        internal static string txtCodigoBarrasIncorrecto { get { return ResourceManager.GetString("txtCodigoBarrasIncorrecto", Culture); } }
        internal static string txtDeseaImprimir { get { return ResourceManager.GetString("txtDeseaImprimir", Culture); } }
        internal static string txtDevolucionNoRealizada { get { return ResourceManager.GetString("txtDevolucionNoRealizada", Culture); } }
        internal static string txtDevolucionRealizada { get { return ResourceManager.GetString("txtDevolucionRealizada", Culture); } }
        internal static string txtDevolviendo { get { return ResourceManager.GetString("txtDevolviendo", Culture); } }
        internal static string txtDevolviendoCambioAuto { get { return ResourceManager.GetString("txtDevolviendoCambioAuto", Culture); } }
        internal static string txtDevolviendoImporte { get { return ResourceManager.GetString("txtDevolviendoImporte", Culture); } }
        internal static string txtDisponible { get { return ResourceManager.GetString("txtDisponible", Culture); } }
        internal static string txtErrorPago { get { return ResourceManager.GetString("txtErrorPago", Culture); } }
        internal static string txtImposibleDevolver { get { return ResourceManager.GetString("txtImposibleDevolver", Culture); } }
        internal static string txtImposibleRetirar { get { return ResourceManager.GetString("txtImposibleRetirar", Culture); } }
        internal static string txtIniciandoRellenado { get { return ResourceManager.GetString("txtIniciandoRellenado", Culture); } }
        internal static string txtIniciandoRetiradaSelectiva { get { return ResourceManager.GetString("txtIniciandoRetiradaSelectiva", Culture); } }
        internal static string txtIntroducido { get { return ResourceManager.GetString("txtIntroducido", Culture); } }
        internal static string txtIntroducidos { get { return ResourceManager.GetString("txtIntroducidos", Culture); } }
        internal static string txtIntroduzcaEfectivo { get { return ResourceManager.GetString("txtIntroduzcaEfectivo", Culture); } }
        internal static string txtInventario { get { return ResourceManager.GetString("txtInventario", Culture); } }
        internal static string txtInventarioNoRecibido { get { return ResourceManager.GetString("txtInventarioNoRecibido", Culture); } }
        internal static string txtLimiteSuperado { get { return ResourceManager.GetString("txtLimiteSuperado", Culture); } }
        internal static string txtNadaRetirado { get { return ResourceManager.GetString("txtNadaRetirado", Culture); } }
        internal static string txtNo { get { return ResourceManager.GetString("txtNo", Culture); } }
        internal static string txtNoPaper { get { return ResourceManager.GetString("txtNoPaper", Culture); } }
        internal static string txtNoSePuede0 { get { return ResourceManager.GetString("txtNoSePuede0", Culture); } }
        internal static string txtNumeroNoValido { get { return ResourceManager.GetString("txtNumeroNoValido", Culture); } }
        internal static string txtObteniendoInventario { get { return ResourceManager.GetString("txtObteniendoInventario", Culture); } }
        internal static string txtOperacionIniciada { get { return ResourceManager.GetString("txtOperacionIniciada", Culture); } }
        internal static string txtPINIncorrecto { get { return ResourceManager.GetString("txtPINIncorrecto", Culture); } }
        internal static string txtPINNot4 { get { return ResourceManager.GetString("txtPINNot4", Culture); } }
        internal static string txtPINNotMatch { get { return ResourceManager.GetString("txtPINNotMatch", Culture); } }
        internal static string txtPagoCanceladoPorUsuario { get { return ResourceManager.GetString("txtPagoCanceladoPorUsuario", Culture); } }
        internal static string txtPagoCorrecto { get { return ResourceManager.GetString("txtPagoCorrecto", Culture); } }
        internal static string txtParaCambio { get { return ResourceManager.GetString("txtParaCambio", Culture); } }
        internal static string txtParaRellenado { get { return ResourceManager.GetString("txtParaRellenado", Culture); } }
        internal static string txtPermisosInsuficientes { get { return ResourceManager.GetString("txtPermisosInsuficientes", Culture); } }
        internal static string txtProcesoCancelado { get { return ResourceManager.GetString("txtProcesoCancelado", Culture); } }
        internal static string txtProgramaNoEncontrado { get { return ResourceManager.GetString("txtProgramaNoEncontrado", Culture); } }
        internal static string txtRellenadoNoRealizado { get { return ResourceManager.GetString("txtRellenadoNoRealizado", Culture); } }
        internal static string txtRellenadoRealizado { get { return ResourceManager.GetString("txtRellenadoRealizado", Culture); } }
        internal static string txtReseteando { get { return ResourceManager.GetString("txtReseteando", Culture); } }
        internal static string txtReseteandoHardware { get { return ResourceManager.GetString("txtReseteandoHardware", Culture); } }
        internal static string txtResetearCorrecto { get { return ResourceManager.GetString("txtResetearCorrecto", Culture); } }
        internal static string txtResetearHardwareCorrecto { get { return ResourceManager.GetString("txtResetearHardwareCorrecto", Culture); } }
        internal static string txtResetearHardwareNoRealizado { get { return ResourceManager.GetString("txtResetearHardwareNoRealizado", Culture); } }
        internal static string txtResetearHardwareSeguro { get { return ResourceManager.GetString("txtResetearHardwareSeguro", Culture); } }
        internal static string txtResetearNoRealizado { get { return ResourceManager.GetString("txtResetearNoRealizado", Culture); } }
        internal static string txtResetearSeguro { get { return ResourceManager.GetString("txtResetearSeguro", Culture); } }
        internal static string txtRetiradaNoRealizada { get { return ResourceManager.GetString("txtRetiradaNoRealizada", Culture); } }
        internal static string txtRetirando { get { return ResourceManager.GetString("txtRetirando", Culture); } }
        internal static string txtRetirandoEfectivo { get { return ResourceManager.GetString("txtRetirandoEfectivo", Culture); } }
        internal static string txtSacandoCambio { get { return ResourceManager.GetString("txtSacandoCambio", Culture); } }
        internal static string txtSalirSeguro { get { return ResourceManager.GetString("txtSalirSeguro", Culture); } }
        internal static string txtSeleccionado { get { return ResourceManager.GetString("txtSeleccionado", Culture); } }
        internal static string txtSi { get { return ResourceManager.GetString("txtSi", Culture); } }
        internal static string txtSigaPinpad { get { return ResourceManager.GetString("txtSigaPinpad", Culture); } }
        internal static string txtSolicitandoTicket { get { return ResourceManager.GetString("txtSolicitandoTicket", Culture); } }
        internal static string txtSolicitandoTotal { get { return ResourceManager.GetString("txtSolicitandoTotal", Culture); } }
        internal static string txtSoltandoCassette { get { return ResourceManager.GetString("txtSoltandoCassette", Culture); } }
        internal static string txtTapaAbierta { get { return ResourceManager.GetString("txtTapaAbierta", Culture); } }
        internal static string txtTapaNoAbierta { get { return ResourceManager.GetString("txtTapaNoAbierta", Culture); } }
        internal static string txtTicketNoRecibido { get { return ResourceManager.GetString("txtTicketNoRecibido", Culture); } }
        internal static string txtTicketRecibido { get { return ResourceManager.GetString("txtTicketRecibido", Culture); } }
        internal static string txtTotalNoRecibido { get { return ResourceManager.GetString("txtTotalNoRecibido", Culture); } }
        internal static string txtTotalRecibido { get { return ResourceManager.GetString("txtTotalRecibido", Culture); } }
        internal static string txtTotalizacion { get { return ResourceManager.GetString("txtTotalizacion", Culture); } }
        internal static string txtTotalizacionImpresa { get { return ResourceManager.GetString("txtTotalizacionImpresa", Culture); } }
        internal static string txtVaciadoCorrecto { get { return ResourceManager.GetString("txtVaciadoCorrecto", Culture); } }
        internal static string txtVaciadoNoRealizado { get { return ResourceManager.GetString("txtVaciadoNoRealizado", Culture); } }
        internal static string txtVaciandoReciclador { get { return ResourceManager.GetString("txtVaciandoReciclador", Culture); } }
        internal static string txtVaciarSeguro { get { return ResourceManager.GetString("txtVaciarSeguro", Culture); } }
    }
}
