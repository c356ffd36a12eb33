/*
 * COM-visible contract, under a fixed interface Guid, for a component that connects to a server
 * and port, logs in and forwards calls to a remote service.
 */
using System;
using System.Runtime.InteropServices;

namespace KGnEmpreBD
{
    [ComVisible(true)]
    [Guid("644EC85B-49EC-499A-BCD2-18622F9C236E")]
    public interface IKGnEmpre
    {

        /// <summary>
        /// In the implementing class this must run first, since it builds the channel that every
        /// other member uses.
        /// </summary>
        void Set_Appserver(String pStServidor, String pStPuerto);

        int ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);

        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
